/*
 * Runs the sync service as a separate process, in one folder per test, and checks its jobs by the
 * files it leaves and the log it writes. ParentSite is shared by every test in the class through
 * an xUnit class fixture and serves a fresh copy of the built site as the mirrors' parent.
 * MiniHttp instances stand in for parents, proxies and update sources that must answer in set
 * ways. Child builds a mirror's SyncService.conf, and Write prepares files on either side,
 * optionally with modification times that decide which copy is older.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using RenlazaClassLibrary.Encryption;
using Tests;
using Xunit;

namespace Service.Tests
{
    /// <summary>
    /// A copy of the built site, the mirrors' parent AFS, on its own port.
    /// </summary>
    public class ParentSite : IDisposable
    {
        /// <summary>
        /// pid % 400 gives a port from 19000 to 19399; pid 1234 gives 19034.
        /// </summary>
        public readonly int Port = 19000 + Process.GetCurrentProcess().Id % 400;
        public readonly string Dir;

        public ParentSite()
        {
            Dir = Path.Combine(Path.GetTempPath(), "afs-svc-parent-" + Port);
            // Copy empties the target first, so files written by an earlier run are gone.
            Shared.Copy(Path.Combine(Shared.Root, "AFS", "site"), Dir);
            Shared.RunSite("start " + Dir + " " + Port);
        }

        public string Url => "http://127.0.0.1:" + Port;

        public void Dispose()
        {
            Shared.RunSite("stop " + Port);
        }
    }

    /// <summary>
    /// The service's jobs, each from its start under mono-service.
    /// </summary>
    public class ServiceTests : IClassFixture<ParentSite>
    {
        private readonly ParentSite parent;
        /// <summary>
        /// Each process gets six ports, PortBase to PortBase+5, above the parent's range: 19400 +
        /// (pid % 100) * 6, so pid 1234 gives 19604.
        /// </summary>
        private static readonly int PortBase = 19400 + Process.GetCurrentProcess().Id % 100 * 6;

        public ServiceTests(ParentSite parent)
        {
            this.parent = parent;
        }

        private static string Child(string parentUrl, string more = "")
        {
            // Every mirror is non-root, syncs at start and has syncInterval=8, which the timer
            // test replaces; more adds keys or further sections.
            return "[SYNC]\nroot=false\nparent=" + parentUrl + "\nparentVirtualDir=afs\nsyncNow=true\nsyncInterval=8\n" + more;
        }

        private void Write(string root, string relative, string text, DateTime? time = null)
        {
            string path = Path.Combine(root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            // The time is set after writing because writing itself stamps the current time.
            if (time != null)
                File.SetLastWriteTime(path, time.Value);
        }

        [Fact]
        public void StartReadsSyncServiceConfAndRootRunsNoMirror()
        {
            // This fake parent answers anything with an empty 200, so any request at all would
            // show in Heads.
            using (MiniHttp other = new MiniHttp(PortBase, head => ""))
            {
                ServiceRun service = new ServiceRun("start");
                service.Conf("[SYNC]\nroot=true\nparent=" + other.Url + "\nsyncNow=true\n");
                service.Start();
                // After this marker, the root run must have made no request to its parent and
                // logged no secondary server.
                service.WaitLog("Servicio no está configurado con alta disponibilidad");
                service.Stop();
                Assert.DoesNotContain("Secondary server", service.Log());
                Assert.Empty(other.Heads);

                // A wrong value in <AFSPath>/bin/SyncService.conf is logged: the file is the one read.
                service.Conf("[AFSNET]\noutPort=x\n");
                // Start deletes the previous log, so only this run's error is awaited.
                service.Start();
                service.WaitLog("Error | Input string was not in a correct format");
                service.Stop();
            }
        }

        [Fact]
        public void ChildMirrorBringsMissingAndOlderFilesOnly()
        {
            Write(parent.Dir, "ServiceDesk/Incidents/7/case.doc", "case");
            Write(parent.Dir, "Files_Delivery/old.txt", "new text");
            Write(parent.Dir, "Files_Delivery/same.txt", "parent");
            Write(parent.Dir, "MySoftware/ignored.txt", "ignored");
            ServiceRun service = new ServiceRun("mirror");
            // The parent's old.txt was written just now, and the local copy is dated a day back,
            // so the parent's copy is newer and must replace it.
            Write(service.AfsPath, "Files_Delivery/old.txt", "old text", DateTime.Now.AddDays(-1));
            // Written after the parent's same.txt, so the local copy is newer and must stay.
            Write(service.AfsPath, "Files_Delivery/same.txt", "local, newer");
            // ignoreDir names folders with a trailing semicolon, and nothing under MySoftware may
            // arrive.
            service.Conf(Child(parent.Url, "ignoreDir=MySoftware;\n"));
            service.Start();
            service.WaitLog("Synchronization done");
            service.Stop();
            Assert.Equal("case", File.ReadAllText(Path.Combine(service.AfsPath, "ServiceDesk/Incidents/7/case.doc")));
            Assert.Equal("new text", File.ReadAllText(Path.Combine(service.AfsPath, "Files_Delivery/old.txt")));
            Assert.Equal("local, newer", File.ReadAllText(Path.Combine(service.AfsPath, "Files_Delivery/same.txt")));
            Assert.False(File.Exists(Path.Combine(service.AfsPath, "MySoftware/ignored.txt")));
            // The Sync folder must exist, or GetFiles throws, and must be empty after the run.
            Assert.Empty(Directory.GetFiles(Path.Combine(service.AfsPath, "Sync")));

            // A second run brings nothing: all is unchanged.
            service.Start();
            service.WaitLog("Synchronization done");
            service.Stop();
            // The restart begins a fresh log, so no per-file line means no file was fetched.
            Assert.DoesNotContain("Sincronizando el archivo", service.Log());

            // A parent that doesn't answer is logged and nothing is written.
            ServiceRun orphan = new ServiceRun("orphan");
            // Nothing in this class listens on PortBase+1.
            orphan.Conf(Child("http://127.0.0.1:" + (PortBase + 1)));
            orphan.Start();
            orphan.WaitLog("Synchronization done");
            orphan.Stop();
            Assert.Contains("Connection refused", orphan.Log());
            // Only bin, made by ServiceRun, may exist in AFSPath.
            Assert.Equal(new[] { "bin" }, Array.ConvertAll(Directory.GetFileSystemEntries(orphan.AfsPath), Path.GetFileName));

            // A listed entry that would land outside AFSPath is skipped; a failed move is logged, braces and all.
            using (MiniHttp fake = new MiniHttp(PortBase + 2, head => head.Contains("_as.aspx") ? "../outside.txt|Network/in.txt|Network/{0}|Network/{0}/x|" : "data"))
            {
                // The listing is separated by '|': one entry that leaves AFSPath, one plain file,
                // a file named Network/{0} and a file under a folder of that same name.
                ServiceRun escape = new ServiceRun("escape");
                escape.Conf(Child(fake.Url));
                escape.Start();
                escape.WaitLog("Synchronization done");
                escape.Stop();
                Assert.Contains("../outside.txt Not Synchronized: path outside", escape.Log());
                Assert.Contains("Network/{0}/x Not Synchronized", escape.Log());
                // AfsPath is Dir/afs, so ../outside.txt would resolve to Dir/outside.txt.
                Assert.False(File.Exists(Path.Combine(escape.Dir, "outside.txt")));
                Assert.Equal("data", File.ReadAllText(Path.Combine(escape.AfsPath, "Network/in.txt")));
            }
        }

        [Fact]
        public void AgentFileGetsThisHostAndFetchesItsUpdate()
        {
            // Only update.exe gets a 200 here, and its Seen count shows the update was fetched
            // exactly once.
            using (MiniHttp fake = new MiniHttp(PortBase + 3, head => head.Contains("update.exe") ? "update" : null))
            {
                string agent = "[RULES]\nURLBasefile=" + fake.Url + "/afs/rules/base.txt\n[UPDATEINFO]\nURLBasefile=" + fake.Url + "/afs/Agent/update.exe\n";
                // Test order matters: Other/aGMCon.ini matches "Other/" first and gets a relative
                // base file, while Agent/aGMCon.ini gets the config whose URLs point at fake.
                using (MiniHttp source = new MiniHttp(PortBase + 4, head => head.Contains("_as.aspx") ? "Agent/aGMCon.ini|Other/aGMCon.ini|"
                    : head.Contains("Other/") ? "[RULES]\nURLBasefile=base.txt\n" : head.Contains("aGMCon.ini") ? agent : null))
                {
                    ServiceRun service = new ServiceRun("agent");
                    // The local release: older than the one offered, read since (its access time is now).
                    Write(service.AfsPath, "Agent/update.exe", "old", DateTime.Now.AddDays(-1));
                    // outPort=5151 is the port expected in the rewritten URLs, next to
                    // Dns.GetHostName() as the host.
                    service.Conf(Child(source.Url, "agmconFile=agmcon.ini\n[AFSNET]\noutPort=5151\n"));
                    service.Start();
                    service.WaitLog("Synchronization done");
                    service.Stop();
                    string local = File.ReadAllText(Path.Combine(service.AfsPath, "Agent/aGMCon.ini"));
                    string host = "http://" + Dns.GetHostName() + ":5151/afs/";
                    Assert.Contains("URLBasefile=" + host + "rules/base.txt", local);
                    Assert.Contains("URLBasefile=" + host + "Agent/update.exe", local);
                    Assert.Contains("Actualizando Agente", service.Log());
                    Assert.Equal(1, fake.Seen("GET /afs/Agent/update.exe"));
                    Assert.Equal("update", File.ReadAllText(Path.Combine(service.AfsPath, "Agent/update.exe")));
                    // A config whose base file names no address is kept as it is.
                    Assert.Contains("URLBasefile=base.txt", File.ReadAllText(Path.Combine(service.AfsPath, "Other/aGMCon.ini")));
                }
            }
        }

        [Fact]
        public void ProxySeesDownloadsWithDecryptedPasswordAsBasicAuth()
        {
            Write(parent.Dir, "Files_Delivery/proxied.txt", "direct");
            using (MiniHttp proxy = new MiniHttp(PortBase + 5, head => "through proxy"))
            {
                ServiceRun service = new ServiceRun("proxy");
                // The conf holds the encrypted password while the header checked below carries the
                // plain one, so the service must decrypt it.
                string password = new Crypto(new Crypto.SymmProvEnum()).Encrypting("s3cret");
                service.Conf(Child(parent.Url, "[PROXY]\nproxyServer=127.0.0.1\nproxyPort=" + proxy.Port + "\nproxyUser=afsuser\nproxyPassword=" + password + "\n"));
                service.Start();
                service.WaitLog("Synchronization done");
                service.Stop();
                // Basic credentials are the base64 of user:password, as HTTP defines them.
                string auth = "Proxy-Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("afsuser:s3cret"));
                // A request through a proxy carries the absolute URL of the parent's file.
                Assert.Equal(1, proxy.Seen("GET " + parent.Url + "/afs/Files_Delivery/proxied.txt HTTP/1.1"));
                // Every request the proxy saw must carry the credentials.
                Assert.Equal(proxy.Heads.Count, proxy.Seen(auth));
                // The proxy's text, not the parent's "direct", supplied the content.
                Assert.Equal("through proxy", File.ReadAllText(Path.Combine(service.AfsPath, "Files_Delivery/proxied.txt")));
            }
        }

        [Fact]
        public void TimerRepeatsSyncAndStopEndsIt()
        {
            ServiceRun service = new ServiceRun("timer");
            // syncNow=false leaves the timer alone to start syncs, and the tiny interval makes
            // them follow quickly.
            service.Conf(Child(parent.Url).Replace("syncNow=true", "syncNow=false").Replace("syncInterval=8", "syncInterval=0.0004"));
            service.Start();
            // Waits for two finished syncs, both started by the timer.
            service.WaitLog("Synchronization done", 2);
            // A file the parent gets after the second sync arrives on a later one.
            Write(parent.Dir, "Files_Delivery/later.txt", "later");
            string later = Path.Combine(service.AfsPath, "Files_Delivery/later.txt");
            ServiceRun.WaitFor(() => File.Exists(later), "the timer's later sync brings later.txt");
            service.Stop();
            Assert.Contains("Finalizada detención del servicio", service.Log());

            // A sync stopped by an odd listed path leaves the later ones to run.
            using (MiniHttp odd = new MiniHttp(PortBase, head => "a\0b|"))
            {
                // Every answer from odd, the listing included, is a path holding a NUL character;
                // three listing requests show that the timer keeps going after failed syncs.
                service.Conf(Child(odd.Url).Replace("syncInterval=8", "syncInterval=0.0004"));
                service.Start();
                ServiceRun.WaitFor(() => odd.Seen("_as.aspx") >= 3, "syncs after a failed one");
                service.Stop();
            }
        }

        [Fact]
        public void ProjectInstallerIsBuiltIntoTheService()
        {
            // Loads the built service executable by path and looks up the installer type by its
            // full name.
            Type installer = Assembly.LoadFrom(Path.Combine(Shared.Root, "AFSService", "bin", "AFSService.exe")).GetType("AFSService.ProjectInstaller");
            // RunInstaller(true) is the mark installer tools look for before running an installer
            // class.
            Assert.True(installer.GetCustomAttribute<RunInstallerAttribute>().RunInstaller);
        }
    }
}
