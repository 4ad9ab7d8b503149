#region library
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Timers;
using System.Xml.Xsl;
using System.Threading;
using RenlazaClassLibrary.Utils;
using AFSSyncLibrary;
using System.Diagnostics;
using System.Text.RegularExpressions;

#endregion library

namespace AFSService.Core.Replication
{
    public class RootMirror
    {
        #region Fields

        System.Timers.Timer synchronizerTimer;		        
        bool isAFSRoot;                                        //Indica si esta sincronizacion es la raiz
        string strAFSParent = string.Empty;                   //mirror padre
        string strFilesToSync = string.Empty;
        string strAFSPath = string.Empty;                     //si es la raiz contiene la ruta local donde deben quedar sincronizados los archivos, si no tiene la ruta a partir de la raiz 
        string strAgmconFile = string.Empty;                  //archivo aGMCon.ini
        int intRetries;                                       //número de intentos por archivo
        clInetSuiteX6.clMultiDownLoaderClass mdc;             //componente para descarga de archivos
        string AFSParentVirtualDirectory = string.Empty;      //AFS.AFSAgent.AFS. En el caso de ser un mirror AAM el nombre del Vdirectory del servidor padre
        int intOutPort;                                       //Puerto al cual direccionar las consultas
        bool runnig;
        string[] excludeDirs;                                 //Vector que almacena los path´s que no se deben sincronizar

        #endregion Fields

        #region Constructors
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="AFSPath">Ruta local del AFS</param>
        /// <param name="SyncIntervalInHours">Intervalo de sincronización</param>
        /// <param name="isRoot">Indica si el mirror es el mirror raiz</param>
        /// <param name="parent">Ruta del padre</param>
        /// <param name="Files">Archivos que se deben sincronizar</param>
        /// <param name="retries">Número de reintentos</param>
        /// <param name="agmconFile">Nombre del archivo de conexión del agente</param>
        /// <param name="outPort">Puerto de salida de las consutas</param>
        /// <param name="ParentVD">Vitual directory del padre</param>
        /// <param name="excludePaths">Paths que no se deben sincronizar, separados por ';'</param>
        public RootMirror(string AFSPath, double SyncIntervalInHours, bool isRoot, string parent, string Files, int retries, string agmconFile, int outPort, string ParentVD, string excludePaths)
        {
            Logger.WriteLine(TraceLevel.Info, "constructor start");
            mdc = new clInetSuiteX6.clMultiDownLoaderClass();
            isAFSRoot = isRoot;
            strAFSParent = parent.Trim();
            strFilesToSync = Files.Trim();
            intRetries = retries;
            intOutPort = outPort;
            strAFSPath = AFSPath.Trim();
            strAgmconFile = agmconFile.Trim();
            setSyncTimer(TimeSpan.FromHours(SyncIntervalInHours).TotalMilliseconds);
            AFSParentVirtualDirectory = ParentVD;
            excludeDirs = excludePaths.Replace('\\', '/').ToLower().Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            if (excludeDirs != null && excludeDirs.Length > 0)
            {
                for (int i = 0; i < excludeDirs.Length; i++)
                {
                    if (excludeDirs[i].StartsWith("/"))
                        excludeDirs[i] = excludeDirs[i].Substring(1);
                }
            }
            runnig = false;

            Logger.WriteLine(TraceLevel.Info, "constructor end");
        }

        #endregion Constructors

        #region Public_Methods

        /// <summary>
        /// Metodo que comienza la sincronizacion de archivos
        /// </summary>
		public void startSync()
		{
			synchronizerTimer.Start();
		}

        /// <summary>
        /// Metodo que comienza en forma inmediata la sincronizacion de archivos
        /// </summary>
		public void syncNow()
        {
            try
            {
                Logger.WriteLine(TraceLevel.Info, "Starting synchronization");
                Synchronize();
                Logger.WriteLine(TraceLevel.Info, "Synchronization done");
            }
            catch (Exception ex)
            {
                runnig = false;
                Logger.WriteException(ex);
            }
		}


        /// <summary>
        /// Configura un proxy cuando es necesario.
        /// </summary>
        /// <param name="server"></param>
        /// <param name="port"></param>
        /// <param name="user"></param>
        /// <param name="password"></param>
        public void setProxySettings(string server,int port,string user, string password)
        {
            mdc.HttpProxySettings.Server = server;
            mdc.HttpProxySettings.Port = port;
            mdc.HttpProxySettings.UserName = user;
            mdc.HttpProxySettings.Password = password;
            mdc.HttpProxySettings.AuthenticationType = clInetSuiteX6.EclAuthenticationType.CL_AUTH_BASIC;
        }

        #endregion Public_Methods

        #region Private_Methods
        /// <summary>
        /// Metodo privado que retorna accediendo al AFS del padre
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        private string getAfsURL(string url)
        {
            if (!url.EndsWith("/"))
            {
                url += "/";
            }

                    return url + AFSParentVirtualDirectory + "/_as.aspx";
        }

