namespace AFS.Metrix
{
    using System;
    using System.Web;
    using System.Web.SessionState;
    using System.Web.UI;
    using System.Web.UI.WebControls;
    using System.Web.UI.HtmlControls;
    using System.IO;

    using global::AFS.AFS;

    /// <summary>
    ///		Descripción breve de AFS.
    /// </summary>
    public class MetrixPage : System.Web.UI.Page
    {
    protected System.Web.UI.HtmlControls.HtmlInputFile FileName;

    private ORCHESTER or = new ORCHESTER();
    private String Action = "COUNTABLE SUPPORT";

    private void Page_Load(object sender, System.EventArgs e)
    {  
      // Si es un comando también se procesa por ahí.
      if (verifyVars())
      {
        or.Logger.logEvent("COMMAND : LIST FILES - " + Request.UserHostAddress, Action);
        listFiles();
        return;
      }

      // Si son los datos para cargar se atienden acá.
      if ( verifyUpload() )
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

      if ( !verifyUpload() )
      {
        or.Logger.logEvent("COMMAND : DELETE FILE - " + Request.UserHostAddress, Action);
        if (verifyFile())
          DeleteFile();
        return;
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

    private void listFiles()
    {
      if ( Request.Params.Get("EXT") != null )
        Response.Output.Write ( or.listExtFiles ( Server.MapPath(".") , Request.Params.Get("EXT") ) );
      else
        Response.Output.Write ( or.listFiles ( Server.MapPath(".") , "*" ) );
      or.Logger.logEvent("FILES LISTED",Action);

    } // End of listFiles

    private bool verifyUpload()
    {
      // Si no tiene la variable DEL,
      // entonces no es una petición de eliminación y debe ser una de subida.
      if ( Request.Params.Get("DEL") != null )
        return false;

      return true;     
    } // End of verifyUpload

    private bool verifyFile()
    {
      string sst = Request.Params.Get("SST");
      or.Logger.logEvent("Security String : " + (sst == null ? "NONE" : "RECEIVED"), Action);
      
      // Agregamos un flag para que el proceso se pueda ejecutar con c7 y se redireccione a countableSupport
      if (or.verifySecurityString(sst, "6")) return true; // Flag 6 - files delivery
      if (or.verifySecurityString(sst, "7")) return true;  // Flag 7 - countable support
      return false;
    } // End of verifyFile

    private void processFile()
    {
      if ( FileName.PostedFile != null )
      {
        try
        {
          or.Logger.logEvent(FileName.PostedFile.FileName, Action);
          HttpPostedFile fileUploadArchivo = FileName.PostedFile;
          int iLongitudFichero = fileUploadArchivo.ContentLength;
          if (iLongitudFichero > 0)
          {
            // Extraemos el fichero.
            Byte[] Buffer = new Byte[iLongitudFichero];
            fileUploadArchivo.InputStream.Read(Buffer, 0, iLongitudFichero);

            // Extraemos el nombre real del archivo
            String strFi_Nomb = System.IO.Path.GetFileName(fileUploadArchivo.FileName);
            WriteToFile(Server.MapPath(strFi_Nomb), ref Buffer);

            //if filename to delete then try delete it
            if ( FileName.PostedFile.FileName.ToUpper().Equals("UPLOADFILE.AFSTEST") ) 
              File.Delete(Server.MapPath(strFi_Nomb));

            if (or.isAValidExtension(strFi_Nomb))
              Response.Output.Write("True\n");
          }
        }
        catch ( Exception Ex )
        {
          or.Logger.logEvent(Ex.Message, Action);
        }
      } else if (Request.Files.Count > 0)
      {
          try
          {
              or.Logger.logEvent(Request.Files[0].FileName, Action);
              HttpPostedFile fileUploadArchivo = Request.Files[0];
              int iLongitudFichero = fileUploadArchivo.ContentLength;
              if (iLongitudFichero > 0)
              {
                  // Extraemos el fichero.
                  Byte[] Buffer = new Byte[iLongitudFichero];
                  fileUploadArchivo.InputStream.Read(Buffer, 0, iLongitudFichero);

                  // Extraemos el nombre real del archivo
                  String strFi_Nomb = System.IO.Path.GetFileName(fileUploadArchivo.FileName);
                  WriteToFile(Server.MapPath(strFi_Nomb), ref Buffer);

                  //if filename to delete then try delete it
                  if (Request.Files[0].FileName.ToUpper().Equals("UPLOADFILE.AFSTEST"))
                      File.Delete(Server.MapPath(strFi_Nomb));

                  if (or.isAValidExtension(strFi_Nomb))
                      Response.Output.Write("True\n");
              }
          }
          catch (Exception Ex)
          {
              or.Logger.logEvent(Ex.Message, Action);
          }
      }
    } // End of processFile

    private void DeleteFile()
    {
      string file = Request["FILE"];
      try
      {
            string path = string.Empty;
            if (!string.IsNullOrEmpty(file))
            {
                string baseFolder = Server.MapPath("~/Countable_Support");
                path = Path.Combine(baseFolder, file);
                string fullBase = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                if (!Path.GetFullPath(path).StartsWith(fullBase, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Invalid file path");
                FileManager.DeleteFile(path);
                classes.AFS_Controller.GetController().NewFileReport(@"Countable_Support\", file, true);
                or.Logger.logEvent(string.Format("DELETE FILE : {0} - SUCCESSFUL", file), Action);
                Response.Output.Write("TRUE\n");
            }
      }
      catch (Exception ex)
      {
        or.Logger.logEvent(string.Format("ERROR DELETING FILE : {0} - MESSAGE : {1}", file, ex.Message), Action);
        Response.Output.Write("FALSE\n");
      }
    } // End of DeleteFile

    private void WriteToFile(string strPath, ref Byte[] Buffer)
    {
      if (or.isAValidExtension(strPath))
      {
        // Aperturamos la secuencia de archivo.
        using (FileStream Secu_Archi = new FileStream(strPath, FileMode.Create))
        {
          Secu_Archi.Write(Buffer, 0, Buffer.Length);
          Secu_Archi.Close();
        }

        string nameFileUploaded = Request.Files[0].FileName;
        classes.AFS_Controller.GetController().NewFileReport(@"Countable_Support\", nameFileUploaded, false);

        or.Logger.logEvent("FILE UPLOADED : " + strPath + " - " + Request.UserHostAddress, Action);
      }
      else
      {
        or.Logger.logEvent("FILE EXTENSION DENIED : " + strPath + " - " + Request.UserHostAddress, Action);
      }
    } // End of WriteToFile
    #endregion
  }
}
