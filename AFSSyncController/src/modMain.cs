/*
 * Runs a system-tray controller for one Windows service. The constructor builds the tray icon and
 * its context menu, starts a 500 ms timer, and then blocks in the message loop until exit. Each
 * tick refreshes the service state and uses it to swap the tray icon (a fixed image for running or
 * stopped, cycling frames for paused and pending states), set the tooltip, and enable the menu
 * items that fit that state. The menu handlers send start, stop, pause and continue requests
 * through the same ServiceController and leave all display changes to the next tick. A failure
 * while polling stops the timer, reports the error and ends the message loop.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.ServiceProcess;
using System.Drawing;

namespace AFSSyncController
{
    public class modMain
    {
        private NotifyIcon mobNotifyIcon;
        private ContextMenu mobContextMenu;
        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread unless it has a SynchronizingObject:
        /// SetUpTimer gives it a control of the UI thread, so every icon, tooltip and menu change made
        /// from the tick happens on the message-loop thread.
        /// </summary>
        private System.Timers.Timer mobTimer;
        /// <summary>
        /// Shared by the tick and the menu handlers: Status is cached until Refresh, so the
        /// handlers act on the value the last tick refreshed.
        /// </summary>
        private ServiceController mobServiceController;
        /// <summary>
        /// Next frame to show; it is shared by the Paused and pending states, so switching between
        /// them continues the cycle rather than restarting it.
        /// </summary>
        private int aniIndex;
        /// <summary>
        /// setAnimation wraps after index 5, which relies on this array holding exactly six frames.
        /// </summary>
        private string[] ani = { "ani1.ico", "ani2.ico", "ani3.ico", "ani4.ico", "ani5.ico", "ani6.ico" };

        public modMain()
        {
            mobServiceController = new ServiceController();
            mobServiceController.ServiceName = "Renlaza File Server Synchronization Service";
            mobNotifyIcon = new NotifyIcon();
            mobNotifyIcon.Visible = false;
            mobContextMenu = new ContextMenu();
            // The menu must be filled before the first tick, because GetServiceStatus addresses
            // its items by index.
            this.CreateMenu();
            mobNotifyIcon.ContextMenu = mobContextMenu;
            // The timer's synchronizing control is created here, on the thread that later calls
            // Application.Run, so marshalled ticks land on that message loop.
            this.SetUpTimer();
            mobNotifyIcon.Visible = true;
            mobNotifyIcon.Text = "Renlaza File Server Synchronization Controller";
            mobTimer.Elapsed += new System.Timers.ElapsedEventHandler(mobTimer_Elapsed);
            // Blocks until Application.Exit, so the constructor only returns when the controller
            // shuts down.
            Application.Run();
        }

        /// <summary>
        /// Windows Forms needs an STA thread for its message loop, tray icon and forms.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            // All of the work happens inside the constructor; Main returns once Application.Run
            // ends.
            new modMain();
        }
        #region "Cree los componentes"
        private void SetUpTimer()
        {
            try
            {
                this.mobTimer = new System.Timers.Timer();
                this.mobTimer.AutoReset = true;
                // Polls twice per second, and each poll also advances one animation frame.
                this.mobTimer.Interval = 500;
                // Mono makes and paints the tray window on the thread that sets its icon: ticks run on the UI thread.
                Control ui = new Control();
                // Forces the control's handle to be created now, so that BeginInvoke from the
                // timer has a window on this thread to post to.
                ui.CreateControl();
                this.mobTimer.SynchronizingObject = ui;
                this.mobTimer.Start();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private void CreateMenu()
        {
            try
            {
                mobNotifyIcon.DoubleClick += new EventHandler(mobNotifyIcon_DoubleClick);
                // Item order is load-bearing: indexes 0 to 3 are Stop, Pause, Continue and Start,
                // which GetServiceStatus toggles by number; the separators, Edit Settings, About
                // and Exit follow at 4 to 8.
                mobContextMenu.MenuItems.Add(new MenuItem("Stop", new EventHandler(StopService)));
                mobContextMenu.MenuItems.Add(new MenuItem("Pause", new EventHandler(PauseService)));
                mobContextMenu.MenuItems.Add(new MenuItem("Continue", new EventHandler(ContinueService)));
                mobContextMenu.MenuItems.Add(new MenuItem("Start", new EventHandler(StartService)));
                mobContextMenu.MenuItems.Add("-");
                mobContextMenu.MenuItems.Add(new MenuItem("Edit Settings", new EventHandler(ShowSettings)));
                mobContextMenu.MenuItems.Add("-");
                mobContextMenu.MenuItems.Add(new MenuItem("About", new EventHandler(AboutBox)));
                mobContextMenu.MenuItems.Add(new MenuItem("Exit", new EventHandler(ExitController)));
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        #endregion
        #region "Obtener estado servicio"
        /// <summary>
        /// Maps the freshly refreshed status to an icon, a tooltip and the enabled states of menu
        /// items 0 to 3; other menu items are never touched.
        /// </summary>
        private void GetServiceStatus()
        {
            try
            {
                // Without Refresh, Status would keep returning the value cached at the first read.
                mobServiceController.Refresh();
                switch (mobServiceController.Status)
                {
                    case ServiceControllerStatus.Paused:
                        // Paused shares the animated frames with the pending states, and only
                        // Continue stays enabled.
                        setAnimation();
                        mobNotifyIcon.Text = "Renlaza File Server Controller\nPaused";
                        mobContextMenu.MenuItems[0].Enabled = false;
                        mobContextMenu.MenuItems[1].Enabled = false;
                        mobContextMenu.MenuItems[2].Enabled = true;
                        mobContextMenu.MenuItems[3].Enabled = false;
                        break;
                    case ServiceControllerStatus.Running:
                        mobNotifyIcon.Text = "Renlaza File Server Controller\nRunning...";
                        // A new Icon is loaded from disk on each tick, and the one it replaces is
                        // disposed; the path is relative to the current working directory, so
                        // launching from elsewhere makes this throw and ends the program through the catch.
                        Icon previous = mobNotifyIcon.Icon;
                        mobNotifyIcon.Icon = new System.Drawing.Icon("Icos\\play.ico");
                        if (previous != null)
                        {
                            previous.Dispose();
                        }
                        mobContextMenu.MenuItems[0].Enabled = true;
                        mobContextMenu.MenuItems[1].Enabled = true;
                        mobContextMenu.MenuItems[2].Enabled = false;
                        mobContextMenu.MenuItems[3].Enabled = false;
                        break;
                    case ServiceControllerStatus.Stopped:
                        mobNotifyIcon.Text = "Renlaza File Server Controller\nStopped";
                        previous = mobNotifyIcon.Icon;
                        mobNotifyIcon.Icon = new System.Drawing.Icon("Icos\\stop.ico");
                        if (previous != null)
                        {
                            previous.Dispose();
                        }
                        mobContextMenu.MenuItems[0].Enabled = false;
                        mobContextMenu.MenuItems[1].Enabled = false;
                        mobContextMenu.MenuItems[2].Enabled = false;
                        mobContextMenu.MenuItems[3].Enabled = true;
                        break;
                    case ServiceControllerStatus.ContinuePending:
                    case ServiceControllerStatus.PausePending:
                    case ServiceControllerStatus.StartPending:
                    case ServiceControllerStatus.StopPending:
                        // Pending states disable every control item, so no request can be sent
                        // while a transition is in progress.
                        setAnimation();
                        mobNotifyIcon.Text = "Renlaza File Server Controller\n" +
                            (mobServiceController.Status == ServiceControllerStatus.StopPending ? "Stopping..." :
                            mobServiceController.Status == ServiceControllerStatus.PausePending ? "Pausing..." :
                            mobServiceController.Status == ServiceControllerStatus.ContinuePending ? "Continuing..." : "Starting...");
                        mobContextMenu.MenuItems[0].Enabled = false;
                        mobContextMenu.MenuItems[1].Enabled = false;
                        mobContextMenu.MenuItems[2].Enabled = false;
                        mobContextMenu.MenuItems[3].Enabled = false;
                        break;

                }//end switch
                // This runs after the switch so it overrides it. For example, a Running service
                // that cannot pause ends with only Stop enabled.
                if (!mobServiceController.CanPauseAndContinue)
                {
                    mobContextMenu.MenuItems[1].Enabled = false;
                    mobContextMenu.MenuItems[2].Enabled = false;
                }
            }
            catch (Exception ex)
            {
                // The timer is stopped before the message box, because MessageBox pumps messages
                // and queued ticks could otherwise run again and open more boxes.
                mobTimer.Stop();
                mobTimer.Enabled = false;
                MessageBox.Show(string.Format("An error has occurred. [{0}]", ex.Message), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // The rethrow reaches mobTimer_Elapsed, which turns it into Application.Exit.
                throw ex;
            }
        }

        /// <summary>
        /// Shows frame aniIndex, disposing the icon it replaces, then advances it, wrapping after
        /// index 5: frames run 0,1,2,3,4,5,0 at one per tick, a full cycle every 3 seconds.
        /// </summary>
        private void setAnimation()
        {
            Icon previous = mobNotifyIcon.Icon;
            mobNotifyIcon.Icon = new System.Drawing.Icon("Icos\\" + ani[aniIndex]);
            if (previous != null)
            {
                previous.Dispose();
            }
            if (aniIndex < 5)
            {
                aniIndex++;
            }
            else
            {
                aniIndex = 0;
            }
        }
        #endregion
        #region "Métodos de control"

        /// <summary>
        /// The status checks use the cached value from the last tick. Stop only sends the request;
        /// the StopPending and Stopped states appear on later ticks.
        /// </summary>
        private void StopService(object sender, EventArgs e)
        {
            try
            {
                if ((mobServiceController.Status == ServiceControllerStatus.Running) && (mobServiceController.CanStop))
                {
                    mobServiceController.Stop();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private void PauseService(object sender, EventArgs e)
        {
            try
            {
                // A service reported as not pausable is skipped here, matching the menu items that
                // GetServiceStatus disables.
                if ((mobServiceController.Status != ServiceControllerStatus.Paused) && (mobServiceController.CanPauseAndContinue))
                {
                    mobServiceController.Pause();
                }

            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        private void ContinueService(object sender, EventArgs e)
        {
            try
            {
                // Continue is sent only from Paused; any other cached status makes the click do
                // nothing.
                if (mobServiceController.Status == ServiceControllerStatus.Paused)
                {
                    mobServiceController.Continue();
                }

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private void StartService(object sender, EventArgs e)
        {
            try
            {
                // Start is sent only when the last refreshed status is Stopped; the icon changes
                // on the next tick.
                if (mobServiceController.Status == ServiceControllerStatus.Stopped)
                {
                    mobServiceController.Start();
                }
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        #endregion

        #region "Otros métodos"
        private void AboutBox(object sender, EventArgs e)
        {
            try
            {
                // The form is opened modeless, and each click creates a new window that runs on
                // the existing message loop.
                About form = new About();
                form.Show();

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private void ExitController(object sender, EventArgs e)
        {
            try
            {
                // The timer is stopped and disposed first, so no tick can touch the icon or
                // controller after they are disposed below.
                mobTimer.Stop();
                mobTimer.Dispose();
                // Hiding the icon before disposing it removes the tray entry right away.
                mobNotifyIcon.Visible = false;
                mobNotifyIcon.Dispose();
                mobServiceController.Dispose();
                // Ends Application.Run in the constructor, which lets Main return.
                Application.Exit();

            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion

        #region "Función Timer"
        private void mobTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                // A failing status check is turned into a shutdown of the whole controller rather
                // than a repeating error.
                this.GetServiceStatus();
            }
            catch (Exception)
            {
                Application.Exit();
            }
        }
        #endregion
        #region "Metodo Setting"
        private void ShowSettings(object sender, EventArgs e)
        {
            try
            {
                // A new modeless settings form is created on every click, so several can be open
                // at once.
                AFSSettings m = new AFSSettings();
                m.Show();
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion

        private void mobNotifyIcon_DoubleClick(object sender, EventArgs e)
        {
            try
            {
                // Double-clicking the tray icon does the same as the Edit Settings menu item.
                AFSSettings m = new AFSSettings();
                m.Show();                
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
