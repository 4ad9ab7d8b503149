/*
 * Hosts a Windows service that puts off the synchronization work. OnStart only starts a one-second
 * timer; when it fires, the handler stops the timer and calls Sync.OnStart, so the service's start
 * request returns before the library begins. OnStop passes straight to Sync.OnStop. The lazily
 * created timer and the Sync instance are the state these callbacks share.
 */
using System;
using System.ServiceProcess;
using System.Timers;
using System.Threading;
using AFSSyncLibrary;


namespace AFSSynchronizationService
{
    public class AFSSyncService : ServiceBase
    {
        private System.ComponentModel.Container components = null;

        /// <summary>
        /// Created on first use through StartTimer; the constructor touches it first, so it exists
        /// before OnStart runs.
        /// </summary>
        private System.Timers.Timer startTimer;
        private System.Timers.Timer StartTimer
        {
            get
            {
                if (startTimer == null)
                {
                    startTimer = new System.Timers.Timer();
                }
                return startTimer;
            }
        }

        Sync SyncLibrary = new Sync();

        public AFSSyncService()
        {
            InitializeComponent();

            this.StartTimer.Interval = 1000;
            this.StartTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.OnExecutionTimer);
        }
        // The main entry point for the process
        static void Main()
        {
            AFSSyncService AFSSynchronizationService = new AFSSyncService();
            System.ServiceProcess.ServiceBase[] ServicesToRun;

            ServicesToRun = new System.ServiceProcess.ServiceBase[] { AFSSynchronizationService };

            System.ServiceProcess.ServiceBase.Run(ServicesToRun);
        }
        /// <summary>
        /// Metodo  que inicializa los componentes.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            // 
            // AFSSynchronizationService
            // 
            this.ServiceName = "Renlaza File Server Synchronization Service";
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Starts the service.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            this.Start();
        }
        /// <summary>
        /// Se detiene el servicio
        /// </summary>
        protected override void OnStop()
        {
            this.SyncLibrary.OnStop();
        }

        internal void Start()
        {         
            this.StartTimer.Start();
        }
        private void OnExecutionTimer(object sender, EventArgs e)
        {
            // Stopping first makes the timer fire once, so Sync.OnStart is not called again every
            // second.
            this.StartTimer.Stop();
            this.SyncLibrary.OnStart(null);
        }
    }
}
