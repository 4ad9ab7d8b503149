/*
 * Drives the AFSSyncController tray program through a Desktop, one per test, each with its own
 * display, AFS folder and a SyncService.conf written from RootConf or ChildConf. Tests click menu
 * rows and settings fields at fixed screen positions and read fields and message boxes. They then
 * check the conf file, the service process named in the lock file, or which tray menu rows are
 * enabled. TestPostsToTheParentAddressAsTheFieldsSayIt also starts a copy of the AFS site, so the
 * settings window has a real parent to reach.
 */
using System;
using System.Diagnostics;
using System.IO;
using RenlazaClassLibrary.Encryption;
using RenlazaClassLibrary.Utils;
using Tests;
using Xunit;

namespace Controller.Tests
{
    /// <summary>
    /// The jobs of the tray program AFSSyncController, each run through modMain's Main on its own display.
    /// </summary>
    public class ControllerTests
    {
        /// <summary>
        /// Ports lie in 17000..17399, clear of SiteFixture's 18000..18999. A process with id 12345
        /// gets 17345, and its child conf gets an outPort of 17845.
        /// </summary>
        private static readonly int Port = 17000 + Process.GetCurrentProcess().Id % 400;
        private const string RootConf = "[AFSNET]\noutPort=17901\ninPort=17902\n[SYNC]\nroot=true\nignoreDir=Network;\n";
        /// <summary>
        /// The proxy password is stored encrypted in the conf, the same form the program writes;
        /// the save test decrypts it back to s3cret.
        /// </summary>
        private static readonly string Password = new Crypto(new Crypto.SymmProvEnum()).Encrypting("s3cret");

        private static string ChildConf(string parent, string proxy = "127.0.0.2")
        {
            // proxy defaults to 127.0.0.2. Passing "no" writes the value the program itself saves
            // when the proxy is off, as the save test later reads back.
            return "[AFSNET]\noutPort=" + (Port + 500) + "\ninPort=17902\n[SYNC]\nroot=false\nsyncNow=true\nsyncInterval=4\nparent=" + parent +
                "\nretries=2\nagmconFile=upd.txt\nparentVirtualDir=afs\nignoreDir=Network;/logs;\n[PROXY]\nproxyServer=" + proxy +
                "\nproxyPort=3128\nproxyUser=bob\nproxyPassword=" + Password + "\n";
        }

        // The settings window's fields (x, y).
        private static readonly int[] OutPort = { 297, 262 };
        private static readonly int[] Interval = { 780, 317 };
        private static readonly int[] Retries = { 780, 349 };
        private static readonly int[] UpdateFile = { 750, 382 };
        private static readonly int[] ParentPort = { 710, 412 };
        private static readonly int[] ParentServer = { 690, 452 };
        private static readonly int[] VirtualDir = { 690, 492 };
        private static readonly int[] ProxyServer = { 427, 366 };
        private static readonly int[] ProxyPort = { 427, 390 };
        private static readonly int[] ProxyUser = { 427, 414 };
        /// <summary>
        /// Save and the window's close button share the y position Buttons; only their x differs.
        /// </summary>
        private const int Save = 630;
        private const int Buttons = 600;

        private static bool Checked(Desktop d, int x, int y)
        {
            // Checks a 10 by 10 box centred on the check box: a darkest grey under 0.2 means a
            // mark is drawn.
            return d.Darkest(x - 5, y - 5, 10, 10) < 0.2;
        }

        private static void OpenSettings(Desktop d)
        {
            // Row 4 is Edit Settings in Desktop.Rows.
            d.Menu(4);
            Desktop.Until(() => d.Window("AFS Settings"));
            // Waits until the output port field shows its loaded value, which is the sign that the
            // window takes input.
            d.Ready(OutPort[0], OutPort[1]);
        }

        [Fact]
        public void TrayShowsTheServiceStateEveryHalfSecond()
        {
            using (Desktop d = new Desktop(RootConf))
            {
                // The four flags are Stop, Pause, Continue and Start: with no service running,
                // only Start is enabled.
                d.MenuShows(false, false, false, true);

                d.StartService();
                // Once the lock file names a live process, only Stop is enabled.
                d.MenuShows(true, false, false, false);

                // A frozen service holds its SIGTERM: the stop stays pending and nothing is enabled.
                d.Signal("STOP");
                d.Menu(0);
                d.MenuShows(false, false, false, false);

                // After CONT, the held SIGTERM takes effect and the service ends, which leaves
                // only Start enabled.
                d.Signal("CONT");
                d.MenuShows(false, false, false, true);
            }
        }

