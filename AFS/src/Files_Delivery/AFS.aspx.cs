/*
 * Serves one ASPX endpoint that dispatches on request parameters to list files, accept uploads,
 * start an external join process or delete folders, and answers the client with short "TRUE",
 * "True" or "FALSE" lines. Page_Load tests each command in a fixed order and handles only the
 * first match. An upload goes from the posted file into a byte buffer and through WriteToFile,
 * which filters by extension and records a report. The stored file then gets an MD5 check against
 * the HASH parameter. Paths built from request values under the page folder or the ASDLogs folder
 * are checked with IsInsideFolder before the disk is touched.
 */
namespace AFS.Files_Delivery
{
  using System;
  using System.Web;
  using System.Web.SessionState;
  using System.Web.UI;
  using System.Web.UI.WebControls;
  using System.Web.UI.HtmlControls;
  using System.IO;
  using System.Reflection;
  using System.Diagnostics;

  using global::AFS.AFS;

  /// <summary>
  ///		Descripción breve de AFS.
  /// </summary>
  public class FilesDeliveryPage : System.Web.UI.Page
  {
    protected System.Web.UI.HtmlControls.HtmlInputFile FileName;

    /// <summary>
    /// Shared helper for logging, security-string checks, listing and extension filtering; each
    /// page instance creates its own.
    /// </summary>
    private ORCHESTER or = new ORCHESTER();
    /// <summary>
    /// Name handed to NewFileReport; processFile and DeleteFolder assign it before WriteToFile or
    /// the report call reads it.
    /// </summary>
    string FileNameAFS = string.Empty;
    /// <summary>
    /// Label attached to every log entry written by this page.
    /// </summary>
    private String Action = "FILES DELIVERY";

    private void Page_Load(object sender, System.EventArgs e)
    {
      // Only the join branch uses this value, which it forwards to the external process.
      string totalURL = or.getTotalUrl(Request);

      // Si es un comando también se procesa por ahí.
      if (verifyVars())
      {
        or.Logger.logEvent("COMMAND : LIST FILES - " + Request.UserHostAddress, Action);
        listFiles();
        return;
      }

      // Si son los datos para cargar se atienden acá.
      if (VerifyUploadFile())
      {
        // This branch must stay ahead of verifyUpload: a request with UPLOAD=TRUE, SST and HASH
        // satisfies both checks.
        or.Logger.logEvent("COMMAND : STARTING FILE UPLOAD - FROM : " + Request.UserHostAddress, Action);

        if (verifyFile())
        {
          or.Logger.logEvent("SECURITY CODE VERIFIED - REQUEST FROM : " + Request.UserHostAddress, Action);
          ProcessUploadFile();
        }
        else
        {
          or.Logger.logEvent("UPLOAD INVALID. DIFFERENT SECURITY CODE - REQUEST FROM :" + Request.UserHostAddress + " DATETIME:  " + DateTime.Now.ToString(), Action);
        }
        return;
      }

      // Si son los datos a cargar se atienden
      if (verifyUpload())
      {
        or.Logger.logEvent("COMMAND : UPLOAD FILE - " + Request.UserHostAddress, Action);
        // Reached when SST or X is present together with HASH; with X alone verifyFile passes, and
        // processFile compares the X value later.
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

      // Si son para juntar los datos
      if (verifyJoin())
      {
        String tpl = Request.Params.Get("TPL");
        // The folder name comes from cutting the last extension plus one more character, then the
        // next extension: "data.zip.tpl" gives "data.zi", then "data". A name with fewer than two
        // dots makes Substring throw here.
        String targ = tpl.Substring(0, tpl.LastIndexOf(".") - 1);
        targ = targ.Substring(0, targ.LastIndexOf("."));

        or.Logger.logEvent("COMMAND : JOIN - " + Request.UserHostAddress, Action);
        String fileTPL = Server.MapPath(".") + "\\" + targ + "\\" + tpl;
        or.Logger.logEvent("TPL FILE : " + fileTPL, Action);
        // The output path is the template path without its last extension, e.g. "data\data.zip"
        // for "data.zip.tpl".
        String file = Server.MapPath(".") + "\\" + targ + "\\" + tpl.Substring(0, tpl.LastIndexOf("."));
        or.Logger.logEvent("JOIN : " + file, Action);
        // TPL comes straight from the request, so both built paths must stay inside the page
        // folder and SST must pass flag "8"; a failure ends the request with only a log entry.
        if (!or.verifySecurityString(Request.Params.Get("SST"), "8") || !IsInsideFolder(Server.MapPath("."), fileTPL) || !IsInsideFolder(Server.MapPath("."), file))
        {
          or.Logger.logEvent("INVALID JOIN FROM " + Request.UserHostAddress, Action);
          return;
        }

        String process = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath);
        // Drops the last four characters of the assembly's folder, e.g. "C:\site\bin" becomes
        // "C:\site", and expects the splitter executable there.
        process = process.Substring(0, process.Length - 4) + "\\RenlazaSplitterNET.exe";
        or.Logger.logEvent("PROCESS : " + process + " ARGUMENTS : \"" + fileTPL + "\" \"" + file + "\"", Action);

        or.Logger.logEvent(process + " " + fileTPL + "," + file, Action);
        GC.Collect();

        // Template path, output path and request URL are joined with commas, stripped of double
        // quotes and wrapped in one pair of quotes, so the process receives them as a single
        // argument; Process.Start does not wait for it to finish.
        Process.Start(process, "\"" + (fileTPL + "," + file + "," + totalURL).Replace("\"", "") + "\"");

        or.Logger.logEvent("SPLIT FILE : " + file, Action);

        return;
      }

      // Hash-guarded delete: needs FILE, DIR and HASH; DeleteFolder then works from DIR unless
      // PATH is also given.
      if (verifyDelFolder())
      {
        DeleteFolder();
        return;
      }

      // Delete under ASDLogs: requires DEL=TRUE and PATH, and acts only if SST passes flag "8";
      // otherwise nothing is written to the response.
      if (VerifyDeletePath())
      {
        or.Logger.logEvent("COMMAND : STARTING FOLDER REMOVE - FROM : " + Request.UserHostAddress, Action);

        if (or.verifySecurityString(Request["SST"], "8"))
        {
          or.Logger.logEvent("FOLDER VERIFIED - REQUEST FROM : " + Request.UserHostAddress, Action);

          DeleteFolder();
        }
      }
    }