        /// <summary>
        /// Post function to request the remote web service
        /// </summary>
        /// <param name="URI"></param>
        /// <param name="Parameters"></param>
        /// <returns></returns>
        private string HttpPost(string URI, string Parameters)
        {
            System.Net.WebRequest req = System.Net.WebRequest.Create(URI);
            //Add these, as we're doing a POST
            req.ContentType = "application/x-www-form-urlencoded";
            req.Method = "POST";
            //We need to count how many bytes we're sending. Post'ed Faked Forms should be name=value&
            byte[] bytes = System.Text.Encoding.ASCII.GetBytes(Parameters);
            System.IO.Stream os = null;
            try
            { // send the Post
                req.ContentLength = bytes.Length;   //We at least need to send the request string...
                os = req.GetRequestStream();
                os.Write(bytes, 0, bytes.Length);         //Send it

            }
            catch (WebException ex)
            {
                Logger.WriteInfo(ex.Message);
            }
            finally
            {
                if (os != null)
                {
                    os.Close();
                }
            }

            try
            {
                System.Net.WebResponse resp = req.GetResponse();
                if (resp == null)
                {
                    return null;
                }

                System.IO.StreamReader sr = new System.IO.StreamReader(resp.GetResponseStream());
                string strResult = sr.ReadToEnd().Trim();
                resp.Close();
                return strResult;
            }
            catch (WebException ex)
            {
                Logger.WriteInfo(ex.Message);
            }


            return null;
        }

		/// <summary>
		/// Obtiene la lista de archivos
		/// </summary>
        /// <returns>lista de archivos del AFS remoto </returns>
		private ArrayList GetServerFiles()
		{
			ArrayList list = new ArrayList();

			try
			{
                string strParams = "LIST=True&TYPE=-1";
                string strResult = HttpPost(getAfsURL(strAFSParent), strParams);

                int iSep = strResult.LastIndexOf("|");
                if (iSep != -1)
                {
                    strResult = strResult.Substring(0, iSep);
                    list.AddRange(strResult.Split('|'));
                }
			}
			catch (Exception ex)
			{
                Logger.WriteException(ex);
            }

			return list;
		}