        [Fact]
        public void StartAndStopInTheMenuControlTheRealService()
        {
            using (Desktop d = new Desktop(RootConf))
            {
                d.Menu(3);
                // Row 3 is Start; the menu runs the real service, whose pid then appears in the
                // lock file.
                Desktop.Until(() => d.ServicePid() != 0);
                // The process's command line shows which program the lock file's pid belongs to.
                Assert.Contains("AFSService.exe", File.ReadAllText("/proc/" + d.ServicePid() + "/cmdline"));
                d.MenuShows(true, false, false, false);

                d.Menu(0);
                // mono-service deletes its lock file once OnStop has run.
                Desktop.Until(() => d.ServicePid() == 0 && !File.Exists(d.Lock));
                d.MenuShows(false, false, false, true);
            }
        }

        [Fact]
        public void DoubleClickOpensSettingsLoadedFromTheConfFile()
        {
            using (Desktop d = new Desktop(ChildConf("https://127.0.0.1:8443")))
            {
                // The double click on the icon is repeated until the settings window exists,
                // because clicks made before the tray maps the icon are lost.
                Desktop.Until(() => d.Click(Desktop.IconX, Desktop.IconY, 2), () => d.Window("AFS Settings"));
                d.Ready(OutPort[0], OutPort[1]);
                Assert.Equal((Port + 500).ToString(), d.Text(OutPort[0], OutPort[1]));
                Assert.False(Checked(d, 543, 260)); // root
                Assert.True(Checked(d, 543, 276)); // sync now
                Assert.True(Checked(d, 543, 292)); // SSL from https
                Assert.Equal("127.0.0.1", d.Text(ParentServer[0], ParentServer[1]));
                Assert.Equal("8443", d.Text(ParentPort[0], ParentPort[1]));
                Assert.Equal("afs", d.Text(VirtualDir[0], VirtualDir[1]));
                Assert.Equal("4", d.Text(Interval[0], Interval[1]));
                Assert.Equal("2", d.Text(Retries[0], Retries[1]));
                Assert.Equal("upd.txt", d.Text(UpdateFile[0], UpdateFile[1]));
                Assert.True(Checked(d, 206, 332)); // proxy
                Assert.Equal("127.0.0.2", d.Text(ProxyServer[0], ProxyServer[1]));
                Assert.Equal("3128", d.Text(ProxyPort[0], ProxyPort[1]));
                Assert.Equal("bob", d.Text(ProxyUser[0], ProxyUser[1]));
                // Close, then Edit Settings opens it again.
                d.Click(773, Buttons);
                Desktop.Until(() => !d.Window("AFS Settings"));
                OpenSettings(d);
            }
        }

        [Fact]
        public void SaveRefusesEachNonNumericField()
        {
            using (Desktop d = new Desktop(ChildConf("http://127.0.0.1:8080")))
            {
                // The conf is read before any edit so the end of the test can prove that no
                // refused save touched it.
                string before = File.ReadAllText(d.Conf);
                OpenSettings(d);
                Tuple<int[], string, string>[] cases = new[]
                {
                    Tuple.Create(OutPort, "17901", "Output port is not valid"),
                    Tuple.Create(Interval, "4", "Synchronization interval is not valid"),
                    Tuple.Create(Retries, "2", "Synchronization retries is not valid"),
                    Tuple.Create(ParentPort, "8080", "Parent server port is not valid"),
                    Tuple.Create(ProxyPort, "3128", "Proxy server port is not valid"),
                };
                foreach (Tuple<int[], string, string> c in cases)
                {
                    // x1 goes into one field at a time, so each refusal message names only that
                    // field; the right value is restored before the next case.
                    d.Type(c.Item1[0], c.Item1[1], "x1");
                    d.Click(Save, Buttons);
                    Assert.Equal(c.Item3, d.Message());
                    d.Type(c.Item1[0], c.Item1[1], c.Item2);
                }
                Assert.Equal(before, File.ReadAllText(d.Conf));
                // A refused save starts no service.
                Assert.Equal(0, d.ServicePid());
            }
        }