    #region Código generado por el Diseñador de Web Forms
    override protected void OnInit(EventArgs e)
    {
      //
      // CODEGEN: esta llamada es requerida por el Diseñador de Web Forms ASP.NET.
      //
      InitializeComponent();
      base.OnInit(e);
    }
    
    /// <summary>
    /// Método necesario para admitir el Diseñador. No se puede modificar
    /// el contenido del método con el editor de código.
    /// </summary>
    private void InitializeComponent()
    {    
      this.Load += new System.EventHandler(this.Page_Load);
    }
    #endregion

    #region Data Management
    private bool verifyVars()
    {
      if ( Request.Params.Get("LIST") == null )  return false;

      return true;     
    } // End of verifyVars

    /// <summary>
    /// Writes the listing to the response, filtered by EXT when it is given, otherwise through
    /// listFilesMySoftware over the page folder.
    /// </summary>
    private void listFiles()
    {
      if (Request.Params.Get("EXT") != null )
      {
        // Only list files of EXT type
        Response.Output.Write(or.listExtFiles(Server.MapPath("."), Request.Params.Get("EXT")));
      }
      else
      {
        // Listing only local disk files
        Response.Output.Write(or.listFilesMySoftware(Server.MapPath(".")));
      }

      or.Logger.logEvent("FILES LISTED", Action);
    } // End of listFiles

    private bool VerifyUploadFile()
    {
      // The comparison is case-sensitive, so UPLOAD must be exactly "TRUE".
      return Request["UPLOAD"] == "TRUE" && Request["PATH"] != null && Request["SST"] != null;
    }

    private bool VerifyDeletePath()
    {
      return Request["DEL"] == "TRUE" && Request["PATH"] != null;
    }