        /// <summary>
        /// Metodo que mueve los archivos desde el directorio temporal hacia el path del archivo destino
        /// </summary>
        /// <param name="LocalFile">archivo temporal desde donde se realiza la sincronizacion </param>
        /// <param name="FullName">Archivo destino a sincronizar en el AFS local</param>
        private void MoveFile(string LocalFile,string FullName)
        {
            // First we need to check that the folder exists
            Directory.CreateDirectory(Path.GetDirectoryName(FullName));
            
            //Hay que verificar que el archivo no existe y si es de solo lectura
            if (File.Exists(FullName))
            {
                FileAttributes att = File.GetAttributes(FullName);
                if ((att & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    att &= ~FileAttributes.ReadOnly;
                    File.SetAttributes(FullName, att);
                }
                File.Delete(FullName);
            }

            File.Move(LocalFile, FullName);
            
        }




        /// <summary>
        /// Metodo encargado de sincronizar los archivos directorios entre los servidores AFS(s)
        /// </summary>
        private void Synchronize()
        {
            if (!runnig)
            {
                runnig = true;

                if (!isAFSRoot)
                {
                    Logger.WriteInfo(" !isAFSRoot Inciando sincronizacion de archivos. Desde '{0}' Hasta '{1}'", strAFSParent + "/" + AFSParentVirtualDirectory, strAFSPath);					//Path relativo de cada archivo
					ArrayList list = GetServerFiles();
					//objeto http para la descarga de la lista
					mdc.TryCount = intRetries;
					mdc.LocalFolder = strAFSPath;
					#region sYNC FILES
					//Recorre la lista de archivos a sincronizar
					for (int i = 0; i < list.Count; i++)
					{
						string strPath = list[i].ToString();
						
						//validacion de exclusión de paths
						int n;
						for (n = 0; n < excludeDirs.Length; n++)
						{
							if (strPath.ToLower().StartsWith(excludeDirs[n]))
								break;
						}

						if (n == excludeDirs.Length)
						{
							if (strAFSParent.LastIndexOf("/") != (strAFSParent.Length - 1))
								strAFSParent += "/";

                            clInetSuiteX6.IclInternetItem item = mdc.DownLoadList.Add();
                            item.url = strAFSParent + AFSParentVirtualDirectory + "/" + strPath;
                            clInetSuiteX6.IclResourceInfo info = mdc.GetResourceInfo(item, false);
							string strRemmoteF = strPath.Replace("/", "\\");
                            FileInfo FI = new FileInfo(strAFSPath + "\\" + strRemmoteF); //Informacion de cada archivo local a sincronizar
                            if (!IsInsideAFSPath(FI.FullName))
                            {
                                Logger.WriteInfo("{0} Not Synchronized: path outside of '{1}'", list[i], strAFSPath);
                                continue;
                            }
							mdc.LocalFolder = strAFSPath + "\\Sync";
							try
							{
                                //Si es nulo no existe el archivo  
                                if (info != null)
                                {
                                    if (!FI.Exists || info.Date > FI.LastWriteTime || item.LocalFile.ToUpper().EndsWith(strAgmconFile.ToUpper()))
                                    {
                                        Logger.WriteInfo("Sincronizando el archivo {0} ... ", FI.FullName);
                                        mdc.Start(item, false);

                                        if (item.LocalFile.ToUpper().EndsWith(strAgmconFile.ToUpper()))
                                        {
                                            Logger.WriteInfo("Archivo AAMSetup...");
                                            string strNewNetAddress = "http://" + System.Net.Dns.GetHostName() + ":" + intOutPort.ToString();
                                            IniReader ConfigReader = new IniReader(item.LocalFile);
                                            Regex regExNetAdd = new Regex(@"([h]|[H])([t]|[T])([t]|[T])([p]|[P])([:][/][/])+(\w*[.]*[_]*[-]*)*([:]\d*)*");

                                            string strBaseFile = ConfigReader.ReadValue("RULES", "URLBasefile", "");
                                            if (regExNetAdd.IsMatch(strBaseFile))
                                            {
                                                string strReplacedAddress = strBaseFile.Replace(regExNetAdd.Matches(strBaseFile)[0].Value, strNewNetAddress);
                                                ConfigReader.WriteValue("RULES", "URLBasefile", strReplacedAddress);
                                            }

                                            strBaseFile = ConfigReader.ReadValue("UPDATEINFO", "URLBasefile", "");
                                            if (regExNetAdd.IsMatch(strBaseFile))
                                            {
                                                string strReplacedAddress = strBaseFile.Replace(regExNetAdd.Matches(strBaseFile)[0].Value, strNewNetAddress);
                                                ConfigReader.WriteValue("UPDATEINFO", "URLBasefile", strReplacedAddress);
                                                Logger.WriteInfo("Actualizando Agente ... ");
                                                //el release queda en el AFS local en la ruta de su URL, sin el directorio virtual
                                                string strAgentPath = new Uri(strBaseFile).LocalPath;
                                                updateAgent(strBaseFile, strAgentPath.Substring(strAgentPath.IndexOf('/', 1) + 1).Replace("/", "\\"));
                                            }
                                        }

                                        try
                                        {
                                            MoveFile(item.LocalFile, FI.FullName);
                                        }
                                        catch (Exception ex)
                                        {
                                            Logger.WriteInfo(list[i] + " Not Synchronized  " + ex.Message);
                                        }
                                    }
                                }
                                else
                                    Logger.WriteInfo("No se pudo sincronizar el archivo desde {0}", strAFSParent + AFSParentVirtualDirectory + "/" + list[i]);								
							}
							catch (Exception ex)
							{
								Logger.WriteException(ex);
							}
						}
					}
					#endregion sYNC FILES
				}
								
				Logger.WriteInfo("Finalizando sincronizacion de archivos ....");
				runnig = false;
            }
        }
        /// <summary>
        /// Indica si la ruta completa queda dentro del AFS local
        /// </summary>
        /// <param name="fullName">Ruta completa del archivo</param>
        /// <returns></returns>
        private bool IsInsideAFSPath(string fullName)
        {
            string basePath = Path.GetFullPath(strAFSPath + "\\");
            return Path.GetFullPath(fullName).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        private void updateAgent(string strAgentAddress, string strLocalPath)
        {
            clInetSuiteX6.IclInternetItem itemU = mdc.DownLoadList.Add();//Descargar Release
            itemU.url = strAgentAddress;
            itemU.UseHttpRequest = true;

            clInetSuiteX6.IclResourceInfo infoU = mdc.GetResourceInfo(itemU, false);
            FileInfo FIu = new FileInfo(strAFSPath + "\\" + strLocalPath); //Informacion de cada archivo local a sincronizar
            mdc.LocalFolder = strAFSPath + "\\Sync";
           
            //Si es nulo no existe el archivo  
            if (infoU != null)
            {
                if (!FIu.Exists || infoU.Date > FIu.LastWriteTime)
                {
                    mdc.Start(itemU, false);
                    
                    if (FIu.Exists)
                        File.Delete(FIu.FullName);
                    MoveFile(itemU.LocalFile, FIu.FullName);
                }
            }
            else
                Logger.WriteInfo("No se pudo sincronizar el archivo desde {0}", strAgentAddress);
               
        }

        /// <summary>
        /// Crea el time para el sinocronizador de archivos.
        /// </summary>
        /// <param name="millis"></param>
		private void setSyncTimer(double millis)
		{
			try
			{
				this.synchronizerTimer = new System.Timers.Timer();
				this.synchronizerTimer.AutoReset = true;
				this.synchronizerTimer.Interval = millis;
				this.synchronizerTimer.Elapsed +=
					new System.Timers.ElapsedEventHandler(this.synchronizerTimer_Elapsed);
			}
			catch (Exception ex)
			{
				Logger.WriteException(ex);
			}
		}

        /// <summary>
        /// Detiene la sincronizacion periodica de archivos
        /// </summary>
		public void stopSync()
		{
			this.synchronizerTimer.Stop();
		}	        

        /// <summary>
        /// Evento disparade por el timer a la hora de iniciar la sincronizacion
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
		private void synchronizerTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            syncNow();
		}        

        #endregion Private_Methods
    }
}