        [Fact]
        public void SaveRestartsTheServiceWithTheNewChildOrRootConf()
        {
            using (Desktop d = new Desktop(ChildConf("https://127.0.0.1:8443")))
            {
                d.StartService();
                int first = d.ServicePid();
                OpenSettings(d);
                // Only the port changes; the saved parent is rebuilt from scheme, server and this
                // port.
                d.Type(ParentPort[0], ParentPort[1], "9443");
                d.Click(Save, Buttons);
                Assert.Equal("Configuration Applied Successfully", d.Message());
                IniReader ini = new IniReader(d.Conf);
                Assert.Equal("https://127.0.0.1:9443", ini.ReadValue("SYNC", "parent", ""));
                Assert.Equal("false", ini.ReadValue("SYNC", "root", ""));
                Assert.Equal("127.0.0.2", ini.ReadValue("PROXY", "proxyServer", ""));
                Assert.NotEqual("s3cret", ini.ReadValue("PROXY", "proxyPassword", ""));
                Assert.Equal("s3cret", new Crypto(new Crypto.SymmProvEnum()).Decrypting(ini.ReadValue("PROXY", "proxyPassword", "")));
                Assert.Equal("Network;/logs;", ini.ReadValue("SYNC", "ignoreDir", ""));
                // Save restarts the service: a live pid different from the first one shows a new
                // process.
                Desktop.Until(() => d.ServicePid() != 0 && d.ServicePid() != first);

                // Without the proxy: "no"; as root: the fixed values.
                OpenSettings(d);
                // 206, 332 is the proxy box, which was checked from the conf; this click clears
                // it.
                d.Click(206, 332);
                d.Click(Save, Buttons);
                Assert.Equal("Configuration Applied Successfully", d.Message());
                Assert.Equal("no", new IniReader(d.Conf).ReadValue("PROXY", "proxyServer", ""));
                OpenSettings(d);
                // 543, 260 is the root box. As root, parent, interval and filesToSync take fixed
                // values, while ignoreDir is kept.
                d.Click(543, 260);
                d.Click(Save, Buttons);
                Assert.Equal("Configuration Applied Successfully", d.Message());
                ini = new IniReader(d.Conf);
                Assert.Equal("true", ini.ReadValue("SYNC", "root", ""));
                Assert.Equal("http://server:80", ini.ReadValue("SYNC", "parent", ""));
                Assert.Equal("8", ini.ReadValue("SYNC", "syncInterval", ""));
                Assert.Equal("AgentSetup/agmcon.txt;AgentSetup/AAMSetup.exe;AgentSetup/Rules.rls", ini.ReadValue("SYNC", "filesToSync", ""));
                Assert.Equal("no", ini.ReadValue("PROXY", "proxyServer", ""));
                Assert.Equal("Network;/logs;", ini.ReadValue("SYNC", "ignoreDir", ""));
                Desktop.Until(() => d.ServicePid() != 0);
            }
        }

        [Fact]
        public void TestPostsToTheParentAddressAsTheFieldsSayIt()
        {
            // The site copy uses this class's Port, so it does not clash with SiteFixture's copy.
            string site = Path.Combine(Path.GetTempPath(), "afs-ctl-site-" + Port);
            Shared.Copy(Path.Combine(Shared.Root, "AFS", "site"), site);
            try
            {
                Shared.RunSite("start " + site + " " + Port);
                // Nothing answers on port 1: the reason is shown; the address follows the port field to the site.
                using (Desktop d = new Desktop(ChildConf("http://127.0.0.1:1", "no")))
                {
                    OpenSettings(d);
                    d.Click(788, 559);
                    Assert.StartsWith("Couldn´t find AFS Parent server.\nReason: ", d.Message());
                    // Setting the port field to the site's port, with the server field unchanged,
                    // points the test at the running copy.
                    d.Type(ParentPort[0], ParentPort[1], Port.ToString());
                    d.Click(788, 559);
                    Assert.Equal("Successful connection.", d.Message());
                }
            }
            finally
            {
                Shared.RunSite("stop " + Port);
                // Stopped and deleted in finally, even when an assertion fails, so no site is left
                // running on the port.
                Directory.Delete(site, true);
            }
        }

        [Fact]
        public void PlusAddsAFolderUnderAfsPathOnceAndMinusRemovesTheSelected()
        {
            using (Desktop d = new Desktop(RootConf))
            {
                OpenSettings(d);
                // HOME is <AFSPath>/Logs: the dialog's "Personal" node.
                for (int i = 0; i < 2; i++)
                {
                    Desktop.Until(() => d.Click(373, 473), () => d.Window("Browse For Folder"));
                    // The dialog takes input once the node shows selected.
                    Desktop.Until(() => d.Click(445, 296), () => d.Pixel(445, 290) == "316AC5");
                    Desktop.Until(() => d.Click(522, 505), () => !d.Window("Browse For Folder"));
                }
                // Network, taken from RootConf's ignoreDir, is selected in the list and removed
                // with the button at 400, 473.
                d.Click(205, 495); // Network
                d.Click(400, 473);
                d.Click(Save, Buttons);
                Assert.Equal("Configuration Applied Successfully", d.Message());
                // Only the added folder remains: Network is gone, and the second add made no
                // duplicate.
                Assert.Equal("/logs;", new IniReader(d.Conf).ReadValue("SYNC", "ignoreDir", ""));
            }
        }

        [Fact]
        public void AboutOpensAndExitEndsTheProgram()
        {
            using (Desktop d = new Desktop(RootConf))
            {
                // Row 5 is About and row 6 is Exit.
                d.Menu(5);
                Desktop.Until(() => d.Window("About AFS Sync Controller"));
                d.Menu(6);
                Desktop.Until(() => d.App.HasExited);
                // After exit, the tray no longer draws the icon's colour at its position.
                Assert.NotEqual(Desktop.BlankIcon, d.Pixel(Desktop.IconX, Desktop.IconY));
            }
        }
    }
}
