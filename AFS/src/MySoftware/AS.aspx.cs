/*
 * Serves a page that runs one of four commands, chosen by which request parameters are present and
 * tried in a fixed order. LIST writes a file listing. HASH with SST or X stores an uploaded file.
 * JOIN with TPL starts the external program RenlazaSplitterNET.exe on a template. FILE, DIR and
 * HASH delete a folder. Each branch returns, so only the first match runs, and a request carrying
 * SST, HASH, FILE and DIR is handled as an upload. The FileNameAFS field carries the bare name
 * from processFile or DeleteFolder into the controller report.
 */
namespace AFS.MySoftware
{
    using System;
    using System.ComponentModel;
    using System.Web;
    using System.Web.SessionState;
    using System.Web.UI;
    using System.IO;
    using System.Diagnostics;
    using System.Web.UI.WebControls;
    using System.Web.UI.HtmlControls;
    using System.Reflection;

    using global::AFS.AFS;
    using global::AFS.classes;

    public class MySoftwarePage : System.Web.UI.Page
    {
        /// <summary>
        /// Nuevo objeto para manejar metodos de control de ejecucion.
        /// </summary>
        ORCHESTER or = new ORCHESTER(); 
        /// <summary>
        /// Nombre del archivo, que se usa en la utivilidad de Gestion
        /// </summary>
        private string FileNameAFS = string.Empty;
        /// <summary>
        /// processFile looks the upload up in Request.Files under this control's Name, so the
        /// client must post its file under that field name.
        /// </summary>
        protected System.Web.UI.HtmlControls.HtmlInputFile FileName;

        /// <summary>
        /// Codigo del tipo de acciones en el caso del servicio de MySoftware
        /// </summary>
        private string Action = "MYSOFTWARE";

        private void Page_Load(object sender, System.EventArgs e)
        {
            // The value from getTotalUrl is computed for every request, but only the join branch
            // uses it, as the third value handed to the external program.
            string urlPath = or.getTotalUrl(Request);

            if (verifyVars())
            {
                or.Logger.logEvent("COMMAND : LIST FILES - " + Request.UserHostAddress, Action);
                listFiles();
                return;
            }

            // An upload needs HASH plus SST or X. A failed verification is only logged, so the
            // client gets an empty response.
            if (verifyUpload())
            {
                or.Logger.logEvent("COMMAND : UPLOAD FILE - " + Request.UserHostAddress, Action);
                if (verifyFile())
                {
                    or.Logger.logEvent("SECURITY PASSED - " + Request.UserHostAddress, Action);
                    processFile();
                }
                else
                { 
                    or.Logger.logEvent("INVALID UPLOAD FILE FROM " + Request.UserHostAddress + " AT " + DateTime.Now.ToString(), Action);                        
                }
                return;
            }

            if (verifyJoin())
            {
                string TPLFileName = Request.Params.Get("TPL");
                // TPL must hold at least two dots. The folder name drops the last extension
                // together with the character before its dot, then cuts at the next dot. For
                // "setup.exe.tpl" the first cut gives "setup.ex" and the second gives "setup".
                string TPLPath = TPLFileName.Substring(0, TPLFileName.LastIndexOf(".")-1);
                TPLPath = TPLPath.Substring(0, TPLPath.LastIndexOf("."));
                or.Logger.logEvent("COMMAND : JOIN - " + Request.UserHostAddress, Action);
                string tpl = Server.MapPath(".") + "\\" + TPLPath + "\\" + TPLFileName;
                or.Logger.logEvent("TPL FILE : " + tpl, Action);
                // joinfile is TPL without its last extension, in the same folder, so
                // "setup.exe.tpl" yields the page folder\setup\setup.exe next to the template.
                string joinfile = Server.MapPath(".") + "\\" + TPLPath + "\\" + TPLFileName.Substring(0, TPLFileName.LastIndexOf("."));
                or.Logger.logEvent("JOIN : " + joinfile, Action);
                // The join runs only if SST passes verifySecurityString for "8" and both built
                // paths pass isInsideFolder against the page folder. Otherwise only a log line is
                // written.
                if (!or.verifySecurityString(Request.Params.Get("SST"), "8") || !or.isInsideFolder(Server.MapPath("."), tpl) || !or.isInsideFolder(Server.MapPath("."), joinfile))
                {
                    or.Logger.logEvent("INVALID JOIN FROM " + Request.UserHostAddress, Action);
                    return;
                }

                // The program is looked for one level above the assembly's folder. The last four
                // characters of that folder path are cut off, which for a folder ending in \bin
                // leaves its parent.
                string exec = Path.GetDirectoryName(new Uri(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath);
                exec = exec.Substring(0, exec.Length - 4) + "\\RenlazaSplitterNET.exe";

                or.Logger.logEvent("PROCESS : " + exec + " ARGUMENTS : \"" + tpl + "\" \"" + joinfile + "\"", Action);
                or.Logger.logEvent(exec + " " + tpl + "," + joinfile, Action);

                // The three values are joined by commas into one quoted argument, with any double
                // quotes removed so the argument stays a single token. The page does not wait for
                // the process and writes no reply.
                Process.Start(exec, "\"" + (tpl + "," + joinfile + "," + urlPath).Replace("\"", "") + "\"");

                or.Logger.logEvent("SPLIT FILE : " + joinfile, Action);

                return;
            }
            // Reached only when no earlier command matched. The delete writes no reply, only log
            // lines.
            if (verifyDelFolder())
            {
                DeleteFolder();
            }
        }

        protected override void OnInit(EventArgs e)
        {
            //
            // CODEGEN: This call is required by the ASP.NET Web Form Designer.
            //
            InitializeComponent();
            base.OnInit(e);
        }
		
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.Load += new System.EventHandler(this.Page_Load);

        }

