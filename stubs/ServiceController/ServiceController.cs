// Stand-in for System.ServiceProcess.ServiceController and ServiceControllerStatus (the Windows service control
// manager; Mono's ServiceController throws NotImplementedException on Linux), compiled into AFSSyncController in
// place of the framework's. It controls AFSService.exe run by mono-service: Start runs
// `mono-service -l:LOCK -d:LOCKDIR EXE` (MONO_IOMAP=all, the rest of the environment inherited; as
// 004_AFSService/run-service.sh, LOCK is %windir%/AFSService.lock), Stop sends SIGTERM to the lock file's pid
// (mono-service then runs OnStop and deletes the lock file). Status is Running while that pid lives, Stopped when
// none, StartPending/StopPending in between. The exe and the lock file are the appSettings AFSServiceExe and
// AFSServiceLock of AFSSyncController.exe.config (%variables% expanded, relative to the program's folder).
using System.Configuration;
using System.Diagnostics;
using System.IO;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus { Stopped = 1, StartPending, StopPending, Running, ContinuePending, PausePending, Paused }

    public class ServiceController : IDisposable
    {
        static string Setting(string key) => Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Environment.ExpandEnvironmentVariables(ConfigurationManager.AppSettings[key])));
        static readonly string Exe = Setting("AFSServiceExe"), Lock = Setting("AFSServiceLock");
        // A Start or Stop sent by this controller and not yet seen through.
        DateTime startedAt = DateTime.MinValue;
        bool stopSent;
        ServiceControllerStatus? status;

        public ServiceController() { }
        public ServiceController(string name) { ServiceName = name; }
        public string ServiceName { get; set; }
        public bool CanStop => Status == ServiceControllerStatus.Running;
        // AFSSyncService never sets CanPauseAndContinue.
        public bool CanPauseAndContinue => false;
        public ServiceControllerStatus Status => status ?? (status = Query()).Value;
        public void Refresh() { status = null; }

        public void Start()
        {
            var psi = new ProcessStartInfo("mono-service", "-l:" + Lock + " -d:" + Path.GetDirectoryName(Lock) + " " + Exe) { UseShellExecute = false };
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process.Start(psi).WaitForExit();
            startedAt = DateTime.Now;
            status = null;
        }

        public void Stop()
        {
            int pid = Pid();
            if (pid != 0)
                Process.Start(new ProcessStartInfo("kill", "-TERM " + pid) { UseShellExecute = false }).WaitForExit();
            stopSent = true;
            status = null;
        }

        public void Pause() => throw new InvalidOperationException("The service cannot be paused.");
        public void Continue() => throw new InvalidOperationException("The service cannot be paused.");
        public void Dispose() { }

        ServiceControllerStatus Query()
        {
            if (Pid() != 0)
            {
                startedAt = DateTime.MinValue;
                return stopSent ? ServiceControllerStatus.StopPending : ServiceControllerStatus.Running;
            }
            stopSent = false;
            // mono-service writes the lock file a moment after it starts; one that never does is given up on.
            return DateTime.Now - startedAt < TimeSpan.FromSeconds(30) ? ServiceControllerStatus.StartPending : ServiceControllerStatus.Stopped;
        }

        // The lock file's pid while that process lives (and is no zombie), else 0.
        static int Pid()
        {
            try
            {
                int pid = int.Parse(File.ReadAllText(Lock).Trim());
                return File.ReadAllText("/proc/" + pid + "/stat").Split(')')[1].Trim()[0] != 'Z' ? pid : 0;
            }
            catch (Exception) { return 0; }
        }
    }
}
