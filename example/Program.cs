using System;
using System.Text;

namespace NetworkServerComunication
{
    /// <summary>
    /// Tries the TCPServer: answers every message with the same text and
    /// sends each line typed on the console to all clients.
    /// An empty line, or the end of input, stops the server.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            TCPServer server = new TCPServer();
            server.Port = args.Length > 0 ? int.Parse(args[0]) : 5000;
            server.ListenAddress = "127.0.0.1";

            server.OnConnect += (sender, client) => Console.WriteLine(DateTime.Now + " - Connected: " + client);
            server.OnDisconnect += (sender, client) => Console.WriteLine(DateTime.Now + " - Disconnected: " + client);
            server.OnError += (sender, ex) => Console.WriteLine(DateTime.Now + " - Error: " + ex.Message);
            server.OnDataReceived += (sender, data, state) => server.Send(state, Encoding.UTF8.GetString(data));

            server.Listen();

            string line;
            while (!string.IsNullOrEmpty(line = Console.ReadLine()))
                server.Broadcast(line);

            server.Stop();
        }
    }
}
