using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Tests;
using Xunit;

namespace Controller.Tests
{
    /// <summary>
    /// The tray program as a user runs it: its own Xvfb display with trayer, a windir whose aamsettings.ini names a
    /// temporary AFS folder (bin/SyncService.conf, Network/, Logs/; HOME is Logs/), AFSSyncController.exe started from
    /// its folder (which holds Icos/), the real AFSService.exe behind it. Driven with xdotool, read with import and xclip.
    /// A window is mapped before it takes input: every action whose effect can be seen is repeated until it is seen.
    /// </summary>
    public class Desktop : IDisposable
    {
        private static int count;
        public readonly string Dir;
        public readonly string AfsPath;
        public readonly string Conf;
        public readonly string Lock;
        public readonly string Windir;
        public readonly Process App;
        private readonly string display;
        private readonly Process xvfb;
        private readonly Process trayer;

        // The tray icon, the menu rows (Stop, Pause, Continue, Start, Edit Settings, About, Exit) and the icons' colour.
        public const int IconX = 1010;
        public const int IconY = 12;
        public static readonly int[] Rows = { 25, 44, 63, 82, 107, 132, 151 };
        public const string BlankIcon = "FFFFFF";

        public Desktop(string conf)
        {
            int n = 300 + Process.GetCurrentProcess().Id % 100 * 10 + Interlocked.Increment(ref count) % 10;
            display = ":" + n;
            Dir = Path.Combine(Path.GetTempPath(), "afs-ctl-" + n);
            if (Directory.Exists(Dir))
                Directory.Delete(Dir, true);
            Windir = Directory.CreateDirectory(Path.Combine(Dir, "windir")).FullName;
            AfsPath = Path.Combine(Dir, "afs");
            foreach (string sub in new[] { "bin", "Network", "Logs" })
                Directory.CreateDirectory(Path.Combine(AfsPath, sub));
            File.WriteAllText(Path.Combine(Windir, "aamsettings.ini"), "[AFS]\nAFSPath=" + AfsPath + "\n");
            Conf = Path.Combine(AfsPath, "bin", "SyncService.conf");
            File.WriteAllText(Conf, conf);
            Lock = Path.Combine(Windir, "AFSService.lock");
            xvfb = Start("Xvfb", display + " -noreset -screen 0 1024x768x24", Dir);
            try
            {
                // A socket or lock file left by an earlier run proves nothing: the display answers once Xvfb is up
                // (-noreset: without it Xvfb resets when that first client leaves, and refuses trayer meanwhile).
                Until(() => Pixel(0, 0) != "");
                trayer = Start("trayer", "--edge top --align right --widthtype request --height 24", Dir);
                Until(() => Run("xdotool", "search --onlyvisible --class trayer").Trim() != "");
                App = Start("bash", "-c \"exec mono AFSSyncController.exe > " + Dir + "/app.log 2>&1\"", Path.Combine(Shared.Root, "AFSSyncController", "bin"));
                Until(() => Pixel(IconX, IconY) == BlankIcon);
            }
            catch (Exception)
            {
                Dispose();
                throw;
            }
        }

        private Process Start(string file, string args, string dir, bool output = false)
        {
            ProcessStartInfo psi = new ProcessStartInfo(file, args) { UseShellExecute = false, WorkingDirectory = dir, RedirectStandardOutput = output };
            psi.EnvironmentVariables["DISPLAY"] = display;
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            psi.EnvironmentVariables["windir"] = Windir;
            psi.EnvironmentVariables["HOME"] = Path.Combine(AfsPath, "Logs");
            return Process.Start(psi);
        }

        public string Run(string file, string args)
        {
            Process p = Start(file, args, Dir, true);
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output;
        }

        public static void Until(Func<bool> condition, int seconds = 30)
        {
            Assert.True(Within(condition, seconds), "timed out");
        }

        /// <summary>Does the action until its effect is seen: one taken before the window took input is lost.</summary>
        public static void Until(Action action, Func<bool> effect)
        {
            Until(() =>
            {
                action();
                return Within(effect, 5);
            }, 60);
        }

        private static bool Within(Func<bool> condition, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                    return false;
                Thread.Sleep(200);
            }
            return true;
        }

        public string Pixel(int x, int y)
        {
            return Regex.Match(Run("import", "-window root -crop 1x1+" + x + "+" + y + " -depth 8 txt:-"), "#([0-9A-F]{6})").Groups[1].Value;
        }

        /// <summary>The darkest grey (0 black .. 1 white) in a box: text or a check mark is there when 0.</summary>
        public double Darkest(int x, int y, int w, int h)
        {
            return double.Parse(Run("import", "-window root -crop " + w + "x" + h + "+" + x + "+" + y + " -colorspace Gray -format %[fx:minima] info:"), System.Globalization.CultureInfo.InvariantCulture);
        }

