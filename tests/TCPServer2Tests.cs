using System.Net;
using System.Net.Sockets;
using System.Text;
using UnityEngine;
using Xunit;

// isServer and init are static, so the jobs run one after another in this one class.
public class TCPServer2Tests
{
    /// <summary>
    /// The constructor points the console here, and xUnit builds a new instance for each fact, so
    /// each fact starts with an empty log.
    /// </summary>
    private readonly StringWriter log = new StringWriter();

    public TCPServer2Tests()
    {
        // Synchronized keeps writes from other threads and reads in the test from overlapping.
        Console.SetOut(TextWriter.Synchronized(log));
    }

    private static int FreePort()
    {
        // Port 0 lets the OS choose a free port, which is read back and released so the server can
        // bind to it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static TCPServer2 Start(bool isServer, int port)
    {
        // init is static and may still be true from an earlier fact, so it is cleared before every
        // start.
        TCPServer2.init = false;
        TCPServer2.setIsServer(isServer);
        var app = new TCPServer2 { markerModel = new GameObject(), PortNumber = port.ToString() };
        app.SendMessage("Start");
        return app;
    }

    // The phone started on a free port, with a TcpClient on 127.0.0.1 playing the connected headset.
    private static (TCPServer2 app, TcpClient headset, int port) PhoneWithHeadset()
    {
        int port = FreePort();
        var app = Start(true, port);
        var headset = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 5000 };
        // Waits up to 5 s for the server to report the accepted headset.
        Assert.True(SpinWait.SpinUntil(app.IsClientConnected, 5000));
        return (app, headset, port);
    }

    private static string Receive(TcpClient headset, int length)
    {
        var data = new byte[length];
        // Read may return fewer bytes than asked for, so this loops until length bytes are
        // gathered; with ReceiveTimeout at 5000, a stalled read throws instead of hanging.
        for (int read = 0; read < length;)
        {
            read += headset.GetStream().Read(data, read, length - read);
        }
        return Encoding.ASCII.GetString(data);
    }

    private static void AssertNothingMoreSent(TcpClient headset)
    {
        // Gives any pending send time to arrive before checking that no bytes are buffered.
        Thread.Sleep(400);
        Assert.Equal(0, headset.Available);
    }

    [Fact]
    public void PhoneStartListensAndAcceptsTheHeadset()
    {
        var (app, headset, port) = PhoneWithHeadset();
        Assert.True(app.IsServerReady());
        Assert.Contains("server is listening at 0.0.0.0:" + port + "...", log.ToString());
        Assert.True(SpinWait.SpinUntil(() => TCPServer2.init, 5000));
        Assert.Contains("Connected with 127.0.0.1 at port " + ((IPEndPoint)headset.Client.LocalEndPoint!).Port, log.ToString());

        // The headset reconnects
        headset.Close();
        var again = new TcpClient("127.0.0.1", port);
        string connected = "Connected with 127.0.0.1 at port " + ((IPEndPoint)again.Client.LocalEndPoint!).Port;
        Assert.True(SpinWait.SpinUntil(() => log.ToString().Contains(connected), 5000));
    }

    [Fact]
    public void HeadsetStartOnlySignalsReadiness()
    {
        var app = Start(false, FreePort());
        Assert.True(TCPServer2.init);
        Assert.False(app.IsServerReady());
    }

    [Fact]
    public void UpdateSendsEachNewSelectionOnce()
    {
        var (app, headset, _) = PhoneWithHeadset();
        // An Update before any selection is stored must send nothing.
        app.SendMessage("Update");
        AssertNothingMoreSent(headset);

        foreach (string selection in new[] { "apple", "pear" })
        {
            PlayerPrefs.SetString("UserSelection", selection);
            // Two Updates with the same selection must give one message: "startARAction,apple" is
            // 19 bytes, read exactly, and the final check shows no copy followed.
            app.SendMessage("Update");
            app.SendMessage("Update");
            string message = "startARAction," + selection;
            Assert.Equal(message, Receive(headset, message.Length));
        }
        AssertNothingMoreSent(headset);
    }

    [Fact]
    public void SendMessageToClientReachesTheHeadset()
    {
        var (app, headset, _) = PhoneWithHeadset();
        app.sendMessageToClient("hello");
        Assert.Equal("hello", Receive(headset, 5));
    }

    [Fact]
    public void ClientIsNotConnectedOnceTheHeadsetCloses()
    {
        var (app, headset, _) = PhoneWithHeadset();
        headset.Close();
        Assert.True(SpinWait.SpinUntil(() => !app.IsClientConnected(), 5000));
    }

    [Fact]
    public void CloseConnexionEndsTheStreamAndStopsListening()
    {
        var (app, headset, port) = PhoneWithHeadset();
        app.closeConnexion();
        Assert.Contains("Disconnected from 127.0.0.1", log.ToString());
        // A read that returns 0 bytes means the server closed its end of the stream.
        Assert.Equal(0, headset.GetStream().Read(new byte[1]));
        // A refused connection throws, which shows the listener stopped.
        Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port));
    }

    [Fact]
    public void PortTakenIsLoggedAndServerIsNotReady()
    {
        int port = FreePort();
        var other = new TcpListener(IPAddress.Loopback, port);
        // Holding the port beforehand makes the server's bind fail.
        other.Start();
        try
        {
            var app = Start(true, port);
            Assert.Contains("Unable to connect to client.", log.ToString());
            Assert.False(app.IsServerReady());
        }
        finally
        {
            other.Stop();
        }
    }
}
