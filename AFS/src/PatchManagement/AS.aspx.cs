/*
 * Serves a page for files stored in per-application folders below the page directory, with each
 * folder named by the ID parameter. Three commands are tried in order. LIST with ID writes that
 * folder's listing. SST with ID stores an upload once SST passes verifySecurityString for
 * application 14. JOIN with TPL and ID starts the external program RenlazaSplitterNET.exe on a
 * template in that folder. processFile fills the directory and nameFile fields before calling
 * WriteToFile, which uses them for the controller report.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.IO;
using System.Diagnostics;
using AFS.AFS;
using AFS.classes;

namespace AFS.PatchManagement
{
	public class PatchManagementPage : System.Web.UI.Page
	{
		private const string ApplicationId = "14";

		ORCHESTER or = new ORCHESTER();
		private string Action = "PATCH MANAGEMENT";

        protected System.Web.UI.HtmlControls.HtmlInputFile FileName;
		protected System.Web.UI.WebControls.Button btnPostFile;

		/// <summary>
		/// Both fields are set by processFile before WriteToFile runs, and WriteToFile reads them
		/// only for the report.
		/// </summary>
		private string directory = string.Empty;
		private string nameFile = string.Empty;

		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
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
		#endregion

		private void Page_Load(object sender, System.EventArgs e)
		{
            if (verifyVars())
            {
                or.Logger.logEvent("COMMAND : LIST FILES - " + Request.UserHostAddress, Action);
                listFiles();
                return;
            }

            if (verifyUpload())
            {
                or.Logger.logEvent("COMMAND : UPLOAD FILE - " + Request.UserHostAddress, Action);
                if (verifyFile())
                {
                    or.Logger.logEvent("SECURITY PASSED - " + Request.UserHostAddress, Action);
                    processFile();
                    return;
                }

                // Reached when SST fails verification, and the client gets no reply.
                or.Logger.logEvent("INVALID UPLOAD FILE FROM " + Request.UserHostAddress + " AT " + DateTime.Now.ToString(), Action);
                return;
            }

            if (verifyJoin())
            {
                string TPLFileName = Request.Params.Get("TPL");
				string DirName = Request.Params.Get("ID");
                or.Logger.logEvent("COMMAND : JOIN - " + Request.UserHostAddress, Action);
				string tpl = Server.MapPath(".") + "\\" + DirName + "\\" + TPLFileName;
                or.Logger.logEvent("TPL FILE : " + tpl, Action);
				// TPL must contain a dot. The join file is the template name without its last
				// extension, in the ID folder. TPL "patch.msi.tpl" with ID "p1" gives the page
				// folder\p1\patch.msi.tpl and the page folder\p1\patch.msi.
				string joinfile = Server.MapPath(".") + "\\" + DirName + "\\" + TPLFileName.Substring(0, TPLFileName.LastIndexOf("."));
                or.Logger.logEvent("JOIN : " + joinfile, Action);
                // Both paths must stay inside the page folder, or nothing is started.
                if (!or.isInsideFolder(Server.MapPath("."), tpl) || !or.isInsideFolder(Server.MapPath("."), joinfile))
                {
                    or.Logger.logEvent("INVALID JOIN FROM " + Request.UserHostAddress, Action);
                    return;
                }

                // The program path is built by cutting four characters from the assembly's folder,
                // which for a folder ending in \bin leaves its parent.
                string exec = Path.GetDirectoryName(new Uri(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath);
                exec = exec.Substring(0, exec.Length - 4) + "\\RenlazaSplitterNET.exe";

                or.Logger.logEvent("PROCESS : " + exec + " ARGUMENTS : \"" + tpl + "\" \"" + joinfile + "\"", Action);
                or.Logger.logEvent(exec + " " + tpl + "," + joinfile, Action);

                // Only the template and join paths are passed, joined by a comma with quotes
                // stripped, as one quoted argument. The page does not wait for the process.
                Process.Start(exec, "\"" + (tpl + "," + joinfile).Replace("\"", "") + "\"");

                or.Logger.logEvent("SPLIT FILE : " + joinfile, Action);

            }

		}

        private bool verifyVars()
		{
            if (Request.Params.Get("LIST") == null)
				return false;
            if (Request.Params.Get("ID") == null)
				return false;
            return true;
		}

		private void listFiles()
		{
			string DirName = Request.Params.Get("ID");
			if (!or.isInsideFolder(Server.MapPath("."), Server.MapPath(".") + "\\" + DirName))
				return;
			// "*" is passed where the network page passes the EXT value.
			Response.Output.Write(or.listFiles(Server.MapPath(".") + "\\" + DirName, "*"));
		}

        private bool verifyUpload()
		{
			//- Verifica si en el request tenemos la variable SST
            if (Request.Params.Get("SST") == null)
				return false;
			//- Verifica que en el request exista el identificador de la aplicacion
            if (Request.Params.Get("ID") == null)
				return false;
            return true;
        }

        private bool verifyJoin()
        {
            if (Request.Params.Get("JOIN") == null)
                return false;
            if (Request.Params.Get("TPL") == null)
                return false;
            if (Request.Params.Get("ID") == null)
				return false;
            return true;
        }

		private bool verifyFile()
		{
            //- Obtenemos la cadena de seguridad de la variable SST
            string Sst = Request.Params.Get("SST");
            or.Logger.logEvent("Security String received", Action);

            if (or.verifySecurityString(Sst, ApplicationId))
                return true;
            return false;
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
						string DirName = Request.Params.Get("ID");
						directory = DirName;
						DirName = Server.MapPath(".") + "\\" + DirName;
						// An ID that leaves the page folder throws here. The catch below logs it,
						// and nothing is written.
						if (!or.isInsideFolder(Server.MapPath("."), DirName))
							throw new ArgumentException("Invalid folder: " + directory);
						
						if (!Directory.Exists(DirName))
						{
							Directory.CreateDirectory(DirName);
							or.Logger.logEvent("CREATING DIR : " + DirName, Action);
						}
                        // Create a byte array to hold the contents of the file. 
                        byte[] myData = new Byte[nFileLen];

                        // Read the contents into the array. 
                        myFile.InputStream.Read(myData, 0, nFileLen);

					

                        string strFileName = Path.GetFileName(myFile.FileName);

						nameFile = strFileName;

                        strFileName = DirName + "\\" + strFileName;

                        or.Logger.logEvent("FILE PATH : " + strFileName, Action);
  
                        WriteToFile(strFileName, ref myData);

                        // Test uploads are removed right after being written.
                        if (strFileName.Substring(strFileName.LastIndexOf(".")).ToUpper().Equals(".AFSTEST"))
                        {
                            File.Delete(strFileName);
                        }

                        // True depends only on the extension test, which WriteToFile also applies.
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

        /// <summary>
        /// FileMode.Create replaces any file of the same name. The report goes under "pManagement\"
        /// plus the ID folder, with the bare file name and false for an addition.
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
                or.Logger.logEvent("FILE UPLOADED : " + strPath + " - " + Request.UserHostAddress, Action);
                
				//report new file to manager
				AFS_Controller.GetController().NewFileReport("pManagement\\" + this.directory, nameFile, false);
            }
            else
            {                
                or.Logger.logEvent("FILE EXTENSION DENIED : " + strPath  + " - " + Request.UserHostAddress, Action);
            }
        }
	}
}
