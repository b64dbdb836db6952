using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;


public class TCPServer2 : MonoBehaviour
{
    
    public string PortNumber = "8080";
    private static bool isServer;
    private TcpListener? socket; // set in the start method if the Unity app works as a server
    private TcpClient? client; // set when the client is connected
    public GameObject tableModel;
    public GameObject markerModel;
    private GameObject? marker;
    private string? lastUserSelection;

    ConcurrentQueue<string> messageQueue = new ConcurrentQueue<string>();

    public static bool init;
    private bool serverStarted;
    // Start is called before the first frame update
    private void Start()
    {
        Debug.Log("Start here");
        StartServer();
    }

    private void Update()
    {
        // Check if this is the server, i.e. the phone
        if (IsClientConnected())
        {
            // Returns null while no selection has been stored; that differs from the initial null
            // lastUserSelection only once a value exists, so nothing is sent until a selection is
            // made.
            string userSelection = PlayerPrefs.GetString("UserSelection", null);
            if(userSelection != lastUserSelection){
                // Check if a new selection has been made and 
                // send it to the Oculus Headset
                Debug.Log("client before calling sendMessageToClient: "+client);
                
                string message = "startARAction," + userSelection;
                sendMessageToClient(message);
                Debug.Log("client after calling sendMessageToClient: "+client);
                // Recorded only after queueing, so each distinct selection is queued once per
                // change, not on every frame.
                lastUserSelection = userSelection; 
            }
        }
    }

    private void StartServer()
    {
        if (isServer)
        {
            try
            {
                // int.Parse throws FormatException on a non-numeric port, which this catch does
                // not handle.
                this.socket = new TcpListener(IPAddress.Any, int.Parse(this.PortNumber));
                this.socket.Start();

                Debug.Log("server is listening at " + IPAddress.Any + ":" + int.Parse(this.PortNumber) + "...");
                marker = Instantiate(markerModel);
                // Casuse the server to listen as a callback pattern 
                this.socket.BeginAcceptTcpClient(AcceptTcpClientCallback, this.socket);

                this.serverStarted = true;
            }
            catch (SocketException ex)
            {
                Debug.Log("Unable to connect to client. " + ex);
            }
        }
        // This is the case of the ar/vrapp 
        else
        {
            // A non-server app skips listening and only signals readiness.
            init = true;
        }
    }

    private void AcceptTcpClientCallback(IAsyncResult ar)
    {
        // Runs on a thread-pool thread, not Unity's main thread; Update reads client from the main
        // thread.
        try
        {
            this.client = this.socket.EndAcceptTcpClient(ar);
        }
        catch (ObjectDisposedException)
        {
            // The listener was stopped while waiting for the headset
            return;
        }
        // Listen again, so the headset can reconnect
        this.socket.BeginAcceptTcpClient(AcceptTcpClientCallback, this.socket);
        
        IPEndPoint remoteEndPoint = (IPEndPoint)this.client.Client.RemoteEndPoint;
        Debug.Log("Connected with " + remoteEndPoint.Address + " at port " + remoteEndPoint.Port);
        init = true;

        // Start processing incoming data
        Task.Run(() => ProcessMessageQueue());
    }

    // Set the server status : results from the start scene 
    public static void setIsServer(bool s)
    {
        isServer = s;
    }
    // check whether the server socket is bound
    public bool IsServerReady()
    {
        return this.socket != null && this.socket.Server.IsBound;
    }
    // check if the client is connected 
    public bool IsClientConnected()
    {
        if (this.client != null && this.client.Connected)
        {
            // Check if the connection is still open
            if (this.client.Client.Poll(0, SelectMode.SelectRead))
            {
                byte[] buff = new byte[1];
                if (this.client.Client.Receive(buff, SocketFlags.Peek) == 0)
                {
                    return false;
                }
            }
            return true;
        }
        return false;
    }

    public void sendMessageToClient(string msg){
        messageQueue.Enqueue(msg);
    }

    public async Task ProcessMessageQueue(){
        while(IsClientConnected()){
            if(messageQueue.TryDequeue(out string msg)){
                Debug.Log("client: " + client);
                // code block to process messqage 
                // Non-ASCII characters become '?'.
                byte[] data = Encoding.ASCII.GetBytes(msg);
                // Messages carry no delimiter, so two sends may arrive merged on the headset side.
                client.Client.Send(data, data.Length, SocketFlags.None);
                Debug.Log("send msg : " + msg);
            }
            // Add a delay to prevent busy-waiting
            await Task.Delay(100);
        } 
    }

    // Unity calls this when the component is destroyed or its scene is unloaded
    private void OnDestroy()
    {
        this.client?.Close();
        this.socket?.Stop();
    }

    // cause the server to stop 
    public void closeConnexion()
    {
        IPEndPoint remoteEndPoint = (IPEndPoint)this.client.Client.RemoteEndPoint;
        Debug.Log("Disconnected from " + remoteEndPoint.Address);
        this.client.Close();
        this.socket.Stop();
    }
}