    /// <summary>
    /// Requires HASH plus either SST or X; the security string itself is checked later, in
    /// verifyFile.
    /// </summary>
    private bool verifyUpload()
    {
      // Si la variable SST es nuvl
      // entonces no es una petición de subida de archivos desde el FilesDeliveryClient en Cliente
      if (Request.Params.Get("SST") == null && Request.Params.Get("X") == null)
          return false;

      if (Request.Params.Get("HASH") == null )
          return false;

      return true;     
    } // End of verifyUpload

    private bool verifyJoin()
    {
      if ( Request.Params.Get("JOIN") == null ) return false;
      if ( Request.Params.Get("TPL")  == null ) return false;
      return true;
    } // End of verifyJoin

    /// <summary>
    /// SST takes precedence: when present it must pass flag "8" and X is ignored; a non-null X
    /// succeeds only when SST is absent.
    /// </summary>
    private bool verifyFile()
    {
      string sst = Request.Params.Get("SST");
      string x = Request.Params.Get("X");
      
      if (sst != null)
      {
          or.Logger.logEvent("SECURITY STRING : RECEIVED", Action);

          if (or.verifySecurityString(sst, "8"))
          {
              return true;
          }
      }
      else if (x != null)
      {
          return true;
      }

      return false;
    } // End of verifyFile

