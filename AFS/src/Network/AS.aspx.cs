/*
 * Serves a page that runs one of six file commands on folders below its own directory, tried in
 * this order: list, delete, upload, transfer, photo upload and copy. Every command except listing
 * must pass verifyFile, which checks SST against the CONS value. Folder names come from the
 * request, are joined to the page folder and are checked with IsUnderBase before any disk access.
 * Success answers "True" plus a newline, while failures are only logged. An outer catch logs
 * anything that escapes a branch.
 */
namespace AFS.Network
{
    using System;
    using System.ComponentModel;
    using System.Web;
    using System.Web.SessionState;
    using System.Web.UI;
    using System.IO;
    using System.Web.UI.WebControls;
    using System.Web.UI.HtmlControls;
    using global::AFS.AFS;
    using global::AFS.classes;

	public class NetworkMonitorPage : System.Web.UI.Page
	{
        ORCHESTER or = new ORCHESTER();
        private string Action = "NETWORK MONITOR";

        /// <summary>
        /// processFile prefers this control's posted file and falls back to the first entry of
        /// Request.Files.
        /// </summary>
        protected System.Web.UI.HtmlControls.HtmlInputFile FileName;

        private void Page_Load(object sender, System.EventArgs e)
        {
            try
            {
                 // Order matters here. A photo request that also carries CONS matches verifyUpload
                 // first and is stored through getDir, without the trailing backslash that
                 // getPhotoDir adds.
                 if (verifyVars())
                {
                    or.Logger.logEvent("COMMAND : LIST FILES - " + Request.UserHostAddress, Action);
                    listFiles();
                }                
                else
                     if (verifyDelete())
                    {
                        or.Logger.logEvent("COMMAND : DELETE FILE - " + Request.UserHostAddress, Action);
                        if (verifyFile())
                        {
                            or.Logger.logEvent("SECURITY PASSED - " + Request.UserHostAddress, Action);
							// Delete and upload take the folder from FOLDER. CONS is passed to
							// getDir but is not read there.
							string owner = getDir("FOLDER", "CONS");
                            deleteFile(owner, Server.MapPath("."));
                        }
                    }
                    else
                        if (verifyUpload())
                        {
                            or.Logger.logEvent("COMMAND : UPLOAD FILE - " + Request.UserHostAddress, Action);
                            if (verifyFile())
                            {
                                or.Logger.logEvent("SECURITY PASSED - " + Request.UserHostAddress, Action);
								string ddir = getDir("FOLDER", "CONS");
                          	    processFile(ddir);
                            }
                        }
                        else
                            if (verifyTransfer())
                            {
                                or.Logger.logEvent("COMMAND : TRANSFER FILE - " + Request.UserHostAddress, Action);
                                if (verifyFile())
                                {
                                    or.Logger.logEvent("SECURITY PASSED - " + Request.UserHostAddress, Action);
									// Transfer and copy use the same parameters and differ only in
									// the Move flag. A request carrying both TRANSFER and COPY is
									// therefore handled as a move.
									string source = getDir("TYPESRC", "CONSSRC");
									string target = getDir("TYPETGT", "CONSTGT");
								    transferFile(source, target);
                                }
                           }
                         else
                            if (verifyPhotoUpload())
                            {
                                or.Logger.logEvent("COMMAND : UPLOAD PHOTO - " + Request.UserHostAddress, Action);
                                if (verifyFile())
                                {
                                    or.Logger.logEvent("SECURITY PASSED - " + Request.UserHostAddress, Action);
									string pdir = getPhotoDir();
                                  	processFile(pdir);
                                }
                            }
                           else
                             if (verifyCopy())
                                {
                                   or.Logger.logEvent("COMMAND : COPY FILE - " + Request.UserHostAddress, Action);
                                   if (verifyFile())
                                   {
                                       or.Logger.logEvent("SECURITY PASSED - " + Request.UserHostAddress, Action);
									   string source = getDir("TYPESRC", "CONSSRC");
									   string target = getDir("TYPETGT", "CONSTGT");
								       transferFile(source, target, false);
                                   }
                              }
            }
            catch (Exception ex)
            {
                // Logs the whole request and the full exception, and the client gets no reply.
                or.Logger.logEvent("ERROR 0001: " + Request.ToString() + "- " + ex.ToString(), Action);
            }
		}

