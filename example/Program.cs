// Plays Unity's part: the start scene's setIsServer, Start once, then Update every frame.
// Usage: server [PORT] | headset. Each line on standard input is a selection made on the phone.
using UnityEngine;

TCPServer2.setIsServer(args.Length > 0 && args[0] == "server");
var app = new TCPServer2 { markerModel = new GameObject() };
if (args.Length > 1)
{
    app.PortNumber = args[1];
}
app.SendMessage("Start");

var input = Task.Run(() =>
{
    string? line;
    while ((line = Console.ReadLine()) != null)
    {
        PlayerPrefs.SetString("UserSelection", line);
    }
});
bool ended;
do
{
    ended = input.IsCompleted;
    Thread.Sleep(16);
    try
    {
        app.SendMessage("Update");
    }
    catch (Exception e)
    {
        // As Unity does, an exception in a frame is logged and the next frame runs.
        Debug.Log(e.InnerException);
    }
} while (!ended);

// The send loop sends one message every 100 ms.
Thread.Sleep(500);
if (app.IsClientConnected())
{
    app.closeConnexion();
}