        /// <summary>
        /// The presence of LIST, with any value, is enough to select the listing.
        /// </summary>
        private bool verifyVars()
        {
            if (Request.Params.Get("LIST") == null)
                return false;
            return true;
        }

        /// <summary>
        /// Writes the listing text straight to the response, rooted at the page folder.
        /// </summary>
        private void listFiles()
        {
            if (Request.Params.Get("EXT") != null) // Si se envia una extension especifica, se listan los archivos con esa extension.
                Response.Output.Write(or.listExtFiles(Server.MapPath("."), Request.Params.Get("EXT")));
            else // De lo contrario se hace un listado de los exe, tpl
                Response.Output.Write(or.listFilesMySoftware(Server.MapPath(".")));
            or.Logger.logEvent("FILES LISTED", Action);
        }

        /// <summary>
        /// Requires HASH and at least one of SST or X. Which of the two decides is left to
        /// verifyFile.
        /// </summary>
        private bool verifyUpload()
        {
            if ((Request.Params.Get("SST") == null) && (Request.Params.Get("X") == null))
                return false;
            if (Request.Params.Get("HASH") == null)
                return false;
            return true;
        }

        private bool verifyJoin()
        {
            if (Request.Params.Get("JOIN") == null)
                return false;
            if (Request.Params.Get("TPL") == null)
                return false;
            return true;
        }

        private bool verifyFile()
        {
            string Sst = Request.Params.Get("SST");
            string X = Request.Params.Get("X");
            // SST wins when present: a failing SST returns false even if X is also sent. X alone
            // passes here, and its real check against the file length comes in processFile.
            if (Sst != null)
            {
                or.Logger.logEvent("Security String received", Action);
                if (or.verifySecurityString(Sst, "8"))
                    return true;
            }
            else if (X != null) //Logica de Actualizacion de la Distribucion.
                return true;

            return false;
        }

