/*
 * Serves a file endpoint for service desk records. Each request names one command by its
 * parameters (list, delete, upload, transfer, photo upload or copy), and Page_Load runs the first
 * command that matches. Record folders come from a numeric type mapped to a fixed folder name plus
 * a consecutive subfolder, resolved under the page's own directory and checked by isInsideFolder
 * before use. Every command except listing must pass verifyFile's security string check first.
 * Replies are plain text, mostly "True\n" on success; steps are logged through the shared or
 * instance and file changes are reported to AFS_Controller.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace AFS.ServiceDesk
{
	public class ServiceDeskPage : System.Web.UI.Page
	{
		/// <summary>
		/// Filled from the page markup; processFile reads the upload from it first and falls back
		/// to Request.Files only when it carries no file.
		/// </summary>
		protected System.Web.UI.HtmlControls.HtmlInputFile FileName;
		/// <summary>
		/// One instance per request, used for logging, the security string check, extension checks
		/// and folder listing.
		/// </summary>
		private global::AFS.AFS.ORCHESTER or = new global::AFS.AFS.ORCHESTER();
		/// <summary>
		/// Category passed with every log entry written by this page.
		/// </summary>
		private string Action		= "SERVICE DESK";

	private void Page_Load(object sender, System.EventArgs e)
    {
			try
			{
				// Checks run in a fixed order and each branch returns, so a request carrying
				// several command keys only runs the first one matched here.
				if(this.verifyVars())
				{
					or.Logger.logEvent("COMMAND : LIST FILES - " + Request.UserHostAddress, Action);
					this.listFiles();
					return;
				}
				if(this.verifyDelete())
				{
					or.Logger.logEvent("COMMAND : DELETE FILE - " + Request.UserHostAddress, Action);
					if(this.verifyFile())
					{
						or.Logger.logEvent("SECURITY PASSED - " + Request.UserHostAddress, Action);
						string folder = this.getDir("FOLDER", "CONS");
						deleteFile(folder, Server.MapPath(".") );
					}
					return;
				}
				if(this.verifyUpload())
				{
					or.Logger.logEvent("COMMAND : UPLOAD FILE - " + Request.UserHostAddress, Action);
					if(this.verifyFile())
					{
						or.Logger.logEvent("SECURITY PASSED - " + Request.UserHostAddress, Action);
						string folder = this.getDir("FOLDER", "CONS");
						this.processFile(folder);
					}
					return;
				}
				if(this.verifyTransfer())
				{
					or.Logger.logEvent("COMMAND : TRANSFER FILE - " + Request.UserHostAddress, Action);
					if(this.verifyFile())
					{
						or.Logger.logEvent("SECURITY PASSED - " + Request.UserHostAddress, Action);
						string source = this.getDir("TYPESRC", "CONSSRC");
						string target = this.getDir("TYPETGT", "CONSTGT");
						this.transferFile(source, target);
					}
					return;
				}

				// verifyPhotoUpload only needs PHOTO, and photos go to the fixed Photos folder, so
				// no type or consecutive is read.
				if(this.verifyPhotoUpload())
				{
					or.Logger.logEvent("COMMAND : UPLOAD PHOTO - " + Request.UserHostAddress, Action);
					if(this.verifyFile())
					{
						or.Logger.logEvent("SECURITY PASSED - " + Request.UserHostAddress, Action);
						string folder = this.getPhotoDir();
						this.processFile(folder);
					}
					return;
				}
				if(this.verifyCopy())
				{
					or.Logger.logEvent("COMMAND : COPY FILE - " + Request.UserHostAddress, Action);
					if(this.verifyFile())
					{
						or.Logger.logEvent("SECURITY PASSED - " + Request.UserHostAddress, Action);
						string source = this.getDir("TYPESRC", "CONSSRC");
						string target = this.getDir("TYPETGT", "CONSTGT");
						this.transferFile(source, target, false);
					}
					return;
				}
			}
			catch(System.Exception ex)
			{
				// Any exception ends up here, including a FormatException from int.Parse or an
				// ArgumentException for a path outside its folder; it is logged and nothing is
				// written to the response.
				or.Logger.logEvent("ERROR 0001: " + Request.ToString() + "- " + ex.ToString(), Action);
			}
    }

	/// <summary>
	/// Maps the number in the FOLDER parameter to a record folder and appends the trimmed value of
	/// the CONS parameter, e.g. FOLDER=1 and CONS=" 57 " give "Incidents\57\". The trailing
	/// backslash lets callers append a file name directly.
	/// </summary>
	private string getDir(string FOLDER, string CONS)
	{
		string folder = "";
		// int.Parse throws on a missing or non-numeric value; numbers with no case (8, 9 or above
		// 13) leave folder empty, so the consecutive then sits directly under the page directory.
		switch(int.Parse(	Request.Params.Get(FOLDER)	))
		{
			case 0:
				folder = "ServiceCalls";
				break;
			case 1:
				folder = "Incidents";
				break;
			case 2:
				folder = "Problems";
				break;
			case 3:
				folder = "Changes";
				break;
			case 4:
				folder = "Solutions" ;
				break;
			case 5:
				folder = "Tasks";
				break;
			case 6:
				folder = "Services";
				break;
			case 7:
				folder = "SLAs";
				break;
			case 10:
				folder = "Cases";
				break;
			case 11:
				folder = "News";
				break;
			case 12:
				folder = "Mail";
				break;
			case 13:
				folder = "General";
				break;
		}
		string consecutivo = Request.Params.Get(CONS).Trim();
		// The consecutive is rejected before any disk access if it resolves outside the type
		// folder.
		if(!this.isInsideFolder(Server.MapPath(".") + "\\" + folder, consecutivo))
			throw new System.ArgumentException("Invalid folder: " + consecutivo);
		folder = folder + "\\" + consecutivo + "\\";
		return folder;
	}

	/// <summary>
	/// Normalizes both paths with GetFullPath and accepts only when the result still begins with
	/// the base, ignoring case. Example: base C:\site\Cases with "42" gives C:\site\Cases\42 and
	/// passes; "..\Mail" gives C:\site\Mail and fails. The separator added to the base keeps a
	/// sibling such as C:\site\Cases2 from matching.
	/// </summary>
	private bool isInsideFolder(string basePath, string relative)
	{
		string root = System.IO.Path.GetFullPath(basePath + "\\");
		string full = System.IO.Path.GetFullPath(root + relative);
		return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
	}

	private string getPhotoDir()
	{
		string folder = "Photos";
		folder += "\\";
		return folder;
	}

	/// <summary>
	/// Returns exactly what or.verifySecurityString reports for the SST parameter.
	/// </summary>
	private bool verifyFile()
	{
		string securityString = Request.Params.Get("SST");
		or.Logger.logEvent("Security String received", Action);
		if(or.verifySecurityString(securityString, "13"))
		return true;
		else
		return false;
	}
	
	private bool verifyUpload()
	{
		if(Request.Params.Get("UPLOAD") == null)
		return false;
		if(Request.Params.Get("FOLDER") == null)
		return false;
		if(Request.Params.Get("CONS") == null)
		return false;
		return true;
	}

	private bool verifyPhotoUpload()
	{
		if(Request.Params.Get("PHOTO") == null)
		return false;
		return true;
	}
	
	/// <summary>
	/// Transfer and copy require the same six parameters; only the command key differs.
	/// </summary>
	private bool verifyTransfer()
	{
		if(Request.Params.Get("TRANSFER") == null)
		return false;
		if(Request.Params.Get("TYPESRC") == null)
		return false;
		if(Request.Params.Get("TYPETGT") == null)
		return false;
		if(Request.Params.Get("CONSSRC") == null)
		return false;
		if(Request.Params.Get("CONSTGT") == null)
		return false;
		if(Request.Params.Get("SST") == null)
		return false;
		return true;
	}
	private bool verifyCopy()
	{
		if(Request.Params.Get("COPY") == null)
		return false;
		if(Request.Params.Get("TYPESRC") == null)
		return false;
		if(Request.Params.Get("TYPETGT") == null)
		return false;
		if(Request.Params.Get("CONSSRC") == null)
		return false;
		if(Request.Params.Get("CONSTGT") == null)
		return false;
		if(Request.Params.Get("SST") == null)
		return false;
		return true;
	}
	
	private bool verifyDelete()
	{
		if(Request.Params.Get("DEL") == null)
		return false;
		if(Request.Params.Get("FOLDER") == null)
		return false;
		if(Request.Params.Get("CONS") == null)
		return false;
		return true;
	}
	
	/// <summary>
	/// The two-argument form moves files; the copy command calls the three-argument form with Move
	/// set to false.
	/// </summary>
	private void transferFile(string source, string target)
	{
		this.transferFile(source, target, true);
	}
	
	/// <summary>
	/// Moves or copies every file at the top level of the source folder into the target folder,
	/// creating the target when missing; subfolders are not walked.
	/// </summary>
	private void transferFile(string source, string target, bool Move)
	{
		try
		{
			System.IO.DirectoryInfo sourceDir = new System.IO.DirectoryInfo(Server.MapPath(".") + "\\" + source);
			
			// Any source path containing "Cases" is copied rather than moved, whatever the caller
			// asked.
			if (source.Contains("Cases"))
				Move = false;
			
			string targetDir = Server.MapPath(".") + "\\" + target;

			if(!System.IO.Directory.Exists(targetDir))
			{
				System.IO.Directory.CreateDirectory(targetDir);
				or.Logger.logEvent("DIRECTORY CREATED : " + targetDir, Action);
			}
			System.IO.FileInfo[] files = sourceDir.GetFiles();
			for (int i = 0; i < files.Length; ++i)
			{
				// Copy does not overwrite and Move fails on an existing name; either exception
				// stops the loop and skips the reply, and files handled before it stay where they
				// were moved or copied.
				if(Move)
					System.IO.File.Move(files[i].FullName, targetDir + "\\" + files[i].Name);
				else
					System.IO.File.Copy(files[i].FullName, targetDir + "\\" + files[i].Name);
				// Se informa al server de los cambios en los archivos
				global::AFS.classes.AFS_Controller.GetController().NewFileReport("ServiceDesk\\" + target, files[i].Name, false);
			}
			if(Move)
				or.Logger.logEvent("FILES MOVED : " + targetDir, Action);
			else
				or.Logger.logEvent("FILES COPIED : " + targetDir, Action);
			or.Logger.logEvent("DIRECTORY CREATED : " + targetDir, Action);
			// Reached only after every file was handled without an exception.
			Response.Output.Write("True\n");
			return;
		}
		catch(System.Exception ex)
		{
			const string symbol = "AFSDM344QX1H8VQIT0W";
			or.Logger.logEvent(ex.Message, symbol);
		}
	}

	/// <summary>
	/// Reads the whole upload into memory and hands it to WriteToFile under the given folder. An
	/// empty upload, or no upload at all, writes nothing and sends no reply.
	/// </summary>
	private void processFile(string folder)
    {
			if(FileName.PostedFile != null)
			{
		    // Get a reference to PostedFile object
				try
				{
					or.Logger.logEvent(FileName.PostedFile.FileName, Action);
			    HttpPostedFile myFile = FileName.PostedFile;

			    // Get size of uploaded file
					int nFileLen = myFile.ContentLength;

			    // make sure the size of the file is > 0
					if (nFileLen > 0)
					{
				    // Allocate a buffer for reading of the file
						Byte[] myData = new Byte[nFileLen];

				    // Read uploaded file from the Stream
						myFile.InputStream.Read(myData, 0, nFileLen);

				    // Save the stream to disk
				    string strFileName = System.IO.Path.GetFileName(myFile.FileName);
						WriteToFile(Server.MapPath("."), folder, strFileName, ref myData);
						// An upload named UPLOADFILE.AFSTEST, in any case, is saved and then
						// deleted, so it exercises the save path without leaving a file.
						if(this.FileName.PostedFile.FileName.ToUpper().Equals("UPLOADFILE.AFSTEST"))
							System.IO.File.Delete(Server.MapPath(".") + "\\" + folder + strFileName);

						// Repeats WriteToFile's extension test, so "True" is sent only when the
						// file was accepted for saving.
						if(or.isAValidExtension(strFileName.Trim()))
							Response.Output.Write("True\n");
					}
				}catch(System.Exception ex)
				{or.Logger.logEvent(ex.Message, Action);}
			}
			else
			{
				// Same steps as above for uploads that did not arrive through the FileName
				// control.
				if(Request.Files.Count>0)
				{
					try
					{
						or.Logger.logEvent(Request.Files[0].FileName, Action);
						HttpPostedFile myFile = Request.Files[0];

				    // Get size of uploaded file
						int nFileLen = myFile.ContentLength;

				    // make sure the size of the file is > 0
						if (nFileLen > 0)
						{
					    // Allocate a buffer for reading of the file
							Byte[] myData = new Byte[nFileLen];

					    // Read uploaded file from the Stream
							myFile.InputStream.Read(myData, 0, nFileLen);

					    // Save the stream to disk
					    string strFileName = System.IO.Path.GetFileName(myFile.FileName);
							WriteToFile(Server.MapPath("."), folder, strFileName, ref myData);
							if(myFile.FileName.ToUpper().Equals("UPLOADFILE.AFSTEST"))
								System.IO.File.Delete(Server.MapPath(".") + "\\" + folder + strFileName);
							if(or.isAValidExtension(strFileName.Trim()))
								Response.Output.Write("True\n");
						}
					}catch(System.Exception ex)
					{or.Logger.logEvent(ex.Message, Action);}
				}
				
			}
    }
	
	/// <summary>
	/// Saves the buffer as Path\folder\name after trimming the name and checking its extension. The
	/// folder is created when missing, and FileMode.Create replaces any existing file with that
	/// name.
	/// </summary>
	private void WriteToFile(string Path, string folder, string strFileName, ref Byte[] Buffer)
	{
		string FileName = strFileName.Trim();
		if(or.isAValidExtension(FileName))
		{
			string filePath =  Path + "\\" + folder  + FileName;
			string folderPath = Path + "\\" + folder;
			if (!System.IO.Directory.Exists(folderPath))
			{
				System.IO.Directory.CreateDirectory(folderPath);
			}
	    // Create a File Stream
	    using (System.IO.FileStream newFile = new System.IO.FileStream(filePath, System.IO.FileMode.Create))
	    {
	        // Write data to the file
	        newFile.Write(Buffer, 0, Buffer.Length);

	        // Close file
	        newFile.Close();
	    }
			// Se informa al server de los cambios en los archivos
			global::AFS.classes.AFS_Controller.GetController().NewFileReport("ServiceDesk\\" + folder, strFileName, false);
			// Se registra en el log del archivo el archivo que se acaba de subir
			or.Logger.logEvent("FILE UPLOADED : " + folder + strFileName + " - " + Request.UserHostAddress, Action);
		}
		else
		{
			// Rejected names are only logged; the caller's own extension check keeps it from
			// replying "True".
			or.Logger.logEvent("FILE EXTENSION DENIED : " + strFileName + " - " + Request.UserHostAddress, Action);
		}
	}	
	
	/// <summary>
	/// Listing needs LIST, TYPE and CASE; no security string is checked for it.
	/// </summary>
	private bool verifyVars()
	{
		if(Request.Params.Get("LIST") == null)
			return false;
		if(Request.Params.Get("TYPE") == null)
			return false;
		if(Request.Params.Get("CASE") == null)
			return false;
		return true;
	}
	
	/// <summary>
	/// Uses the same number-to-folder table as getDir, checks CASE against that folder and writes
	/// the output of or.listFiles with pattern "*". Unlike CONS in getDir, CASE is not trimmed.
	/// </summary>
	private void listFiles()
	{
		string folder = "";
		switch( int.Parse(	Request.Params.Get("TYPE")	) )
		{
			case 0:
				folder = "ServiceCalls";
				break;
			case 1:
				folder = "Incidents";
				break;
			case 2:
				folder = "Problems";
				break;
			case 3:
				folder = "Changes";
				break;
			case 4:
				folder = "Solutions" ;
				break;
			case 5:
				folder = "Tasks";
				break;
			case 6:
				folder = "Services";
				break;
			case 7:
				folder = "SLAs";
				break;
			case 10:
				folder = "Cases";
				break;
			case 11:
				folder = "News";
				break;
			case 12:
				folder = "Mail";
				break;
			case 13:
				folder = "General";
				break;
		}
		if(!this.isInsideFolder(Server.MapPath(".") + "\\" + folder, Request.Params.Get("CASE")))
			throw new System.ArgumentException("Invalid folder: " + Request.Params.Get("CASE"));
		Response.Output.Write(or.listFiles(Server.MapPath(".") + "\\" + folder + "\\" + Request.Params.Get("CASE") , "*"));
		or.Logger.logEvent("FILES LISTED", Action);
	}
	
	/// <summary>
	/// Deletes the file named by the FILE parameter inside the record folder. Only an existing file
	/// that stays inside the folder is deleted, reported to AFS_Controller with true and answered
	/// with "True"; any other case gets no reply.
	/// </summary>
	private void deleteFile(string folder, string path)
	{
		string file = Request.Params.Get("FILE");
		or.Logger.logEvent("Deleting File : " + path + "\\" + folder + file, Action);
		try
		{
			if(this.isInsideFolder(path + "\\" + folder, file) && System.IO.File.Exists(path + "\\" + folder + file))
			{
				System.IO.File.Delete(path + "\\" + folder + file);
				// Se informa al server de los cambios en los archivos
				global::AFS.classes.AFS_Controller.GetController().NewFileReport("ServiceDesk\\" + folder, file, true);
				or.Logger.logEvent("FILE DELETED : " + folder + file + " - " + Request.UserHostAddress, Action);
				Response.Output.Write("True\n");
			}
		}
		catch(Exception ex)
		{
			or.Logger.logEvent(ex.Message, Action);
		}
	}
	#region Web Form Designer generated code
	/// <summary>
	/// InitializeComponent runs before base.OnInit, so Page_Load is attached before the Load event
	/// fires.
	/// </summary>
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
	}
}