    private bool verifyDelFolder()
    {
        string file = Request["FILE"];
        string dir = Request["DIR"];
        string hash = Request["HASH"];

        if (file == null)
            return false;

        if (dir == null)
            return false;

        if (hash == null)
            return false;

        // FILE is hashed with GetMD5String and compared with HASH case-insensitively; a missing
        // parameter or a mismatch lets Page_Load fall through to its next check.
        string hashCode = classes.AFS_Controller.GetController().GetMD5String(file);

        // Si el hash es diferente, no realiza la eliminación del archivo.
        if (!hashCode.ToUpper().Equals(hash.ToUpper()))
        {
            or.Logger.logEvent(String.Format("El hash del archivo {0} ({1}) no coincide con el generado ({2}) ", file, hash, hashCode), Action);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Two modes: with PATH the target is PATH under Files_Delivery/ASDLogs and the report folder
    /// gets an "ASDLogs\" suffix; otherwise DIR is mapped relative to the page and checked against
    /// the page folder.
    /// </summary>
    private void DeleteFolder()
    {
      string dir = "";
      string deletePath = string.Empty;
      string subFolder = string.Empty;

      string baseFolder;

      if (Request["PATH"] != null)
      {
          baseFolder = Server.MapPath("~/Files_Delivery/ASDLogs");
          deletePath = Path.Combine(baseFolder,Request["PATH"]);
          FileNameAFS = Request["PATH"];
          subFolder = @"ASDLogs\";
      }
      else
      {
          dir = Request["DIR"];
          FileNameAFS = Request["DIR"];
          baseFolder = Server.MapPath(".");
          deletePath = Server.MapPath(dir);
      }

      try
      {
        // A rejected target throws into the catch below, so the client receives "FALSE\n".
        if (!IsInsideFolder(baseFolder, deletePath))
          throw new InvalidOperationException("Invalid folder path");

        // deleteDirectory ignores missing folders and swallows its own errors, so "TRUE" is
        // written whenever the path check passes.
        FileManager.deleteDirectory(deletePath);
        classes.AFS_Controller.GetController().NewFileReport(@"Files_Delivery\" + subFolder, FileNameAFS, true);
        or.Logger.logEvent(String.Format("DELETE FOLDER : {0} - SUCCESSFUL", deletePath) , Action);
        Response.Output.Write("TRUE\n");
      }
      catch (Exception ex)
      {
        or.Logger.logEvent(String.Format("DELETE FOLDER : {0} - ERROR : {1}", deletePath, ex.Message) , Action);
        Response.Output.Write("FALSE\n");
      }
    } // End of DeleteFolder

    /// <summary>
    /// GetFullPath resolves ".." segments before the comparison. The base gets exactly one trailing
    /// separator, so "C:\logs" does not admit "C:\logs2\x". The base folder itself fails because
    /// its trimmed path lacks that separator.
    /// </summary>
    private static bool IsInsideFolder(string baseFolder, string path)
    {
      string fullBase = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
      string fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
      return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
    }



    /// <summary>
    /// Handles UPLOAD=TRUE requests: the first posted file is stored as PATH\name under
    /// Files_Delivery/ASDLogs, PATH is created if needed, and the file is kept only if its MD5
    /// matches HASH.
    /// </summary>
    private void ProcessUploadFile()
    {
        try
        {
            if (Request.Files.Count > 0)
            {
                HttpPostedFile fileUploadArchivo = Request.Files[0];
                // GetFileName drops any client-side directory part, so only the bare name is
                // combined into the path.
                String strFi_Nomb = System.IO.Path.GetFileName(fileUploadArchivo.FileName);

                string logsFolder = Server.MapPath("~/Files_Delivery/ASDLogs");
                string folderPath = System.IO.Path.Combine(logsFolder, Request["PATH"]);
                // The check runs before anything is read or created, so a PATH whose ".." segments
                // leave ASDLogs produces "FALSE\n" through the catch.
                if (!IsInsideFolder(logsFolder, Path.Combine(folderPath, strFi_Nomb)))
                    throw new InvalidOperationException("Invalid file path");
                int iLongitudFichero = fileUploadArchivo.ContentLength;

                or.Logger.logEvent("FILE : " + fileUploadArchivo.FileName, Action); 

                // A zero-length upload is only logged, and no response line is written.
                if (iLongitudFichero > 0)
                {
                    // Extraemos el fichero.
                    Byte[] Buffer = new Byte[iLongitudFichero];
                    fileUploadArchivo.InputStream.Read(Buffer, 0, iLongitudFichero);
 
                    if (!Directory.Exists(folderPath))
                    {
                        Directory.CreateDirectory(folderPath);
                        or.Logger.logEvent("PATH CREATED : " + folderPath, Action);
                    }
                    
                    folderPath = Path.Combine(folderPath,strFi_Nomb);

                    or.Logger.logEvent("FILE PATH : " + folderPath, Action); 

                    WriteToFile(folderPath, ref Buffer);

                    string hashCode = classes.AFS_Controller.GetController().GetMD5FileString(folderPath);

                    // The computed hash is upper-cased but HASH is compared as sent, so the client
                    // must send it in upper case.
                    if (hashCode.ToUpper().Equals(Request["HASH"]))
                    {
                        Response.Output.Write("TRUE\n");
                    }
                    else
                    {
                        or.Logger.logEvent(String.Format("DIFFERENT HASH CODE - FILE: {0} - Hash[Local File]: {1}; Hash[AFS]: {2}", strFi_Nomb, Request["HASH"], hashCode), Action);
                        // On a mismatch the stored file is removed; WriteLine adds a line break
                        // after "FALSE\n".
                        File.Delete(folderPath);
                        Response.Output.WriteLine("FALSE\n");
                    }
                }
                else
                {
                    or.Logger.logEvent("FILE EMPTY", Action); 
                }
            }
            else
            {
                or.Logger.logEvent("FILE INVALID", Action);
            }
        }
        catch (Exception ex)
        {
            or.Logger.logEvent("FILE PROCESSING ERROR : " + ex.Message, Action);
            Response.Output.Write("FALSE\n");
        }
    }

    /// <summary>
    /// Stores an upload taken from the FileName input control or, when that is absent, from the
    /// first entry of Request.Files; both branches apply the same steps.
    /// </summary>
    private void processFile()
    {
      if ( FileName.PostedFile != null )
      {
        try
        {
          or.Logger.logEvent(FileName.PostedFile.FileName,Action);
          HttpPostedFile fileUploadArchivo = FileName.PostedFile;
          int iLongitudFichero = fileUploadArchivo.ContentLength;
          if ( iLongitudFichero > 0 )
          {
            // The upload is accepted if X equals the value GetHashCode derives from the content
            // length, or if SST is present (verifyFile has already checked it with flag "8").
            string x = classes.AFS_Controller.GetController().GetHashCode(iLongitudFichero);

            or.Logger.logEvent("Calculated X : "+x, "00000");

            string userX = Request.Params.Get("X");

            // A missing X becomes "-1", so Equals is never called on null.
            if (userX == null)
                userX = "-1";

            if (userX.Equals(x) || Request.Params.Get("SST") != null)
            {
               // Extraemos el fichero.
              Byte[] Buffer = new Byte[iLongitudFichero];
              fileUploadArchivo.InputStream.Read(Buffer, 0, iLongitudFichero);

              // Extraemos el nombre real del archivo
              String strFi_Nomb = System.IO.Path.GetFileName(fileUploadArchivo.FileName);

              FileNameAFS = strFi_Nomb;

              // .EXE and .AFSTEST files go straight into the page folder; a name without a dot
              // makes Substring throw, and the catch only logs it.
              if (strFi_Nomb.Substring(strFi_Nomb.LastIndexOf(".")).ToUpper().Equals(".EXE"))
              {
                  strFi_Nomb = Server.MapPath(strFi_Nomb);
              }
              else if (strFi_Nomb.Substring(strFi_Nomb.LastIndexOf(".")).ToUpper().Equals(".AFSTEST"))
              {
                  strFi_Nomb = Server.MapPath(strFi_Nomb);
              }
              else
              {
                  // Other files go into a folder named by cutting the last two extensions:
                  // "data.zip.001" gives "data.zi", then "data", so the file lands in the page
                  // folder's "data\data.zip.001".
                  String target = strFi_Nomb.Substring(0, strFi_Nomb.LastIndexOf(".") - 1);
                  target = target.Substring(0, target.LastIndexOf("."));

                  target = Server.MapPath(".") + "\\" + target;

                  // Si el directorio no existe, lo crea
                  if (!Directory.Exists(target))
                  {
                      Directory.CreateDirectory(target);
                      or.Logger.logEvent("CREATING DIR : " + target, Action);
                  }

                  strFi_Nomb = target + "\\" + strFi_Nomb;
              }
              
              or.Logger.logEvent("FILE PATH : " + strFi_Nomb, Action); 

              WriteToFile(strFi_Nomb, ref Buffer);

              string hashCode = classes.AFS_Controller.GetController().GetMD5FileString(strFi_Nomb);
              // The .AFSTEST file is deleted after hashing, so the round trip is verified without
              // keeping the file.
              if ( strFi_Nomb.Substring(strFi_Nomb.LastIndexOf(".")).ToUpper().Equals(".AFSTEST") )
                File.Delete(strFi_Nomb);
              
              // verifyUpload guarantees HASH is non-null; .EXE uploads report "True" whatever the
              // hash.
              if (Request.Params.Get("HASH").Equals(hashCode.ToUpper()) || strFi_Nomb.Substring(strFi_Nomb.LastIndexOf(".")).ToUpper().Equals(".EXE"))
              {
                  Response.Output.Write("True\n");
              }
              else
              {
                  or.Logger.logEvent(String.Format("El tamaño del archivo {0} no coincide: Hash[Local File]: {1}; Hash[AFS]: {2}", strFi_Nomb, Request.Params.Get("HASH"), hashCode), Action);
                  Response.Output.WriteLine("El tamaño de los archivos no coincide!!!!");
              }
            }
            else
            {
              // The rejection response includes the received length.
              Response.Output.Write("No subio!!! Tamanio : "+iLongitudFichero);
              or.Logger.logEvent("No subio!!! Tamanio : " + iLongitudFichero + " , X : " + x, "00000");
            }
          }
        }
        catch ( Exception Ex )
        {
          // Any exception is only logged, and the client receives no response line.
          or.Logger.logEvent(Ex.Message, Action);
        }
      } else if (Request.Files.Count > 0)
      {
          // Fallback branch repeating the steps above, with the destination built in ServerPath.
          try
          {
              or.Logger.logEvent(Request.Files[0].FileName, Action);
              HttpPostedFile fileUploadArchivo = Request.Files[0];
              int iLongitudFichero = fileUploadArchivo.ContentLength;
              if (iLongitudFichero > 0)
              {
                  string x = classes.AFS_Controller.GetController().GetHashCode(iLongitudFichero);

                  or.Logger.logEvent("Calculated X : " + x, "00000");

                  string userX = Request.Params.Get("X");

                  if (userX == null)
                      userX = "-1";

                  if (userX.Equals(x) || Request.Params.Get("SST") != null)
                  {

                      // Extraemos el fichero.
                      Byte[] Buffer = new Byte[iLongitudFichero];
                      fileUploadArchivo.InputStream.Read(Buffer, 0, iLongitudFichero);

                      // Extraemos el nombre real del archivo
                      String fileName = System.IO.Path.GetFileName(fileUploadArchivo.FileName);

                      FileNameAFS = fileName;
                      String ServerPath;

                      if (fileName.Substring(fileName.LastIndexOf(".")).ToUpper().Equals(".EXE"))
                      {
                          ServerPath = Server.MapPath(fileName);
                      }
                      else if (fileName.Substring(fileName.LastIndexOf(".")).ToUpper().Equals(".AFSTEST"))
                      {
                          ServerPath = Server.MapPath(fileName);
                      }
                      else
                      {
                          String target = fileName.Substring(0, fileName.LastIndexOf(".") - 1);
                          target = target.Substring(0, target.LastIndexOf("."));

                          target = Server.MapPath(".") + "\\" + target;

                          // Si el directorio no existe, lo crea
                          if (!Directory.Exists(target))
                          {
                              Directory.CreateDirectory(target);
                              or.Logger.logEvent("CREATING DIR : " + target, Action);
                          }

                          ServerPath = target + "\\" + fileName;
                      }

                      or.Logger.logEvent("FILE PATH : " + ServerPath, Action);

                      WriteToFile(ServerPath, ref Buffer);

                      string hashCode = classes.AFS_Controller.GetController().GetMD5FileString(ServerPath);

                      if (ServerPath.Substring(ServerPath.LastIndexOf(".")).ToUpper().Equals(".AFSTEST"))
                          File.Delete(ServerPath);

                      if (Request.Params.Get("HASH").Equals(hashCode.ToUpper()) || ServerPath.Substring(ServerPath.LastIndexOf(".")).ToUpper().Equals(".EXE"))
                      {
                          Response.Output.Write("True\n");
                      }
                      else
                      {
                          or.Logger.logEvent(String.Format("El tamaño del archivo {0} no coincide: Hash[Local File]: {1}; Hash[AFS]: {2}", ServerPath, Request.Params.Get("HASH"), hashCode), Action);
                          Response.Output.WriteLine("El tamaño de los archivos no coincide!!!!");
                      }
                  }
                  else
                  {
                      Response.Output.Write("No subio!!! Tamanio : " + iLongitudFichero);
                      or.Logger.logEvent("No subio!!! Tamanio : " + iLongitudFichero + " , X : " + x, "00000");
                  }
              }
          }
          catch (Exception Ex)
          {
              or.Logger.logEvent(Ex.Message, Action);
          }
      }
    } // End of processFile

    /// <summary>
    /// Writes the buffer only if isAValidExtension accepts the full path, and FileMode.Create
    /// overwrites any existing file. The report uses FileNameAFS, so callers must set it first. A
    /// denied extension is only logged, and callers go on to hash the path.
    /// </summary>
    private void WriteToFile(string strPath, ref Byte[] Buffer)
    {
      if ( or.isAValidExtension(strPath) )
      {
        // Aperturamos la secuencia de archivo.
        using (FileStream Secu_Archi = new FileStream(strPath, FileMode.Create))
        {
            Secu_Archi.Write(Buffer, 0, Buffer.Length);
            Secu_Archi.Close();
            or.Logger.logEvent("FILE UPLOADED : " + strPath + " - REQUEST FROM : " + Request.UserHostAddress, Action);
            classes.AFS_Controller.GetController().NewFileReport(@"Files_Delivery\", FileNameAFS, false);
        }
      }
      else
      {
          or.Logger.logEvent("FILE EXTENSION DENIED : " + strPath + " - " + Request.UserHostAddress, Action);
      }
    } // End of WriteToFile
    #endregion
  }
}