        /// <summary>
        /// Verifica Si la llamada es para eliminar una carpeta y sus archivos del servidor de MySoftware
        /// </summary>
        /// <returns>Si los parametros enviados son correctos retorna true, de lo contrario false.</returns>
        private bool verifyDelFolder()
        {
            string fileName = Request["FILE"];
            string folder = Request["DIR"];
            string fileHash = Request["HASH"];

            if (fileName == null)
                return false;

            if (folder == null)
                return false;

            if (fileHash == null)
                return false;

            // The MD5 is taken of the FILE string itself, not of any file content, and compared
            // case-insensitively with HASH. DIR plays no part in this check.
            string localHash = AFS_Controller.GetController().GetMD5String(fileName);
            if (!localHash.ToUpper().Equals(fileHash.ToUpper()))
            {
                this.or.Logger.logEvent(string.Format("El hash del archivo {0} ({1}) no coincide con el generado ({2}) ", fileName, fileHash, localHash), Action);
                return false;
            }

            return true;
        }

        private void processFile()
        {
            if (Request.Files[FileName.Name] != null)
            {
                try
                {
                    or.Logger.logEvent(Request.Files[FileName.Name].FileName, Action);
                    // Create a File object out of the posted file and get its size (in bytes). 

                    HttpPostedFile myFile = Request.Files[FileName.Name];

                    int nFileLen = myFile.ContentLength;

                    if (nFileLen > 0)
                    {
                        // The expected X is derived from the upload's byte count. The upload
                        // proceeds if X matches it or if SST is present, since SST has already
                        // passed verifyFile. A missing X becomes "-1", so Equals is never called
                        // on null.
                        string hashCode = AFS_Controller.GetController().GetHashCode(nFileLen);
                        or.Logger.logEvent("Calculated X : " + hashCode, "00000");
                        string XCode = Request.Params.Get("X");
                        if (XCode == null)
                            XCode = "-1";
                        if (XCode.Equals(hashCode) || (Request.Params.Get("SST") != null))
                        {
                            // Create a byte array to hold the contents of the file. 
                            byte[] myData = new Byte[nFileLen];
                            // Read the contents into the array. 
                            myFile.InputStream.Read(myData, 0, nFileLen);

                            string strFileName = Path.GetFileName(myFile.FileName);
                            // The destination depends on the extension after the last dot. .EXE
                            // and ordinary names go to the page folder, .AFSTEST goes there
                            // without setting FileNameAFS, and part files go to a subfolder. A
                            // name with no dot makes Substring throw, and the catch below logs it.
                            if (!strFileName.Substring(strFileName.LastIndexOf(".")).ToUpper().Equals(".EXE"))
                            {
                                if (strFileName.Substring(strFileName.LastIndexOf(".")).ToUpper().Equals(".AFSTEST"))
                                {
                                    strFileName = Server.MapPath(strFileName);
                                }
                                else if (or.IsPartFile(strFileName))
                                {
                                    // The folder is derived the same way as in the join branch.
                                    // "setup.exe.001" gives "setup.ex" and then "setup". With only
                                    // one dot, as in "setup.001", end is -1 and the truncated
                                    // "setu" is kept.
                                    string TPLfolder = strFileName.Substring(0, strFileName.LastIndexOf(".")-1);
                                    int end = TPLfolder.LastIndexOf(".");
                                    if (end != -1)
                                        TPLfolder = TPLfolder.Substring(0, end);
                                    TPLfolder = Server.MapPath(".") + "\\" + TPLfolder;
                                    if (!Directory.Exists(TPLfolder))
                                    {
                                        // The folder is created by the first part that arrives.
                                        // The join branch derives the same folder name from the
                                        // template.
                                        Directory.CreateDirectory(TPLfolder);
                                        or.Logger.logEvent("CREATING DIR : " + TPLfolder, Action);
                                    }

                                    FileNameAFS = strFileName;

                                    strFileName = TPLfolder + "\\" + strFileName;
                                    
                                }
                                else
                                {
                                    FileNameAFS = strFileName;
                                    strFileName = Server.MapPath(strFileName);
                                }
                            }
                            else
                            {
                                FileNameAFS = strFileName;
                                strFileName = Server.MapPath(strFileName);
                            }
                            or.Logger.logEvent("FILE PATH : " + strFileName, Action);
                            WriteToFile(strFileName, ref myData);

                            //Comprobacion con el HASH
                            string localFileHash = AFS_Controller.GetController().GetMD5FileString(strFileName);
                            // The .afstest file is deleted only after its MD5 has been taken, so a
                            // test upload still gets the hash comparison.
                            if (strFileName.Substring(strFileName.LastIndexOf(".")).ToUpper().Equals(".AFSTEST"))
                            {
                                File.Delete(strFileName);
                            }

                            string remoteFileHash = Request.Params.Get("HASH");
                            // HASH must arrive in upper case, because only the local hash is
                            // upper-cased before the case-sensitive Equals. .EXE uploads answer
                            // True whatever the hashes.
                            if (remoteFileHash.Equals(localFileHash.ToUpper()) || strFileName.Substring(strFileName.LastIndexOf(".")).ToUpper().Equals(".EXE"))
                            {
                                Response.Output.Write("True\n");
                            }
                            else
                            {
                                or.Logger.logEvent(
                                    string.Format("El tamaño del archivo {0} no coincide: Hash[Local File]: {1}; Hash[AFS]: {2}",
                                        strFileName,
                                        remoteFileHash,
                                        localFileHash)
                                    , Action);
                                Response.Output.WriteLine("El tamaño de los archivos no coincide!!!!");
                            }
                        }
                        else
                        {
                            // Reached when X does not match the length-derived value and no SST
                            // was sent. The reply reports the received length.
                            Response.Output.Write("No subio!!! Tamanio : " + nFileLen);
                            or.Logger.logEvent("No subio!!! Tamanio : " + nFileLen + " , X : " + hashCode, "00000");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure in reading, writing, hashing or deleting ends here. It is logged,
                    // and the client gets only what was already written, if anything.
                    or.Logger.logEvent(ex.Message, Action);
                }
            }
        }

        /// <summary>
        /// Writes only paths that pass isAValidExtension, and FileMode.Create replaces an existing
        /// file. The controller is then told of the file under "MySoftware\" by FileNameAFS, with
        /// false here against true in DeleteFolder.
        /// </summary>
        private void WriteToFile(string strPath, ref byte[] Buffer)
        {
            if (or.isAValidExtension(strPath))
            {
                // Create a file
                using (FileStream newFile = new FileStream(strPath, FileMode.Create))
                {
                    // Write data to the file
                    newFile.Write(Buffer, 0, Buffer.Length);
                    // Close file
                    newFile.Close();
                }
                //report new file to manager
                AFS_Controller.GetController().NewFileReport("MySoftware\\", FileNameAFS, false);
                or.Logger.logEvent("FILE UPLOADED : " + strPath + " - " + Request.UserHostAddress, Action);
            }
            else
            {                
                or.Logger.logEvent("FILE EXTENSION DENIED : " + strPath  + " - " + Request.UserHostAddress, Action);
            }
        }

        /// <summary>
        /// Elimina un folder o directorio de una maquina remota.
        /// </summary>
        private void DeleteFolder()
        {
            string folder = Request["DIR"];
            this.FileNameAFS = Request["DIR"];
            // DIR is resolved by Server.MapPath and must lie strictly below the page folder. The
            // prefix is the root plus a trailing separator, so DIR "." maps to the page folder
            // itself and is refused. A sibling folder whose name merely begins with the page
            // folder's name does not match either.
            string fullFolderPath = Server.MapPath(folder);
            try
            {
                string root = Path.GetFullPath(Server.MapPath(".")).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (!Path.GetFullPath(fullFolderPath).StartsWith(root, StringComparison.OrdinalIgnoreCase))
                {
                    or.Logger.logEvent(string.Format("DELETE FOLDER {0}. INVALID PATH", fullFolderPath), Action);
                    return;
                }
                FileManager.deleteDirectory(fullFolderPath);
                // Reported with true, against false for uploads, under the DIR value as given.
                AFS_Controller.GetController().NewFileReport("MySoftware\\", FileNameAFS, true);
                or.Logger.logEvent(string.Format("DELETE FOLDER {0}...OK", fullFolderPath), Action);
            }
            catch(Exception ex)
            {
                or.Logger.logEvent(string.Format("DELETE FOLDER {0}. ERROR {1}", fullFolderPath, ex.Message), Action);
            }
        }
    }
}
