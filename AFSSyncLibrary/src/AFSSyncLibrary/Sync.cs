/*
 * Keeps the AFS publication folder in step across a group of AFS servers listed in a
 * high-availability table, and optionally runs a separate mirror sync on secondary servers.
 * OnStart reads the service configuration and calls StartHighAvailability. That method finds this
 * host's entry by IP, opens a message Server with one callback per message key, and starts a
 * timer. Each timer tick re-announces this server to its peers, downloads or deletes files queued
 * for it while it was unreachable, and otherwise runs CheckAFS to decide whether this server
 * should become the default one. File copy and delete notices are relayed to peers as
 * '='-separated messages. When a peer cannot be reached, the notice goes into a queue kept by the
 * AFS rules object.
 */
namespace AFSSyncLibrary
{
    using AFSService.Core;
    using AFSService.Core.Replication;
    using Renlaza.Common.Business.Rules;
    using Renlaza.Common.Communication.Component;
    using Renlaza.Common.Communication.Component.Constants;
    using Renlaza.Common.Entities;
    using RenlazaClassLibrary.Encryption;
    using static RenlazaClassLibrary.Encryption.Crypto;
    using RenlazaClassLibrary.Utils;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using System.Reflection;
    using System.Text;
    using System.Timers;

    /// <summary>
    /// Keeps per-instance state (timer, server, queue flag) next to static state (own id, peer
    /// deadlines, client cache), so the static members are shared by every Sync instance and by the
    /// static message callbacks.
    /// </summary>
    public class Sync
    {
        /// <summary>
        /// Each key names a Server callback and is also the leading word of the messages sent to
        /// peers. Peers must use the same strings for messages to be routed.
        /// </summary>
        private string keyHighAvailability = "Id";
        private string keyNewFileReport = "keyNewFileReport";
        private string keyNewFileCopy = "keyNewFileCopy";

        /// <summary>
        /// keyNewDeleteFile triggers the fan-out of a delete to peers; keyDeleteFile is the message
        /// each peer acts on, and the word ProcessQueuedFiles compares to pick delete over
        /// download.
        /// </summary>
        private string keyNewDeleteFile = "keyNewDeleteFile";
        private string keyDeleteFile = "keyDeleteFile";


        private IniReader ini;
        private RootMirror objRootMirror;
        private SymmProvEnum spe;
        /// <summary>
        /// This server's id in the high-availability table, set by IdAFSCurrent. It stays 0 until a
        /// local address matches an entry.
        /// </summary>
        private static int HighAvailabilityAFSId = 0;
        private static AFS afsRules = new AFS();
        /// <summary>
        /// Maps peer id to the time by which its next "Id" message must arrive. It is created on
        /// first start, refreshed by UpdateDateAFS, and read by CheckAFS to judge whether a peer is
        /// alive.
        /// </summary>
        private static Dictionary<int, DateTime> keyAFS;
        /// <summary>
        /// One Client per peer IP, created on first use and then reused for every later message to
        /// that IP.
        /// </summary>
        private static Dictionary<string, Client> clientComponentList = new Dictionary<string, Client>();
        /// <summary>
        /// Filled on the timer thread just before the BackgroundWorker starts, and read by
        /// ProcessQueuedFiles. It is reassigned only while DownloadingQueuedFiles is false, so a
        /// running worker keeps its own list.
        /// </summary>
        private List<AFSHighAvailabilityQueuedFile> queuedFiles = new List<AFSHighAvailabilityQueuedFile>();

        private Timer startTimer;
        /// <summary>
        /// Set before a queue-processing worker starts and cleared in ProcessQueuedFilesCompleted,
        /// so at most one worker runs at a time.
        /// </summary>
        private bool DownloadingQueuedFiles = false;
        private Server communicationServer;

        public Sync()
        {

        }
        /// <summary>
        /// Reads the AFSPath key of the [AFS] section from aamsettings.ini in the Windows folder.
        /// The built-in default is used when the key is absent.
        /// </summary>
        private static string GetAFSPublicationPath()
        {
            string path;
            string fileSettings = GetWindowsPath() + "\\aamsettings.ini";
            IniReader ini = new IniReader(fileSettings);
            path = ini.ReadValue("AFS", "AFSPath", @"C:\Inetpub\wwwroot\AFS");
            return path;
        }