        public void Xdo(string args)
        {
            Run("xdotool", args);
            Thread.Sleep(300);
        }

        public void Click(int x, int y, int times = 1)
        {
            Xdo("mousemove " + x + " " + y + " click --repeat " + times + " --delay 80 1");
        }

        /// <summary>The menu's top, where the icon's tooltip (shown below the pointer) never stands.</summary>
        private bool MenuOpen()
        {
            return Pixel(920, 16) != "000000";
        }

        /// <summary>A right click on the icon opens the menu, and closes it when it is open (it takes no Escape).</summary>
        private void ShowMenu(bool open)
        {
            if (MenuOpen() != open)
                Until(() => Xdo("mousemove " + IconX + " " + IconY + " click 3"), () => MenuOpen() == open);
        }

        public void Menu(int row)
        {
            ShowMenu(true);
            Until(() => Click(940, Rows[row]), () => !MenuOpen());
        }

        /// <summary>Which of Stop, Pause, Continue, Start the menu shows enabled (black text).</summary>
        public bool[] MenuStates()
        {
            ShowMenu(true);
            bool[] states = new bool[4];
            for (int i = 0; i < 4; i++)
                states[i] = Darkest(918, Rows[i] - 6, 70, 12) < 0.2;
            ShowMenu(false);
            return states;
        }

        /// <summary>Waits until the menu shows these of Stop, Pause, Continue, Start enabled: the status tick sets them.</summary>
        public void MenuShows(params bool[] states)
        {
            Until(() => string.Join(",", MenuStates()) == string.Join(",", states));
        }

        public bool Window(string title)
        {
            return Run("xdotool", "search --name \"^" + title + "$\"").Trim() != "";
        }

        public string Clipboard()
        {
            return Run("xclip", "-o -selection clipboard");
        }

        private void ClearClipboard()
        {
            Start("xclip", "-selection clipboard -i /dev/null", Dir).WaitForExit();
        }

        /// <summary>The text of a field, copied with Ctrl+C: empty while its window takes no input.</summary>
        public string Text(int x, int y)
        {
            ClearClipboard();
            Click(x, y);
            Xdo("key ctrl+a");
            Xdo("key ctrl+c");
            return Clipboard();
        }

        /// <summary>Waits until a window takes input: the field at x, y shows the text loaded into it.</summary>
        public void Ready(int x, int y)
        {
            Until(() => Text(x, y) != "");
        }

        public void Type(int x, int y, string text)
        {
            Until(() =>
            {
                Click(x, y);
                Xdo("key ctrl+a");
                Xdo("type \"" + text + "\"");
                return Text(x, y) == text;
            });
        }

        /// <summary>The text of the message box that comes up (copied with Ctrl+C), which is then closed.</summary>
        public string Message()
        {
            string text = null;
            ClearClipboard();
            Until(() =>
            {
                Xdo("key ctrl+c");
                string[] parts = Clipboard().Replace("\r", "").Split(new[] { "---------------------------\n" }, StringSplitOptions.None);
                text = parts.Length > 3 ? parts[2].TrimEnd('\n') : null;
                return text != null;
            }, 40);
            Xdo("key Return");
            ClearClipboard();
            return text;
        }

        /// <summary>The pid in the service's lock file while that process lives, else 0.</summary>
        public int ServicePid()
        {
            try
            {
                int pid = int.Parse(File.ReadAllText(Lock).Trim());
                return File.ReadAllText("/proc/" + pid + "/stat").Split(')')[1].Trim()[0] != 'Z' ? pid : 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public void StartService()
        {
            Run("mono-service", "-l:" + Lock + " -d:" + Windir + " " + Path.Combine(Shared.Root, "AFSService", "bin", "AFSService.exe"));
            Until(() => ServicePid() != 0);
        }

        public void Signal(string signal)
        {
            int pid = ServicePid();
            if (pid != 0)
                Run("kill", "-" + signal + " " + pid);
        }

        public void Dispose()
        {
            if (App != null && !App.HasExited)
                App.Kill();
            if (ServicePid() != 0)
            {
                Signal("CONT");
                Until(() => Signal("TERM"), () => ServicePid() == 0);
            }
            // SIGTERM lets Xvfb remove its socket and lock file.
            foreach (Process p in new[] { trayer, xvfb })
            {
                if (p == null)
                    continue;
                Run("kill", "-TERM " + p.Id);
                p.WaitForExit();
            }
            Directory.Delete(Dir, true);
        }
    }
}
