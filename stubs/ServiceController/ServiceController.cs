// Stand-in for System.ServiceProcess.ServiceController and ServiceControllerStatus (the Windows service control
// manager; Mono's ServiceController throws NotImplementedException on Linux), compiled into AFSSyncController in
// place of the framework's. It controls AFSService.exe run by mono-service: Start runs
// `mono-service -l:LOCK -d:LOCKDIR EXE` (MONO_IOMAP=all, the rest of the environment inherited; as
// AFSService/run-service.sh, LOCK is %windir%/AFSService.lock), Stop sends SIGTERM to the lock file's pid
// (mono-service then runs OnStop and deletes the lock file). Status is Running while that pid lives, Stopped when
// none, StartPending/StopPending in between. The exe and the lock file are the appSettings AFSServiceExe and
// AFSServiceLock of AFSSyncController.exe.config (%variables% expanded, relative to the program's folder).
using System.Configuration;
using System.Diagnostics;
using System.IO;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending,
        StopPending,
        Running,
        ContinuePending,
        PausePending,
        Paused
    }

    public class ServiceController : IDisposable
    {
        private static readonly string Exe = Setting("AFSServiceExe");
        private static readonly string Lock = Setting("AFSServiceLock");
        // A Start or Stop sent by this controller and not yet seen through.
        private DateTime startedAt = DateTime.MinValue;
        private bool stopSent;
        private ServiceControllerStatus? status;

        public ServiceController()
        {
        }

        public ServiceController(string name)
        {
        }

        /// <summary>
        /// There is one service here: its name picks nothing.
        /// </summary>
        public string ServiceName
        {
            set { }
        }

        public bool CanStop
        {
            get { return Status == ServiceControllerStatus.Running; }
        }

        /// <summary>
        /// AFSSyncService never sets CanPauseAndContinue.
        /// </summary>
        public bool CanPauseAndContinue
        {
            get { return false; }
        }

        public ServiceControllerStatus Status
        {
            get
            {
                if (status == null)
                    status = Query();
                return status.Value;
            }
        }

        public void Refresh()
        {
            status = null;
        }

        public void Start()
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono-service", "-l:" + Lock + " -d:" + Path.GetDirectoryName(Lock) + " " + Exe);
            psi.UseShellExecute = false;
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process.Start(psi).WaitForExit();
            startedAt = DateTime.Now;
            status = null;
        }

        public void Stop()
        {
            int pid = Pid();
            if (pid != 0)
            {
                ProcessStartInfo psi = new ProcessStartInfo("kill", "-TERM " + pid);
                psi.UseShellExecute = false;
                Process.Start(psi).WaitForExit();
            }
            stopSent = true;
            status = null;
        }

        public void Pause()
        {
            throw new InvalidOperationException("The service cannot be paused.");
        }

        public void Continue()
        {
            throw new InvalidOperationException("The service cannot be paused.");
        }

        public void Dispose()
        {
        }

        private ServiceControllerStatus Query()
        {
            if (Pid() != 0)
            {
                startedAt = DateTime.MinValue;
                return stopSent ? ServiceControllerStatus.StopPending : ServiceControllerStatus.Running;
            }
            stopSent = false;
            // mono-service writes the lock file a moment after it starts; one that never does is given up on.
            if (DateTime.Now - startedAt < TimeSpan.FromSeconds(30))
                return ServiceControllerStatus.StartPending;
            return ServiceControllerStatus.Stopped;
        }

        /// <summary>
        /// The lock file's pid while that process lives (and is no zombie), else 0.
        /// </summary>
        private static int Pid()
        {
            try
            {
                int pid = int.Parse(File.ReadAllText(Lock).Trim());
                string state = File.ReadAllText("/proc/" + pid + "/stat").Split(')')[1].Trim();
                return state[0] != 'Z' ? pid : 0;
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// An appSetting of AFSSyncController.exe.config as a full path: %variables% expanded, relative to the program's folder.
        /// </summary>
        private static string Setting(string key)
        {
            string value = Environment.ExpandEnvironmentVariables(ConfigurationManager.AppSettings[key]);
            return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, value));
        }
    }
}