        private static string GetWindowsPath()
        {
            string windowsPath = Environment.GetEnvironmentVariable("windir");
            return windowsPath;
        }
        private string getAppDir()
        {
            string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().GetName().CodeBase);
            if (!path.EndsWith(@"\"))
            {
                path = path + @"\";
            }
            path = path.Remove(0, 6);
            return path;
        }
        /// <summary>
        /// The sync configuration lives in bin\SyncService.conf under the AFS publication folder,
        /// not next to this assembly.
        /// </summary>
        private string getIniPath()
        {

            string afsPath = GetAFSPublicationPath();
            string iniPath = afsPath + @"\bin\SyncService.conf";
            return iniPath;
        }

        private void StopHighAvailability()
        {
            // The server is stopped only when the setting still reports high-availability mode;
            // otherwise communicationServer is left untouched.
            if (IsHighAvailability())
            {
                try
                {
                    Logger.WriteLine(System.Diagnostics.TraceLevel.Info, "Deteniendo el modo de alta disponibilidad");
                    communicationServer.Stop();
                }
                catch (Exception ex) { Logger.WriteInfo(" StopHighAvailability error  " + ex.Message); }

            }
        }


        private void StartHighAvailability()
        {

            #region Alta disponiibilidad

            // Nothing is started unless setting 2217 holds "1" and this host's address is in the
            // table. In either case the timer and the server stay null.
            if (IsHighAvailability())
            {
                Logger.WriteLine(System.Diagnostics.TraceLevel.Info, "Servicio configurado con alta disponibilidad");
                Logger.WriteLine(System.Diagnostics.TraceLevel.Info, "Iniciando el modo de alta disponibilidad");
                List<AFSHighAvailability> items = getListAFS();
                // Reset before IdAFSCurrent so a host with no matching address does not keep an id
                // from an earlier start.
                HighAvailabilityAFSId = 0;
                if (items.Count > 0)
                {
                    if (IdAFSCurrent(items))
                    {
                        AFSHighAvailability AFSHighAvailabilityCurrent = items.Find(x => x.id == HighAvailabilityAFSId);

                        // Listens on the IP and port listed for this server's own entry. The port
                        // is stored as text and parsed here, so a non-numeric value throws.
                        communicationServer = new Server(AFSHighAvailabilityCurrent.ip, int.Parse(AFSHighAvailabilityCurrent.port));
                        communicationServer.AddCallback(keyHighAvailability, UpdateDateAFS);
                        communicationServer.AddCallback(keyNewFileReport, ReportNewFileAFS);
                        communicationServer.AddCallback(keyNewFileCopy, ReportCopyFileAFS);
                        communicationServer.AddCallback(keyNewDeleteFile, ReportNewDeleteFileAFS);
                        communicationServer.AddCallback(keyDeleteFile, ReportDeleteFileAFS);
                        
                        
                        communicationServer.AddLogLevelHandler(LogLevel.Info, HandleComponentInfo);
                        communicationServer.AddLogLevelHandler(LogLevel.Warn, HandleComponentWarn);
                        communicationServer.AddLogLevelHandler(LogLevel.Error, HandleComponentError);
                        communicationServer.Start();
                        // Created only once, so a restart within the same process keeps deadlines
                        // already learned.
                        if (keyAFS == null)
                        {
                            keyAFS = new Dictionary<int, DateTime>();
                        }
                        // Registers peers as allowed clients and gives each a first deadline
                        // before the first announcement goes out.
                        CheckClientAFS();
                        ReportDistintAFS();
                    }
                }
            }
            else
            {
                Logger.WriteLine(System.Diagnostics.TraceLevel.Info, "Servicio no está configurado con alta disponibilidad");
            }
            #endregion

        }

      
        /// <summary>
        /// Handles a peer's "Id" heartbeat by pushing that peer's deadline to now plus
        /// TimeHighAvailability() minutes. The id follows the colon, as in "Id :3", which splits
        /// into "Id " and "3"; int.Parse accepts the surrounding spaces. Ids not already in keyAFS
        /// are ignored, so only peers added by CheckClientAFS are tracked.
        /// </summary>
        private void UpdateDateAFS(string parameters)
        {
            DateTime date = System.DateTime.Now;
            date = date.AddMinutes(TimeHighAvailability());
            string[] arParameters = parameters.Split(':');

            if (keyAFS.ContainsKey(int.Parse(arParameters[1])))
                keyAFS[int.Parse(arParameters[1])] = date;

             Console.WriteLine( "client is alive");
        }

        /// <summary>
        /// Relays a new-file notice of the form key=vdir=filename to every other listed peer that
        /// has an IP, adding this server's id so the receiver knows where to download from.
        /// </summary>
        private static void ReportNewFileAFS(string parameters)
        {
            List<AFSHighAvailability> items = getListAFS();
           
            string[] arParameters = parameters.Split('=');
            if (items.Count > 0)
            {
                foreach (var itemCurrent in items)
                {
                    if (HighAvailabilityAFSId != itemCurrent.id && !string.IsNullOrEmpty(itemCurrent.ip))
                    {
                        // Example: vdir "docs\" and filename "a.pdf" from server 2 give
                        // "keyNewFileCopy =docs\=a.pdf=2", which ReportCopyFileAFS splits back
                        // into four parts.
                        string message = "keyNewFileCopy =" + arParameters[1] + "=" + arParameters[2] + "=" + HighAvailabilityAFSId;
                        
                        if (!clientComponentList.ContainsKey(itemCurrent.ip))
                        {
                            clientComponentList.Add(itemCurrent.ip, new Client());
                        }
                      
                        // The "Id" heartbeat is sent first, and && skips the notice if it fails. A
                        // failure of either send queues the notice for that peer under this
                        // server's id as source.
                        if (clientComponentList[itemCurrent.ip].SendMessage(itemCurrent.ip, int.Parse(itemCurrent.port), "Id :" + HighAvailabilityAFSId)
                            && clientComponentList[itemCurrent.ip].SendMessage(itemCurrent.ip, int.Parse(itemCurrent.port), message))
                        {
                            Console.WriteLine("client report new file...");
                        }
                        else
                        {
                            //si es imposible copiar por servidor no disponible
                            //registrar queda un archivo pendiente por copiar 
                            afsRules.AddFileToQueue(HighAvailabilityAFSId, itemCurrent.id, message);
                        }
                        
                    }
                }
            }
        }
        /// <summary>
        /// Downloads the announced file from the sending server into the same relative place under
        /// the local AFS folder. Errors are logged and not rethrown, so one failed copy does not
        /// stop the callback.
        /// </summary>
        private static void ReportCopyFileAFS(string parameters)
        {
            string[] dataParameters = parameters.Split('=');
            string vdir = dataParameters[1];
            string afsPath = GetAFSPublicationPath();

            if (!afsPath.EndsWith(@"\"))
            {
                afsPath = afsPath + @"\";
            }
            string filename = dataParameters[2];
            string server = string.Empty;
            // With no sender id, the file is taken from the default server URL. Otherwise it is
            // taken from the sender's IP using the scheme of the default URL and a fixed "/afs/"
            // virtual folder.
            if (string.IsNullOrEmpty(dataParameters[3]))
            {
                server = GetDefaultServer();
            }
            else
            {
                string serverCurrent = GetDefaultServer();

                string _protocol = serverCurrent.Substring(0, serverCurrent.IndexOf('/') + 2);

                List<AFSHighAvailability> items = getListAFS();


                // The id is matched against the table after Trim. An id absent from the table
                // makes Find return null, the lookup throws here, and the exception leaves the
                // callback.
                server = _protocol + items.Find(x => x.id == int.Parse(dataParameters[3].Trim())).ip + "/afs/";


            }

            string remoteFile = server + vdir + filename;
            remoteFile = remoteFile.Replace("\\", "/");
            try
            {
                MoveFile(remoteFile, afsPath + vdir + filename, afsPath + vdir);
            }
            catch (Exception ex)
            {
                Logger.WriteInfo(filename + " Not Synchronized  " + ex.Message);
            }
           
        }
      


        /// <summary>
        /// Deletes the named file or folder under the local AFS folder on a peer's request. The
        /// path is built from the same vdir and filename parts as a copy notice.
        /// </summary>
        private static void ReportDeleteFileAFS(string parameters)
        {


            string[] dataParameters = parameters.Split('=');
            string vdir = dataParameters[1];
            string afsPath = GetAFSPublicationPath();

            if (!afsPath.EndsWith(@"\"))
            {
                afsPath = afsPath + @"\";
            }
            string filename = dataParameters[2];
            string serverCurrent = GetDefaultServer();
            string remoteFile = serverCurrent + vdir + filename;
            remoteFile = remoteFile.Replace("\\", "/");
            try
            {

                DeleteFile(afsPath + vdir + filename);
            }
            catch (Exception ex)
            {
                Logger.WriteInfo(filename + " Not Synchronized  " + ex.Message);
            }

        }

        /// <summary>
        /// Relays a delete notice to every other peer, in the same way as ReportNewFileAFS. The
        /// relayed keyDeleteFile message carries no sender id, because the receiver only deletes
        /// locally.
        /// </summary>
        private static void ReportNewDeleteFileAFS(string parameters)
        {
            List<AFSHighAvailability> items = getListAFS();

            string[] arParameters = parameters.Split('=');
            if (items.Count > 0)
            {
                foreach (var itemCurrent in items)
                {
                    if (HighAvailabilityAFSId != itemCurrent.id && !string.IsNullOrEmpty(itemCurrent.ip))
                    {
                        string message = "keyDeleteFile =" + arParameters[1] + "=" + arParameters[2];

                        if (!clientComponentList.ContainsKey(itemCurrent.ip))
                        {
                            clientComponentList.Add(itemCurrent.ip, new Client());
                        }

                        // As with new files, a peer that misses either the heartbeat or the notice
                        // gets the notice in its queue, and ProcessQueuedFiles applies it later.
                        if (clientComponentList[itemCurrent.ip].SendMessage(itemCurrent.ip, int.Parse(itemCurrent.port), "Id :" + HighAvailabilityAFSId)
                            && clientComponentList[itemCurrent.ip].SendMessage(itemCurrent.ip, int.Parse(itemCurrent.port), message))
                        {
                            Console.WriteLine("client report delete file...");
                        }
                        else
                        {
                            //si es imposible copiar por servidor no disponible
                            //registrar queda un archivo pendiente por copiar 
                            afsRules.AddFileToQueue(HighAvailabilityAFSId, itemCurrent.id, message);
                        }

                    }
                }
            }
        }
        /// <summary>
        /// Gets the default server URL from the AFS rules and makes sure it ends with "/", so vdir
        /// and filename can be added directly.
        /// </summary>
        private static string GetDefaultServer()
        {
            AFS afsRules = new AFS();
            string url = afsRules.GetDefaultServer();
            if (!url.EndsWith("/"))
            {
                url = url + "/";
            }
            return url;
        }
        /// <summary>
        /// Downloads over HTTP into a ".tmp" file next to the target, then swaps it in. If the
        /// download throws, the existing target file is left as it was.
        /// </summary>
        private static void MoveFile(string sourceFileName, string destFileName, string strPathDir)
        {
            Logger.WriteInfo(" !isAFSRoot Inciando sincronizacion de archivos. Desde '{0}' Hasta '{1}'", sourceFileName, destFileName);

            // dir. destination
            if (!Directory.Exists(strPathDir))
            {
                // WebClient.DownloadFile does not create folders, so the target folder must exist
                // first.
                Directory.CreateDirectory(strPathDir);
            }
            // download beside the file, which is replaced only once the download is complete
            using (WebClient client = new WebClient())
                client.DownloadFile(sourceFileName, destFileName + ".tmp");
            // File
            if (File.Exists(destFileName))
            {
                // File.Move fails when the target exists, so the old copy is removed just before
                // the rename.
                File.Delete(destFileName);
            }
            File.Move(destFileName + ".tmp", destFileName);
            Logger.WriteInfo(" !isAFSRoot  sincronizacion de archivos completa. Desde '{0}' Hasta '{1}'", sourceFileName, destFileName);
        }

        /// <summary>
        /// Removes a file or a whole folder tree. Failures are logged and not rethrown, so callers
        /// such as ProcessQueuedFiles go on to report the entry as processed.
        /// </summary>
        private static void DeleteFile(string sourceFileName)
        {
            Logger.WriteInfo(" !isAFSRoot Inciando Eliminación de archivos. Desde '{0}' Hasta ", sourceFileName);

            try
            {
                // A path with an extension is treated as a file, and one without an extension as a
                // folder. The choice depends on the name, not on what exists on disk.
                if (!string.IsNullOrEmpty(Path.GetExtension(sourceFileName)))
                {
                    File.Delete(sourceFileName);
                    Logger.WriteInfo(" !isAFSRoot  eliminación de archivos completa. Desde '{0}' Hasta ", sourceFileName);
                }
                else if (Directory.Exists(sourceFileName))
                {
                    try
                    {
                        // Deletes recursively, and any error here is dropped without logging.
                        Directory.Delete(sourceFileName, true);
                    }
                    catch (Exception)
                    {
                    }
                }

            }
            catch (Exception ex)
            {
                Logger.WriteInfo(" !isAFSRoot  Error al eliminar '{0}' ", ex.Message);
            }

        }
        
        
        /// <summary>
        /// Adds each table entry not yet in keyAFS as an allowed client of the server. Only peers
        /// get a deadline, so this server's own IP is added again on every call.
        /// </summary>
        private void CheckClientAFS()
        {

            List<AFSHighAvailability> items = getListAFS();
            if (items.Count > 0)
            {
                foreach (var item in items)
                {
                    // After keyAFS.Clear() on network loss, this branch runs again for every peer
                    // and gives each a fresh deadline instead of stale ones.
                    if (!keyAFS.ContainsKey(item.id))
                    {
                        communicationServer.AddAllowedClient(item.ip);
                        if (item.id != HighAvailabilityAFSId)
                        {
                            DateTime date = System.DateTime.Now;
                            date = date.AddMinutes(TimeHighAvailability());
                            keyAFS.Add(item.id, date);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Sends a HEAD request and treats 200 as alive. A 403 also counts as alive, since the web
        /// server answered. Any other status or exception, such as a timeout or DNS failure,
        /// returns false.
        /// </summary>
        private bool RemoteWebAFSResponse(string url)
        {
            HttpWebResponse httpRes;
            try
            {
                var httpRequest = WebRequest.Create(url) as HttpWebRequest;
                httpRequest.Method = "HEAD";
                httpRes = httpRequest.GetResponse() as HttpWebResponse;
                httpRes.Close();

                return (httpRes.StatusCode == HttpStatusCode.OK);
            }
            catch (Exception ex)
            {
                WebException webException = ex as WebException;
                HttpWebResponse errorResponse = webException != null ? webException.Response as HttpWebResponse : null;
                // WebException.Response is null when no HTTP response arrived, so only a real 403
                // reply reaches the true branch.
                if (errorResponse != null && errorResponse.StatusCode == HttpStatusCode.Forbidden)
                {
                    return true;
                }
                Logger.WriteLine(System.Diagnostics.TraceLevel.Info, "On Execution Timer elapsed, url ({0}) unavailable ", url);

                return false;
            }
        }

        private void HandleComponentInfo(string message)
        {
            Logger.WriteLine(System.Diagnostics.TraceLevel.Info, message);
        }

        private void HandleComponentWarn(string message)
        {
            Logger.WriteLine(System.Diagnostics.TraceLevel.Warning, message);
        }
        private void HandleComponentError(string message)
        {
            Logger.WriteLine(System.Diagnostics.TraceLevel.Error, message);
        }
        /// <summary>
        /// Creates the repeating timer on the first call, then sends an "Id" heartbeat to every
        /// peer, but only if this server's own web URL answers. A peer that hears nothing lets its
        /// deadline for this server run out.
        /// </summary>
        private void ReportDistintAFS()
        {
            List<AFSHighAvailability> items = getListAFS();

            if (startTimer == null)
            {
                startTimer = new Timer();
                // The interval is in milliseconds: with TimeHighAvailability() = 1 it is 40,000 ms
                // (40 s), under the 1-minute peer deadline, so a heartbeat normally arrives before
                // the deadline.
                startTimer.Interval = (TimeHighAvailability() * 40000);
                startTimer.Enabled = true;
                startTimer.Elapsed += new ElapsedEventHandler(OnExecutionTimer);
            }
            if (items.Count > 0)
            {
                // Assumes this server's id is in the list; IdAFSCurrent only sets the id from a
                // matching entry.
                if (!RemoteWebAFSResponse(items.Find(x => x.id == HighAvailabilityAFSId).url))
                {
                    return; 
                }
            }

            foreach (var itemCurrent in items)
            {
                if (HighAvailabilityAFSId != itemCurrent.id && !string.IsNullOrEmpty(itemCurrent.ip))
                {

                    if (!clientComponentList.ContainsKey(itemCurrent.ip))
                    {
                        clientComponentList.Add(itemCurrent.ip, new Client());
                    }

                    clientComponentList[itemCurrent.ip].SendMessage(itemCurrent.ip, int.Parse(itemCurrent.port), "Id :" + HighAvailabilityAFSId);
                }
            }
        }
        /// <summary>
        /// Reloads the table from the AFS rules on every call, so each handler sees current
        /// entries.
        /// </summary>
        private static List<AFSHighAvailability> getListAFS()
        {
            List<AFSHighAvailability> items = new List<AFSHighAvailability>();
            AFS rules = new AFS();
            items = rules.GetAFSHighAvailability();
            return items;
        }
        /// <summary>
        /// True only when setting 2217 exists and its value's text is exactly "1". A missing
        /// setting or a null value means the mode is off.
        /// </summary>
        private bool IsHighAvailability()
        {

            #region High Availability

            Setting settingsRules = new Setting();
            var setting = settingsRules.Get(2217);
            bool returnValue = false;

            if (setting != null)
            {
                if (setting.Value != null)
                {
                    if (setting.Value.ToString().Equals("1"))
                        return true;
                    else
                        return false;
                }
                else
                {
                    return returnValue;
                }
            }
            else
            {
                return returnValue;
            }
            #endregion
        }

        /// <summary>
        /// Returns setting 2219 as a number of minutes, used both for peer deadlines and scaled for
        /// the timer interval. A null value gives 1. The text must parse as a double, or this
        /// throws.
        /// </summary>
        private static double TimeHighAvailability()
        {
            Setting settingsRules = new Setting();
            var setting = settingsRules.Get(2219);
            if (setting.Value != null)
            {
                return double.Parse(setting.Value.ToString());
            }
            else
            {
                return 1;
            }

        }
        /// <summary>
        /// Decides whether this server should become the default AFS by writing its own URL through
        /// UpdateAFS. It acts only when this server is not marked primary and every higher-priority
        /// peer's deadline has passed.
        /// </summary>
        private void CheckAFS()
        {

            bool validateAFS = true;
            // keyAFS is empty after network loss or when there are no peers, and then no decision
            // is made.
            if (keyAFS.Count > 0)
            {

                List<AFSHighAvailability> items = getListAFS();
                AFSHighAvailability AFSHighAvailabilityCurrent = items.Find(x => x.id == HighAvailabilityAFSId);

                // A server whose own web site does not answer never promotes itself.
                if (!RemoteWebAFSResponse(items.Find(x => x.id == HighAvailabilityAFSId).url))
                {
                    return;
                }

                if (AFSHighAvailabilityCurrent.isPrimary != 1)
                {
                    AFSHighAvailability itemsPrimaryAFS = new AFSHighAvailability();
                    if (AFSHighAvailabilityCurrent.priority != 1)
                    {
                        // A lower priority number means a higher rank. Peers are checked in table
                        // order, and the first one still within its deadline ends the search. If
                        // no peer ranks higher, validateAFS stays true and nothing changes.
                        List<AFSHighAvailability> itemsPriority = items.FindAll(x => x.priority < AFSHighAvailabilityCurrent.priority);
                        DateTime dateCurrent = System.DateTime.Now;
                        foreach (var itemCurrent in itemsPriority)
                        {
                            itemsPrimaryAFS = itemCurrent;
                            DateTime dateAFS = keyAFS[itemCurrent.id];
                            // Example: this server has priority 3, and peers with priority 1 and 2
                            // last reported more than a deadline ago. Both checks give false, so
                            // the loop ends with validateAFS false and this server's URL is
                            // written.
                            validateAFS = dateAFS > dateCurrent;
                            if (validateAFS)
                            {
                                break;
                            }
                        }
                    }
                    else if (AFSHighAvailabilityCurrent.isPrimary == 0)
                    {
                        // A server with priority 1 that is not marked primary promotes itself
                        // directly, without checking peers.
                        Logger.WriteLine(System.Diagnostics.TraceLevel.Warning, string.Format("AFS [{0}] es de mayor prioridad, se activo", AFSHighAvailabilityCurrent.ip));
                        UpdateAFS(AFSHighAvailabilityCurrent.url);

                    }
                    // itemsPrimaryAFS holds the last higher-ranked peer checked, and is named in
                    // the log as the one that stopped answering.
                    if (!validateAFS)
                    {
                        UpdateAFS(AFSHighAvailabilityCurrent.url);
                        if (items.Exists(x => x.isPrimary == 1 && x.priority > AFSHighAvailabilityCurrent.priority))
                        {
                            Logger.WriteLine(System.Diagnostics.TraceLevel.Warning, string.Format("AFS [{0}] es de mayor prioridad, se activo", AFSHighAvailabilityCurrent.ip));
                        }
                        else
                        {
                            Logger.WriteLine(System.Diagnostics.TraceLevel.Warning, string.Format("El AFS [{0}] no responde, el siguiente AFS predeterminado es [{1}] ", itemsPrimaryAFS.ip, AFSHighAvailabilityCurrent.ip));
                        }
                    }
                }

            }
        }
        /// <summary>
        /// Writes the given URL as the value of setting 300.
        /// </summary>
        private void UpdateAFS(string url)
        {
            SettingInfo setting = new SettingInfo();
            Setting settingsRules = new Setting();
            setting.Id = 300;
            setting.Value = url;
            settingsRules.Update(setting);
        }

        /// <summary>
        /// Runs one cycle: heartbeats, then either applies queued files in the background or runs
        /// the failover check. CheckAFS runs only in a cycle where the queue for this server is
        /// empty and no worker is running.
        /// </summary>
        private void OnExecutionTimer(object sender, EventArgs e)
        {
            // Stopped for the length of the cycle so slow network work cannot overlap the next
            // Elapsed event. The Start at the end runs even after an exception.
            startTimer.Stop();
            try
            {
                if (NetworkInterface.GetIsNetworkAvailable())
                {
                    Logger.WriteLine(System.Diagnostics.TraceLevel.Info, "OnExecutionTimer elapsed, network available");

                    CheckClientAFS();
                    ReportDistintAFS();

                    if (!DownloadingQueuedFiles)
                    {
                        // Fetches entries queued for this server's id. The list is kept in the
                        // field for the background worker to read.
                        queuedFiles = afsRules.GetQueuedFiles(HighAvailabilityAFSId);

                        if(queuedFiles.Count > 0)
                        {
                            DownloadingQueuedFiles = true;

                            BackgroundWorker bw = new BackgroundWorker();

                            bw.DoWork += new DoWorkEventHandler(ProcessQueuedFiles);
                            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(ProcessQueuedFilesCompleted);

                            bw.RunWorkerAsync();
                        } else
                        {
                            CheckAFS();
                        }
                    }
                }
                else
                {
                    Logger.WriteLine(System.Diagnostics.TraceLevel.Info, "OnExecutionTimer elapsed, network unavailable");
                    // Clearing the deadlines makes CheckAFS skip the next cycles until
                    // CheckClientAFS rebuilds them. This stops peers from seeming dead only
                    // because this host lost its network.
                    keyAFS.Clear();
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine(System.Diagnostics.TraceLevel.Error, "Exception on method OnExecutionTimer");
                Logger.WriteLine(System.Diagnostics.TraceLevel.Error, ex.Message); 
                Logger.WriteLine(System.Diagnostics.TraceLevel.Error, ex.StackTrace); 
            }
            startTimer.Start();
        }

        /// <summary>
        /// Runs on a BackgroundWorker thread over the queuedFiles list. Each entry's message is
        /// split into keyword, vdir and filename, and the entry is either deleted locally or
        /// downloaded from its source server's URL. Every entry's result is reported back,
        /// including entries skipped or failed.
        /// </summary>
        private void ProcessQueuedFiles(object sender, DoWorkEventArgs e)
        {
            List<AFSHighAvailability> items = getListAFS();

            string afsPath = GetAFSPublicationPath();

            if (!afsPath.EndsWith(@"\"))
            {
                afsPath = afsPath + @"\";
            }

            foreach(AFSHighAvailabilityQueuedFile queuedFile in queuedFiles)
            {
                string[] dataParameters = queuedFile.NotificationMessage.Split('=');
                string vdir = dataParameters[1];
                string filename = dataParameters[2];
                string remoteFile = "";

                string outputFileLocation = afsPath + vdir + filename;
                bool processed = false;

                try
                {
                    FileInfo outputFileInfo = new FileInfo(outputFileLocation);

                    // Skips a copy that is already current: a local file written after the entry
                    // was registered is left alone, and the entry is reported as not processed.
                    if (!outputFileInfo.Exists || (outputFileInfo.Exists && outputFileInfo.LastWriteTime < queuedFile.RegistrationDate))
                    {
                        AFSHighAvailability sourceServer = items.Find(s => s.id == queuedFile.SourceServerId);

                        processed = false;

                        if (sourceServer == null)
                        {
                            Logger.WriteInfo("El archivo encolado con id " + queuedFile.Id.ToString() + " no se ha podido copiar porque el servidor de origen no se encuentra");
                        } else
                        {
                            remoteFile = sourceServer.url + vdir + filename;
                            remoteFile = remoteFile.Replace("\\", "/");

                            // The keyword is the text before the first '=' with spaces trimmed:
                            // "keyDeleteFile " selects a delete, and any other keyword, such as
                            // keyNewFileCopy, selects a download.
                            if(dataParameters[0].Trim() == keyDeleteFile)
                            {
                                DeleteFile(outputFileLocation);
                                Logger.WriteInfo("El archivo encolado con id " + queuedFile.Id.ToString() + " y nombre " + filename + " se ha eliminado");
                            } else
                            {
                                MoveFile(remoteFile, outputFileLocation, afsPath + vdir);
                                Logger.WriteInfo("El archivo encolado con id " + queuedFile.Id.ToString() + " y nombre " + filename + " se ha copiado");
                            }
                            
                            processed = true;
                        }
                    }
                }
                catch (Exception ex)
                {
                   Logger.WriteInfo("El archivo encolado con id " + queuedFile.Id.ToString() + " no se ha podido copiar");
                    Logger.WriteException(ex);
                }

                // Called outside the try, so a result is recorded even when the copy threw,
                // letting the queue rules decide what to do with unprocessed entries.
                afsRules.SetFileQueueProcessResult(queuedFile.Id, processed);
            }
        }

        /// <summary>
        /// RunWorkerCompleted is raised even when DoWork throws, so the flag is always cleared and
        /// later ticks can fetch the queue again.
        /// </summary>
        private void ProcessQueuedFilesCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            DownloadingQueuedFiles = false;
        }

        #region Algoritmo AFS Alta Disponibilidad
        /// <summary>
        /// Metodo que permite saber si el identificador del AFS se encuentra configurado en la tabla de alta disponibilidad
        /// </summary>
        /// <param name="items">lista de AFS</param>
        /// <returns>TRUE si esta el Id configurado en la tabla de alta disponibilidad </returns>
        public bool IdAFSCurrent(List<AFSHighAvailability> items)
        {
            string hostName = System.Net.Dns.GetHostName();
            IPHostEntry hostEntry = Dns.GetHostEntry(hostName);
            bool returnValue = false;
            List<AFSHighAvailability> itemCollection = new List<AFSHighAvailability>();
            // Only the first local IPv4 or IPv6 address found in the table decides the result.
            // When several entries share that IP, the first one's id is used.
            foreach (IPAddress ip in hostEntry.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork || ip.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    if (items.Exists(x => x.ip == ip.ToString()))
                    {
                        itemCollection = items.FindAll(x => x.ip == ip.ToString());
                        if (itemCollection.Count > 1)
                        {
                            HighAvailabilityAFSId = itemCollection[0].id;
                            Logger.WriteLine(System.Diagnostics.TraceLevel.Info, "Hay mas de un AFS con la misma Ip, esto puede generar error para alta disponibilidad");
                        }
                        else if (itemCollection.Count > 0)
                        {
                            Logger.WriteLine(System.Diagnostics.TraceLevel.Info, "La Ip está configurada para alta disponibilidad");
                            HighAvailabilityAFSId = itemCollection[0].id;
                        }
                        else
                        {
                            Logger.WriteLine(System.Diagnostics.TraceLevel.Info, "La Ip No está configurada para alta disponibilidad");
                            return false;
                        }
                        return true;
                    }
                    
                }
            }
            return returnValue;
        }
        #endregion


        /// <summary>
        /// Stops the mirror only when OnStart created it for a secondary server, then stops the
        /// message server. Any exception is logged and does not escape.
        /// </summary>
        public void OnStop()
        {
            try
            {
                Logger.WriteLine(System.Diagnostics.TraceLevel.Info, "Iniciando detención del servicio de syncronizacion ....");
                if (objRootMirror != null)
                {

                    objRootMirror.stopSync();
                }

                StopHighAvailability();

                Logger.WriteLine(System.Diagnostics.TraceLevel.Info, "Finalizada detención del servicio de syncronizacion ....");
            }
            catch (Exception ex)
            {
                Logger.WriteLine(System.Diagnostics.TraceLevel.Error, "Falla deteniendo servicio de sincronización ....");
                Logger.WriteLine(System.Diagnostics.TraceLevel.Error, ex.Message);
                Logger.WriteLine(System.Diagnostics.TraceLevel.Error, ex.StackTrace);
            }
        }

        /// <summary>
        /// Errors anywhere in start-up are logged and swallowed, so a bad configuration value
        /// leaves the service running with only the parts started before the failure.
        /// </summary>
        public void OnStart(string[] args)
        {
            try
            {
                Logger.WriteLine(System.Diagnostics.TraceLevel.Info, "Iniciando el servicio de syncronizacion ....");
                Crypto decrypt = new Crypto(spe);
                // The ini is read from the AFS folder returned by GetAFSPublicationPath, which
                // must be known before any SYNC or PROXY value is read.
                ini = new IniReader(getIniPath());
                string afsPath = GetAFSPublicationPath();
                int outPort = Int32.Parse(ini.ReadValue("AFSNET", "outPort", "5050").Trim());
                // Any value other than "true" (case ignored) makes this a secondary server. High
                // availability below starts whatever the value is.
                bool root = ini.ReadValue("SYNC", "root", "true").Trim().ToUpper().Equals("TRUE");

                //Alta disponibilidad
                StartHighAvailability();
                
                if (!root)
                {
                    Logger.WriteLine(System.Diagnostics.TraceLevel.Info, "Secondary server");
                    bool syncNow = ini.ReadValue("SYNC", "syncNow", "false").Trim().ToUpper().Equals("TRUE");
                    string syncIntervalString = ini.ReadValue("SYNC", "syncInterval", "8").Trim();
                    double syncInterval = double.Parse(syncIntervalString);
                    string parent = ini.ReadValue("SYNC", "parent", "").Trim();
                    string filesToSync = ini.ReadValue("SYNC", "filesToSync", "").Trim();
                    int retries = int.Parse(ini.ReadValue("SYNC", "retries", "3").Trim());
                    string agmconFile = ini.ReadValue("SYNC", "agmconFile", "agmcon.txt").Trim();
                    string parentVirtualDir = ini.ReadValue("SYNC", "parentVirtualDir", "afs").Trim();
                    string ignoreDir = ini.ReadValue("SYNC", "ignoreDir", "").Trim();
                    string proxyServer = ini.ReadValue("PROXY", "proxyServer", "").Trim();
                    int proxyPort = 8080;
                    string proxyUser = string.Empty;
                    string proxyPass = string.Empty;
                    // A proxy is configured only when its name is longer than 3 characters. The
                    // stored password is decrypted with the Crypto instance created above.
                    if (proxyServer.Trim().Length > 3)
                    {
                        proxyPort = Int32.Parse(ini.ReadValue("PROXY", "proxyPort", "8080").Trim());
                        proxyUser = ini.ReadValue("PROXY", "proxyUser", "").Trim();
                        proxyPass = decrypt.Decrypting(ini.ReadValue("PROXY", "proxyPassword", "").Trim());
                    }
                    Logger.WriteLine(System.Diagnostics.TraceLevel.Info, "Creating object mirror");
                    // syncInterval, retries and outPort come from the ini. A value that cannot be
                    // parsed throws before the mirror is created, so no sync runs.
                    objRootMirror = new RootMirror(afsPath, syncInterval, root, parent, filesToSync, retries, agmconFile, outPort, parentVirtualDir, ignoreDir);
                    Logger.WriteLine(System.Diagnostics.TraceLevel.Info, "Object mirror created");
                    if (proxyServer.Length > 3)
                    {
                        objRootMirror.setProxySettings(proxyServer, proxyPort, proxyUser, proxyPass);
                    }
                    Logger.WriteLine(System.Diagnostics.TraceLevel.Info, "Starting sync timer");
                    objRootMirror.startSync();
                    Logger.WriteLine(System.Diagnostics.TraceLevel.Info, "timer sync started");
                    // An immediate sync is optional, and its failure is logged on its own so the
                    // sync timer started above keeps running.
                    if(syncNow)
                    {
                        try
                        {
                            objRootMirror.syncNow();
                        }
                        catch(Exception ex)
                        {
                            Logger.WriteException(ex);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteException(ex);
            }
        }
    }
}
