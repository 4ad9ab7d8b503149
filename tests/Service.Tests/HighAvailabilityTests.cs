using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Renlaza.Common.Communication.Component;
using RenlazaClassLibrary.Encryption;
using Tests;
using Xunit;

namespace Service.Tests
{
    /// <summary>
    /// High availability: service A and its site (port 80) run in a loopback-only network namespace, where Mono's
    /// Dns.GetHostEntry(Dns.GetHostName()) gives 127.0.0.1. The test plays peer B (127.0.0.3): its Server and its
    /// site on port 80. A relay gives the namespace the database.
    /// </summary>
    public class HighAvailabilityTests : IDisposable
    {
        /// <summary>
        /// InNs uses open and setns together to move a single thread into the namespace.
        /// </summary>
        [DllImport("libc")]
        private static extern int setns(int fd, int nstype);

        [DllImport("libc")]
        private static extern int open(string path, int flags);

        /// <summary>
        /// The process id gives parallel runs distinct namespaces.
        /// </summary>
        private readonly string ns = "afs-ha-" + Process.GetCurrentProcess().Id;
        private readonly ServiceRun a;
        private readonly List<string> toB = new List<string>();
        private TcpListener relay;
        private MiniHttp siteB;
        private Server serverB;

        public HighAvailabilityTests()
        {
            Shared.Bash("ip netns add " + ns + " && ip netns exec " + ns + " ip link set lo up");
            InNs(() =>
            {
                relay = new TcpListener(IPAddress.Loopback, 5432);
                relay.Start();
                // B's site answers peer.txt and queued.txt with known text, and anything else with
                // 404.
                siteB = new MiniHttp(80, head => head.Contains("peer.txt") ? "from B" : head.Contains("queued.txt") ? "queued" : null, "127.0.0.3");
                serverB = new Server("127.0.0.3", 19003);
            });
            // The relay thread is not moved, so its outgoing connections reach the host's
            // database.
            new Thread(Relay) { IsBackground = true }.Start();
            serverB.AddAllowedClient("127.0.0.1");
            // Both callbacks store the whole message, which ToB later compares exactly.
            serverB.AddCallback("Id", m => { lock (toB) toB.Add(m); });
            serverB.AddCallback("key", m => { lock (toB) toB.Add(m); });
            serverB.Start();
            // The prefix runs A's process inside the namespace.
            a = new ServiceRun("ha", null, "ip netns exec " + ns + " ");
            a.Conf("[SYNC]\nroot=true\n");
            Shared.Copy(Path.Combine(Shared.Root, "AFS", "site"), Path.Combine(a.Dir, "site"));
            // A's site is a fresh copy of the built site on port 80 inside the namespace, so A's
            // and B's sites share the port on different addresses.
            Shared.RunSite("start " + Path.Combine(a.Dir, "site") + " 80", "ip netns exec " + ns + " ");
        }

        private void InNs(Action action)
        {
            // setns changes only the calling thread, so a dedicated thread is used and joined; the
            // test thread stays in the host namespace.
            Thread thread = new Thread(() => { setns(open("/var/run/netns/" + ns, 0), 0x40000000); action(); });
            thread.Start();
            thread.Join();
        }

        private void Relay()
        {
            while (true)
            {
                TcpClient inner;
                try { inner = relay.AcceptTcpClient(); }
                catch (Exception) { return; }
                TcpClient outer = new TcpClient("127.0.0.1", 5432);
                Pipe(inner, outer);
                Pipe(outer, inner);
            }
        }