		/// <summary>
		/// Returns the request value named by the first argument. The second argument is not read.
		/// </summary>
		private string getDir(string FOLDER, string CONS)
		{
			string dir = Request.Params.Get(FOLDER);
			return dir;
		}

        /// <summary>
        /// Returns the same FOLDER value that getDir would, with one backslash appended.
        /// </summary>
        private string getPhotoDir()
        {
            string dir = Request.Params.Get("FOLDER");
            dir += "\\";
            return dir;
        }
		

		/// <summary>
		/// The receipt is logged before the check, even when SST is missing. The outcome comes
		/// wholly from verifySecurityString, with CONS as its second argument.
		/// </summary>
		private bool verifyFile()
		{
            string Sst = Request.Params.Get("SST");
            or.Logger.logEvent("Security String received", Action);
            if ( or.verifySecurityString(Sst, Request.Params.Get("CONS")) )
                return true;
            return false;
        }

        /// <summary>
        /// Upload needs UPLOAD, FOLDER and CONS. SST is not required here and is judged only in
        /// verifyFile.
        /// </summary>
        private bool verifyUpload()
		{
            if (Request.Params.Get("UPLOAD") == null)
				return false;
            if (Request.Params.Get("FOLDER") == null)
				return false;
			if (Request.Params.Get("CONS") == null)
				return false;
			return true;
        }

        /// <summary>
        /// Photo upload needs PHOTO, UPLOAD and FOLDER, but not CONS.
        /// </summary>
        private bool verifyPhotoUpload()
        {
            if (Request.Params.Get("PHOTO") == null)
                return false;
            if (Request.Params.Get("UPLOAD") == null)
                return false;
            if (Request.Params.Get("FOLDER") == null)
                return false;
            return true;
        }

        /// <summary>
        /// All six of TRANSFER, TYPESRC, TYPETGT, CONSSRC, CONSTGT and SST must be present.
        /// verifyCopy demands the same set with COPY in place of TRANSFER.
        /// </summary>
        private bool verifyTransfer()
        {
            if (Request.Params.Get("TRANSFER") == null)
                return false;
            if (Request.Params.Get("TYPESRC") == null)
                return false;
            if (Request.Params.Get("TYPETGT") == null)
                return false;
			if (Request.Params.Get("CONSSRC") == null)
				return false;
			if (Request.Params.Get("CONSTGT") == null)
				return false;
            if (Request.Params.Get("SST") == null)
                return false;
            return true;
        }

        private bool verifyCopy()
        {
            if (Request.Params.Get("COPY") == null)
                return false;
            if (Request.Params.Get("TYPESRC") == null)
                return false;
            if (Request.Params.Get("TYPETGT") == null)
                return false;
			if (Request.Params.Get("CONSSRC") == null)
				return false;
			if (Request.Params.Get("CONSTGT") == null)
				return false;
            if (Request.Params.Get("SST") == null)
                return false;
            return true;
        }

		private bool verifyDelete()
		{
			if (Request.Params.Get("DEL") == null)
				return false;
			if (Request.Params.Get("FOLDER") == null)
				return false;
			return true;
		}

        /// <summary>
        /// The two-argument form moves the files rather than copying them.
        /// </summary>
        private void transferFile(string source, string target)
        {
            transferFile(source, target, true);
        }

