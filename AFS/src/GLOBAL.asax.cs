/*
 * Application lifecycle hooks. On construction the application builds the config reader and the
 * logger. At startup it prunes old subfolders of the Files_Delivery area. It also strips the
 * Server header from responses and logs unhandled errors.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;

namespace AFS
{
    using System;
    using System.Collections.Generic;
    using System.ServiceProcess;
    using System.Configuration.Install;
    using System.ComponentModel;
    using System.Timers;

    using global::AFS.AFS;

  /// <summary>
  /// Descripción breve de Global.
  /// </summary>
  public class Global : System.Web.HttpApplication
  {
    private System.ComponentModel.IContainer components;

    public String StrConn;
    private RenlazaClassLibrary.Utils.DbConfReader conf;
    private RenlazaClassLibrary.Utils.EventLogger Logger = new RenlazaClassLibrary.Utils.EventLogger(WebAppConfiguration.getLogsDir());

    public Global()
    {
      InitializeComponent();

      try
      {
        // Any exception here is swallowed and conf stays null.
        conf = new RenlazaClassLibrary.Utils.DbConfReader(WebAppConfiguration.getAppDir());
      }
      catch ( Exception ) {}
    }	
		
    protected void Application_Start(Object sender, EventArgs e)
    {
      try
      {
        // Debe usarse este tipo de llamada, ya que, cuando se llama desde el servicio
        // no siempre se tiene el HttpContext Actual.
        String path = System.Web.HttpContext.Current.Server.MapPath("/afs/Files_Delivery/");
        // Subfolders last written one day or more ago are removed, except those protected by
        // FileManager's deny list; any failure, including a missing HttpContext, is ignored.
        FileManager.deleteOlderFiles(path, 1.0);
      }
      catch (Exception)
      { }
    }
 
    protected void Session_Start(Object sender, EventArgs e)
    {}

    protected void Application_BeginRequest(Object sender, EventArgs e)
    {
    }
 
    protected void Application_PreSendRequestHeaders()
    {
      // Each null check guards the next step, and the Server header is removed only if it exists
      // before headers are sent.
      if (Response != null && Response.Headers != null && Response.Headers.Get("Server") != null)
      {
        Response.Headers.Remove("Server");
      }
    }

    protected void Application_EndRequest(Object sender, EventArgs e)
    {}

    protected void Application_AuthenticateRequest(Object sender, EventArgs e)
    {}

    protected void Application_Error(Object sender, EventArgs e)
    { 
      String action = "AFS0000000000000000";
      // Logs only the message of the last server error, under a fixed action code.
      Logger.logEvent(Server.GetLastError().Message,action);
    }

    protected void Session_End(Object sender, EventArgs e)
    {}

    protected void Application_End(Object sender, EventArgs e)
    {}

    #region Web Form Designer generated code
    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {    
      this.components = new System.ComponentModel.Container();
    }

    #endregion
  }
}