        private static void Pipe(TcpClient from, TcpClient to)
        {
            new Thread(() =>
            {
                // Shutting down the send side after the copy passes end-of-stream on; the catch
                // ends the pipe quietly when either side closes.
                try { from.GetStream().CopyTo(to.GetStream()); to.Client.Shutdown(SocketShutdown.Send); }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        // A message to A, as the site (AFS_Controller.NewFileReport) or a peer sends it.
        private void Send(string message)
        {
            InNs(() =>
            {
                using (TcpClient client = new TcpClient(AddressFamily.InterNetwork))
                {
                    client.Connect("127.0.0.1", 19001);
                    byte[] data = Encoding.UTF8.GetBytes(message);
                    client.GetStream().Write(data, 0, data.Length);
                }
            });
        }

        private int ToB(string message)
        {
            // Counts exact matches, so a repeated message such as a heartbeat counts once per
            // arrival.
            lock (toB)
                return toB.FindAll(m => m == message).Count;
        }

        [Fact]
        public void HeartbeatsCopiesDeletesQueueAndTakeOverOfTheDefault()
        {
            // Clearing earlier rows makes the RETURNING ids belong to this run.
            ServiceRun.Sql("DELETE FROM afs_high_availability WHERE ip IN ('127.0.0.1', '127.0.0.3')");
            int idA = (int)ServiceRun.Sql("INSERT INTO afs_high_availability (ip, port, url, is_primary, priority) VALUES ('127.0.0.1', '19001', 'http://127.0.0.1/afs/', 0, 2) RETURNING id");
            int idB = (int)ServiceRun.Sql("INSERT INTO afs_high_availability (ip, port, url, is_primary, priority) VALUES ('127.0.0.3', '19003', 'http://127.0.0.3/afs/', 1, 1) RETURNING id");
            // Upserts three settings; setting 300 starts at B's URL and is later expected to hold
            // A's.
            foreach (var setting in new[] { new object[] { 2217, "1" }, new object[] { 2219, "0.1" }, new object[] { 300, "http://127.0.0.3/afs/" } })
                ServiceRun.Sql("INSERT INTO setting (id, value) VALUES (@p0, @p1) ON CONFLICT (id) DO UPDATE SET value = EXCLUDED.value", setting);
            a.Start();
            a.WaitLog("Communication server listening on 127.0.0.1:19001");
            // Waiting for two heartbeats shows they repeat rather than being sent once at start.
            ServiceRun.WaitFor(() => ToB("Id :" + idA) >= 2, "A's heartbeats reach B");
            // Plays B's heartbeat to A by sending B's id.
            Send("Id :" + idB);
            a.WaitLog("Message from 127.0.0.1: Id :" + idB);

            // A hands a file the site reports on to B, and a reported delete.
            Send("keyNewFileReport =Files_Delivery\\=ha.txt");
            // The report becomes a copy order to B that carries A's id as its source, and it must
            // arrive exactly once.
            ServiceRun.WaitFor(() => ToB("keyNewFileCopy =Files_Delivery\\=ha.txt=" + idA) == 1, "B told to copy");
            Send("keyNewDeleteFile =Files_Delivery\\=ha.txt");
            ServiceRun.WaitFor(() => ToB("keyDeleteFile =Files_Delivery\\=ha.txt") == 1, "B told to delete");

            // A as the peer: it fetches a file B reports from B's site (port 80) into the same folder, and deletes it.
            string copy = Path.Combine(a.AfsPath, "Files_Delivery", "peer.txt");
            // Carrying B's id makes A fetch the file from B's site, which serves "from B".
            Send("keyNewFileCopy =Files_Delivery\\=peer.txt=" + idB);
            ServiceRun.WaitFor(() => File.Exists(copy) && File.ReadAllText(copy) == "from B", "A copied peer.txt");
            Send("keyDeleteFile =Files_Delivery\\=peer.txt");
            ServiceRun.WaitFor(() => !File.Exists(copy), "A deleted peer.txt");

            // A Network upload to A's site is reported with its folder: B is told to copy Network\7\up.txt, and a
            // peer told so (A here) fetches it from the reporting site into the same folder.
            string upload = Path.Combine(a.Dir, "up.txt");
            File.WriteAllText(upload, "up");
            // SST is the CONS value encrypted with the same Crypto setup these tests use for
            // passwords.
            string sst = new Crypto(new Crypto.SymmProvEnum()).Encrypting("8");
            // curl -f turns an HTTP error into a failing exit code, which Bash asserts.
            Shared.Bash("ip netns exec " + ns + " curl -sf -F UPLOAD=1 -F FOLDER=7 -F CONS=8 -F 'SST=" + sst + "' -F 'FileName=@" + upload + "' http://127.0.0.1/afs/Network/AS.aspx");
            string told = "keyNewFileCopy =Network\\7\\=up.txt=" + idA;
            ServiceRun.WaitFor(() => ToB(told) == 1, "B told to copy the upload");
            // Sending the same order to A makes A fetch the file from the site that reported it,
            // its own.
            Send(told);
            string fetched = Path.Combine(a.AfsPath, "Network", "7", "up.txt");
            ServiceRun.WaitFor(() => File.Exists(fetched) && File.ReadAllText(fetched) == "up", "the upload fetched into Network/7");

            // B unreachable: the report is queued for B. A processes what is queued for it on its next timer.
            InNs(() => serverB.Stop());
            Send("keyNewFileReport =Files_Delivery\\=late.txt");
            const string queue = "SELECT count(*) FROM afs_queued_file WHERE source_server_id = @p0 AND target_server_id = @p1 AND notification_message = @p2 AND processed = @p3";
            // A row from A to B with processed false shows the notice was queued, not sent.
            ServiceRun.WaitFor(() => (long)ServiceRun.Sql(queue, idA, idB, "keyNewFileCopy =Files_Delivery\\=late.txt=" + idA, false) == 1, "queued for B");
            // A row that B queued for A; A picks it up by itself, marks it processed and fetches
            // queued.txt from B's site.
            ServiceRun.Sql("INSERT INTO afs_queued_file (source_server_id, target_server_id, notification_message) VALUES (@p0, @p1, @p2)", idB, idA, "keyNewFileCopy =Files_Delivery\\=queued.txt=" + idB);
            ServiceRun.WaitFor(() => (long)ServiceRun.Sql(queue, idB, idA, "keyNewFileCopy =Files_Delivery\\=queued.txt=" + idB, true) == 1, "A processed its queue");
            Assert.Equal("queued", File.ReadAllText(Path.Combine(a.AfsPath, "Files_Delivery", "queued.txt")));

            // B, ahead by priority, answers no more: A makes itself the default AFS.
            ServiceRun.WaitFor(() => (string)ServiceRun.Sql("SELECT value FROM setting WHERE id = 300") == "http://127.0.0.1/afs/", "A is the default");
            // Stopping A here lets its log show the stop message; Dispose stops it again.
            a.Stop();
            Assert.Contains("Communication server stopped", a.Log());
        }

        public void Dispose()
        {
            // Processes and listeners go first, then the namespace, then the rows and settings the
            // test wrote.
            a.Stop();
            serverB.Stop();
            Shared.RunSite("stop 80");
            siteB.Dispose();
            relay.Stop();
            Shared.Bash("ip netns del " + ns);
            ServiceRun.Sql("DELETE FROM afs_high_availability WHERE ip IN ('127.0.0.1', '127.0.0.3')");
            // Removes only the queue rows for late.txt and queued.txt.
            ServiceRun.Sql("DELETE FROM afs_queued_file WHERE notification_message LIKE '%=late.txt=%' OR notification_message LIKE '%=queued.txt=%'");
            ServiceRun.Sql("DELETE FROM setting WHERE id IN (2217, 2219, 300)");
        }
    }
}