        private void transferFile(string source, string target, bool Move)
        {
            try
            {
                // Source and target are relative to the page folder. Both must pass IsUnderBase
                // before anything is created or moved, and the target is created if absent.
                DirectoryInfo dSource = new DirectoryInfo(Server.MapPath(".") + "\\" + source);
                string dTarget = Server.MapPath(".") + "\\" + target;
                if (!IsUnderBase(Server.MapPath("."), dSource.FullName) || !IsUnderBase(Server.MapPath("."), dTarget))
                {
                    or.Logger.logEvent("INVALID TRANSFER PATH : " + source + " -> " + target + " - " + Request.UserHostAddress, Action);
                    return;
                }
                if (!Directory.Exists(dTarget))
                {
                    Directory.CreateDirectory(dTarget);
                    or.Logger.logEvent("DIRECTORY CREATED : " + dTarget, Action);
                }
                // Only files directly inside the source are handled, not subfolders, and each
                // keeps its name. A file of that name already at the target makes Move or Copy
                // throw. The catch logs it, files handled before it stay where they went, and no
                // True is written.
                FileInfo[] fSource = dSource.GetFiles();
                for (int i = 0; i < fSource.Length; i++)
                {
                    if (Move)
                        File.Move(fSource[i].FullName, Path.Combine(dTarget, fSource[i].Name));
                    else
                        File.Copy(fSource[i].FullName, Path.Combine(dTarget, fSource[i].Name));
                }
                if (Move)
                    or.Logger.logEvent("FILES MOVED : " + dTarget, Action);
                else
                    or.Logger.logEvent("FILES COPIED : " + dTarget, Action);
                Response.Output.Write("True\n");
            }
            catch(Exception ex)
            {
                // Failures here are logged under this fixed code instead of Action.
                string codeLog = "AFSDM344QX1H8VQIT0W";
                or.Logger.logEvent(ex.Message, codeLog);
            }
        }

        /// <summary>
        /// Both branches do the same work on different sources. Each reads the whole upload into a
        /// buffer sized from ContentLength and stores it through WriteToFile, and zero-length
        /// uploads are skipped.
        /// </summary>
        private void processFile(string folder)
        {
            if (FileName.PostedFile != null)
            {
                try
                {
                    or.Logger.logEvent(FileName.PostedFile.FileName, Action);
                    // Create a File object out of the posted file and get its size (in bytes). 

                    HttpPostedFile myFile = FileName.PostedFile;

                    int nFileLen = myFile.ContentLength;

                    if (nFileLen > 0)
                    {
                        // Create a byte array to hold the contents of the file. 
                        byte[] myData = new Byte[nFileLen];

                        // Read the contents into the array. 
                        myFile.InputStream.Read(myData, 0, nFileLen);

                        string strFileName = Path.GetFileName(myFile.FileName);
                        WriteToFile(Server.MapPath("."), folder, strFileName, ref myData);

                        // The test file is removed only when the client's file name is exactly
                        // UPLOADFILE.AFSTEST, ignoring case. The check uses the name as posted,
                        // not the one stripped by GetFileName.
                        if (FileName.PostedFile.FileName.ToUpper().Equals("UPLOADFILE.AFSTEST"))
                        {
                            File.Delete(Server.MapPath(".") + "\\" + folder + "\\" + strFileName);
                        }

                        // The reply depends on the extension test alone, the same one WriteToFile
                        // applies first.
                        if (or.isAValidExtension(strFileName))
                            Response.Output.Write("True\n");
                    }
                }
                catch (Exception ex)
                {
                    or.Logger.logEvent(ex.Message, Action);
                }
            }
            else
            {
                if (Request.Files.Count > 0)
                {
                    try
                    {
                        or.Logger.logEvent(Request.Files[0].FileName, Action);
                        // Create a File object out of the posted file and get its size (in bytes). 

                        HttpPostedFile myFile = Request.Files[0];

                        int nFileLen = myFile.ContentLength;

                        if (nFileLen > 0)
                        {
                            // Create a byte array to hold the contents of the file. 
                            byte[] myData = new Byte[nFileLen];

                            // Read the contents into the array. 
                            myFile.InputStream.Read(myData, 0, nFileLen);

                            string strFileName = Path.GetFileName(myFile.FileName);
                            WriteToFile(Server.MapPath("."), folder, strFileName, ref myData);

                            if (Request.Files[0].FileName.ToUpper().Equals("UPLOADFILE.AFSTEST"))
                            {
                                File.Delete(Server.MapPath(".") + "\\" + folder + "\\" + strFileName);
                            }

                            if (or.isAValidExtension(strFileName))
                                Response.Output.Write("True\n");
                        }
                    }
                    catch (Exception ex)
                    {
                        or.Logger.logEvent(ex.Message, Action);
                    }

                }
            }
        }

