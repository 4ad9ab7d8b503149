/*
 * Test helpers that run the sync service as a separate process and stand in for the HTTP servers
 * it talks to. ServiceRun builds a private folder for each run, holding the settings ini files, an
 * AFSPath with bin, and logs. It also writes SyncService.conf, starts and stops the service
 * through run-service.sh, and polls the daily log. WaitFor is the polling loop that every test
 * shares. MiniHttp listens on a TCP port, answers each connection from a callback on a background
 * thread, and records every request head so tests can count what was asked.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Tests;
using Xunit;

namespace Service.Tests
{
    /// <summary>
    /// One AFSService run by AFSService/run-service.sh: its windir (aamsettings.ini), AFSPath and log folder.
    /// </summary>
    public class ServiceRun
    {
        public readonly string Dir, Win, AfsPath;
        private readonly string prefix;

        public ServiceRun(string name, string afsPath = null, string prefix = "")
        {
            // The process id keeps concurrent test processes apart, and removing a leftover folder
            // of the same name makes each run start empty.
            Dir = Path.Combine(Path.GetTempPath(), "afs-svc-" + name + "-" + Process.GetCurrentProcess().Id);
            if (Directory.Exists(Dir))
                Directory.Delete(Dir, true);
            Win = Directory.CreateDirectory(Path.Combine(Dir, "win")).FullName;
            AfsPath = afsPath ?? Path.Combine(Dir, "afs");
            Directory.CreateDirectory(Path.Combine(AfsPath, "bin"));
            // The two ini names differ only in case, so on a case-sensitive file system they are
            // separate files: this one gives AFSPath, the next gives the log folder that LogFile
            // reads.
            File.WriteAllText(Path.Combine(Win, "aamsettings.ini"), "[AFS]\nAFSPath=" + AfsPath + "\n");
            File.WriteAllText(Path.Combine(Win, "aamSettings.ini"), "[PATH]\nLOGS=" + Path.Combine(Dir, "logs") + "\n");
            this.prefix = prefix;
        }

        public void Conf(string text)
        {
            File.WriteAllText(Path.Combine(AfsPath, "bin", "SyncService.conf"), text);
        }

        /// <summary>
        /// The name carries the current local date as yyyyMMdd and is recomputed on every read.
        /// </summary>
        public string LogFile => Path.Combine(Dir, "logs", "AFSSyncService_" + DateTime.Now.ToString("yyyyMMdd") + ".log");

        public string Log() => File.Exists(LogFile) ? File.ReadAllText(LogFile) : "";

        public void Start()
        {
            // Deleting the old log first means WaitLog and Count see only lines from this start.
            File.Delete(LogFile);
            // The prefix, such as an ip netns exec command, wraps only the start; Stop runs the
            // script without it.
            Shared.Bash(prefix + "bash " + Path.Combine(Shared.Root, "AFSService", "run-service.sh") + " start " + Win);
            WaitLog("Iniciando el servicio");
        }

        public void Stop()
        {
            Shared.Bash("bash " + Path.Combine(Shared.Root, "AFSService", "run-service.sh") + " stop " + Win);
        }

        public void WaitLog(string text, int count = 1)
        {
            WaitFor(() => Count(text) >= count, "log of " + Dir + " shows " + text);
        }

        public int Count(string text)
        {
            // Counts non-overlapping occurrences: splitting "x a x" on "x" gives three pieces, so
            // 2, and a text that never appears gives one piece, so 0.
            return Log().Split(new[] { text }, StringSplitOptions.None).Length - 1;
        }

        public static void WaitFor(Func<bool> condition, string what)
        {
            // Polls up to 300 times with 200 ms between tries, about a minute in all; the final
            // Assert checks again, so a late success still passes and a failure names what was
            // awaited.
            for (int i = 0; i < 300 && !condition(); i++)
                Thread.Sleep(200);
            Assert.True(condition(), what);
        }

        public static object Sql(string sql, params object[] values)
        {
            // Runs against the database configured in the service's bin folder.
            return Shared.Sql(Path.Combine(Shared.Root, "AFSService", "bin"), sql, values);
        }
    }

    /// <summary>
    /// A small HTTP server: answers each request with answer(head), 404 when null; keeps the heads it saw.
    /// </summary>
    public class MiniHttp : IDisposable
    {
        public readonly int Port;
        public readonly List<string> Heads = new List<string>();
        /// <summary>
        /// Fixed one minute before construction and sent as Last-Modified in every reply.
        /// </summary>
        public readonly DateTime Modified = DateTime.UtcNow.AddMinutes(-1);
        private readonly TcpListener listener;
        private readonly Func<string, string> answer;

        public MiniHttp(int port, Func<string, string> answer, string ip = "127.0.0.1")
        {
            Port = port;
            this.answer = answer;
            listener = new TcpListener(IPAddress.Parse(ip), port);
            listener.Start();
            // A background thread cannot keep the test process alive once the tests end.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string Url => "http://127.0.0.1:" + Port;

        public int Seen(string text)
        {
            // Locked because Serve adds heads from its own thread.
            lock (Heads)
                return Heads.FindAll(h => h.Contains(text)).Count;
        }

        private void Serve()
        {
            while (true)
            {
                TcpClient client;
                // Stopping the listener in Dispose makes AcceptTcpClient throw, which ends this
                // loop.
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    string head = "";
                    // Reads one byte at a time until the blank line that closes the head, so no
                    // body byte is consumed; each byte becomes one char.
                    while (!head.EndsWith("\r\n\r\n"))
                        head += (char)stream.ReadByte();
                    int length = 0;
                    // "Content-Length:" is 15 characters; its value is how many body bytes are
                    // drained and discarded before the reply.
                    foreach (string line in head.Split('\n'))
                        if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                            length = int.Parse(line.Substring(15).Trim());
                    for (int i = 0; i < length; i++)
                        stream.ReadByte();
                    // The head is recorded before answer runs, so Seen already counts a request
                    // whose reply is still being written.
                    lock (Heads)
                        Heads.Add(head);
                    string text = answer(head);
                    byte[] body = Encoding.UTF8.GetBytes(text ?? "");
                    // A null answer becomes an empty 404; Connection: close matches disposing the
                    // client after this one reply.
                    string reply = "HTTP/1.1 " + (text == null ? "404 Not Found" : "200 OK") + "\r\nContent-Length: " + body.Length
                        + "\r\nLast-Modified: " + Modified.ToString("R") + "\r\nConnection: close\r\n\r\n";
                    byte[] data = Encoding.ASCII.GetBytes(reply);
                    stream.Write(data, 0, data.Length);
                    // A HEAD request gets the headers, including the real Content-Length, but no
                    // body.
                    if (!head.StartsWith("HEAD"))
                        stream.Write(body, 0, body.Length);
                }
            }
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
