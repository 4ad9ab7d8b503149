// Stand-in for Renlaza.Common.Communication (the maker's common library): text messages between AFS servers over TCP.
namespace Renlaza.Common.Communication.Component.Constants
{
    public enum LogLevel
    {
        Info,
        Warn,
        Error
    }
}

namespace Renlaza.Common.Communication.Component
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;
    using Renlaza.Common.Communication.Component.Constants;

    /// <summary>
    /// Listens on ip:port; each connection carries one message, handed whole to the callback whose key it starts with.
    /// </summary>
    public class Server
    {
        private readonly TcpListener listener;
        private readonly Dictionary<string, Action<string>> callbacks = new Dictionary<string, Action<string>>();
        private readonly Dictionary<LogLevel, Action<string>> logHandlers = new Dictionary<LogLevel, Action<string>>();
        private readonly List<string> allowedClients = new List<string>();
        private Thread acceptThread;
        private volatile bool running;

        public Server(string ip, int port)
        {
            listener = new TcpListener(IPAddress.Parse(ip), port);
        }

        public void AddCallback(string key, Action<string> callback)
        {
            callbacks[key] = callback;
        }

        public void AddAllowedClient(string ip)
        {
            lock (allowedClients)
            {
                if (!allowedClients.Contains(ip))
                    allowedClients.Add(ip);
            }
        }

        public void AddLogLevelHandler(LogLevel level, Action<string> handler)
        {
            logHandlers[level] = handler;
        }

        public void Start()
        {
            listener.Start();
            running = true;
            acceptThread = new Thread(AcceptLoop) { IsBackground = true };
            acceptThread.Start();
            Log(LogLevel.Info, "Communication server listening on " + listener.LocalEndpoint);
        }

        public void Stop()
        {
            running = false;
            listener.Stop();
            Log(LogLevel.Info, "Communication server stopped");
        }

        private void AcceptLoop()
        {
            while (running)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                ThreadPool.QueueUserWorkItem(delegate { Receive(client); });
            }
        }

        private void Receive(TcpClient client)
        {
            using (client)
            {
                string peer = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
                bool allowed;
                lock (allowedClients)
                    allowed = allowedClients.Contains(peer);
                if (!allowed)
                {
                    Log(LogLevel.Warn, "Connection refused from " + peer);
                    return;
                }
                string message;
                try
                {
                    using (StreamReader reader = new StreamReader(client.GetStream(), Encoding.UTF8))
                        message = reader.ReadToEnd();
                }
                catch (Exception ex)
                {
                    Log(LogLevel.Error, "Receive error from " + peer + ": " + ex.Message);
                    return;
                }
                string match = null;
                foreach (string key in callbacks.Keys)
                {
                    if (message.StartsWith(key) && (match == null || key.Length > match.Length))
                        match = key;
                }
                if (match == null)
                {
                    Log(LogLevel.Warn, "Message without callback from " + peer + ": " + message);
                    return;
                }
                Log(LogLevel.Info, "Message from " + peer + ": " + message);
                try
                {
                    callbacks[match](message);
                }
                catch (Exception ex)
                {
                    Log(LogLevel.Error, "Callback error for " + match + ": " + ex.Message);
                }
            }
        }

        private void Log(LogLevel level, string message)
        {
            Action<string> handler;
            if (logHandlers.TryGetValue(level, out handler))
                handler(message);
        }
    }

    public class Client
    {
        /// <summary>
        /// Sends one message; true once it is sent, false when the peer can't be reached.
        /// </summary>
        public bool SendMessage(string ip, int port, string message)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    IAsyncResult connecting = client.BeginConnect(ip, port, null, null);
                    if (!connecting.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(3)) || !client.Connected)
                        return false;
                    client.EndConnect(connecting);
                    byte[] data = Encoding.UTF8.GetBytes(message);
                    NetworkStream stream = client.GetStream();
                    stream.Write(data, 0, data.Length);
                    client.Client.Shutdown(SocketShutdown.Send);
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