        /// <summary>
        /// The parameter Path hides System.IO.Path inside this method, so Path is the page folder
        /// string and the target is Path\folder\strFileName. Only accepted extensions are written,
        /// and the full path must pass IsUnderBase. FileMode.Create replaces an existing file, and
        /// the controller is told of the addition under "Network\" plus the folder.
        /// </summary>
        private void WriteToFile(string Path, string folder, string strFileName, ref byte[] Buffer)
        {
            if (or.isAValidExtension(strFileName))
            {
                string strPath = Path + "\\" + folder + "\\" + strFileName;
                string strDir = Path + "\\" + folder;
                if (!IsUnderBase(Path, strPath))
                {
                    or.Logger.logEvent("INVALID UPLOAD PATH : " + folder + strFileName + " - " + Request.UserHostAddress, Action);
                    return;
                }
                if (!Directory.Exists(strDir))
                {
                    Directory.CreateDirectory(strDir);
                }
                // Create a file
                using (FileStream newFile = new FileStream(strPath, FileMode.Create))
                {
                    // Write data to the file
                    newFile.Write(Buffer, 0, Buffer.Length);
                    // Close file
                    newFile.Close();
                }
                //report new file to manager
                AFS_Controller.GetController().NewFileReport("Network\\" + folder, strFileName, false);
                or.Logger.logEvent("FILE UPLOADED : " + folder + strFileName + " - " + Request.UserHostAddress, Action);
            }
            else
            {
                or.Logger.logEvent("FILE EXTENSION DENIED : " + strFileName + " - " + Request.UserHostAddress, Action);
            }
        }

        /// <summary>
        /// Listing needs LIST, FOLDER and EXT together. Without EXT the request falls through to
        /// the other commands.
        /// </summary>
        private bool verifyVars()
		{
            if (Request.Params.Get("LIST") == null)
				return false;
            if (Request.Params.Get("FOLDER") == null)
				return false;
            if (Request.Params.Get("EXT") == null)
                return false;
            return true;
		}

        private void listFiles()
		{
            // A FOLDER outside the page folder produces an empty response. An empty FOLDER passes
            // the check and lists the page folder itself.
            if (!IsUnderBase(Server.MapPath("."), Server.MapPath(".") + "\\" + Request.Params.Get("FOLDER")))
                return;
            Response.Output.Write(or.listFiles(Server.MapPath(".") + "\\" + Request.Params.Get("FOLDER"), Request.Params.Get("EXT")));
			or.Logger.logEvent("FILES LISTED", Action);
        }

        /// <summary>
        /// path is the page folder, folder is the FOLDER value and FILE names the file inside it.
        /// The deletion is reported to the controller with true, against false for uploads.
        /// </summary>
        private void deleteFile(string folder, string path)
        {
            string strFileName = Request.Params.Get("FILE");
            or.Logger.logEvent("Deleting File : " + path + "\\" + folder + strFileName, Action);
            try
            {                
                string fullPath = path + "\\" + folder + "\\" + strFileName;
                if (!IsUnderBase(path, fullPath))
                {
                    or.Logger.logEvent("INVALID DELETE PATH : " + folder + strFileName + " - " + Request.UserHostAddress, Action);
                    return;
                }
                File.Delete(fullPath);
                AFS_Controller.GetController().NewFileReport("Network\\" + folder, strFileName, true);
                or.Logger.logEvent("FILE DELETED : " + folder + strFileName + " - " + Request.UserHostAddress, Action);
                Response.Output.Write("True\n");
            }
            catch (Exception ex)
            {                
                or.Logger.logEvent(ex.Message, Action);
            }
        }

        /// <summary>
        /// Both paths are made absolute, which resolves any .. segments, and the base gets exactly
        /// one trailing separator. The target passes if it starts with that prefix or is the base
        /// itself, ignoring case. With base D:\web, both D:\web\logs and D:\web pass, but D:\web2\x
        /// fails because the prefix is D:\web\.
        /// </summary>
        private static bool IsUnderBase(string basePath, string fullPath)
        {
            string root = System.IO.Path.GetFullPath(basePath).TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            string target = System.IO.Path.GetFullPath(fullPath);
            return target.StartsWith(root, StringComparison.OrdinalIgnoreCase)
                || (target.TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar).Equals(root, StringComparison.OrdinalIgnoreCase);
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
	}
}
