using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;

namespace AFS
{
	public class SyncTreePage : System.Web.UI.Page
	{
		global::AFS.AFS.ORCHESTER or = new global::AFS.AFS.ORCHESTER();
		private string action = "synchronization Service";
    private string[] omitFileList = {".aspx", ".cs", ".resx", ".config", ".asax", ".webinfo", ".suo", ".sln", ".html", ".cvsignore", ".vspscc", "Thumbs.db", ".csproj"};
    private string[] omitDirectoryList = {"Images", "_vti_cnf", "_vti_pvt", "_vti_script", "_vti_txt", "AFS", "bin", "CVS", "classes","logs"};
    private string[] ignoreConfiguredDirs;

    private void Page_Load(object sender, System.EventArgs e)
		{
		  if(this.verifyListTree())
			{
			  try
				{
				  or.Logger.logEvent("COMMAND : LIST TREE FILES - " + Request.UserHostAddress, action);
				}
				catch(System.Exception ex)
				{
				  string theError = ex.Message;
				}
			  this.listTreeFiles();
			}
		}

    /*
     * This function validates we can process transactions using request arguments
     */
    private bool verifyListTree()
    {
      if(Request.Params.Get("LIST") == null)
        return false;
    	if(Request.Params.Get("TYPE") == null)
        return false;
      return true;
    }

    private string getAppDir()
    {
	  //Get the directory of the executing assembly and remove file:\\
	  // e.g  C:\Program Files\..\AFS 
	  String strDllPath=System.IO.Path.GetDirectoryName( new Uri(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath );
	  return strDllPath;
	}
  /*
   * This function converts the path to return the root APP directory
   * 
   */
	private string getAfsRootDir()
	{
	  // eg C:\\Program Files\\.. 
	  String strApp=getAppDir();
      //This approach creates a new String using Substring(int index, int count) 
	  //The index in Substring Starts at 0 because of the Lastindex OF
	  int lindex=strApp.LastIndexOf(System.IO.Path.DirectorySeparatorChar);
	  strApp=strApp.Substring(0,lindex);
	  return strApp;
	}

    /*
    * This function writes the files and dirs in a properly xml response format on the root folder of each configured syncronization folder
    *
    */
    private void listTreeFiles()
		{
			try
			{
        //The path that is used to start browsing is
        //something like C:\Program Files\...
        String path = getAfsRootDir();
        
                //retrieve the list of directories to be omited in this listing
               ignoreConfiguredDirs = getIgnoreList();
               WriteTreeDirectory(path);
     }
     catch(System.Exception ex)
     {
       or.Logger.logEvent(ex.Message, action);
     }
    }
/*
 * This function filter the directories using the configured listing directories to be omitted
 */
private bool IsAllowDir(string Subdir)
{
  return Allow(Subdir, omitDirectoryList);  
}
/*
 * This function filter the files using the configured listing files to be omited
 */
 private bool IsAllowFile(string stFile)
 {
  return Allow(stFile, omitFileList);
 }
 /*
 * This function decides if file/directory is allowed to be listed
 */
 private bool Allow(string Text, string[] List)
 {
  bool ret = true;
  foreach(string Item in List)
  {
   if(Text.ToUpper().EndsWith(Item.ToUpper()))
   {
    ret = false;
    break;
   }
  }
  return ret;
 }
/*
 * This functions identifies if the folder and patch in path are ignored.
 */
 private bool IsIgnoredDir(string Directory)
 {
  bool respuesta = false;
  String strApp=getAfsRootDir();
  
  if (ignoreConfiguredDirs != null)
  {
    foreach(string Item in ignoreConfiguredDirs)
    {
      if((strApp + Item.Replace('\\', System.IO.Path.DirectorySeparatorChar)).Equals(Directory))
			{
			  respuesta = true;
        break;
			}
		}
    }
 return respuesta;
}

    /*
     * ThThis function does a substring of the absolute file path to write in the response 
     * only the protions of the path that match the app installation folder, so it is a"Relative" path
     */
    private string GetRelativeFilePath(string stFile)
    {
      string szrelativeRoot =  getAfsRootDir() + System.IO.Path.DirectorySeparatorChar;
      string relativePath =  stFile.Replace(szrelativeRoot, "");
      return  relativePath.Replace("\\","/");
    }

    /*
     * This recursive procedure reads all the fiels and recursively all the subdirectories and writes 
     * them to response
     */
    private void WriteTreeDirectory(string stDirectory)
    {
      if(stDirectory != null && stDirectory.Length > 0 && !IsIgnoredDir(stDirectory)) { 
        string[] stSubdirs = System.IO.Directory.GetDirectories(stDirectory);
        if (stSubdirs.Length > 0)
        {
          foreach(string stSubdir in stSubdirs)
          {
            if(IsAllowDir(stSubdir))
            {
              WriteTreeDirectory(stSubdir);
            }
          }
        }

        string[] stFiles = System.IO.Directory.GetFiles(stDirectory);
        foreach(string stFile in stFiles)
        {
          if(IsAllowFile(stFile))
          {
            Response.Write(GetRelativeFilePath(stFile) + "|");
          }
        }
      }
    }

    /*
     * This function reads the configuration file and finds the tag to read
     * in the [SYNC] section the ignoreDir directories to be omitted when doing reporting
     * they are separated by the ";" character
     */
    private string[] getIgnoreList()
    {
      string configPath=getAfsRootDir() + "\\bin\\SyncService.conf";
      RenlazaClassLibrary.Utils.IniReader iReader = new  RenlazaClassLibrary.Utils.IniReader(configPath);
      string[] respuesta = new string[]{};
      string listaDir = iReader.ReadValue("SYNC", "ignoreDir", "");
      if (listaDir.Length - 1 == listaDir.LastIndexOf(';') && listaDir.Length > 0)
        listaDir = listaDir.Remove(listaDir.LastIndexOf(';'), 1);
      
      if(listaDir.Length > 0)
        respuesta = listaDir.Split(';');
        
      return respuesta;
    }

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
	}
}
