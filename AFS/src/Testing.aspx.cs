/*
 * Answers connection test queries. Page_Load writes the result of one static ORCHESTER test
 * method, chosen by which query key is present, followed by a newline. Five buttons show the same
 * results through MessageBox.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using RenlazaClassLibrary.Web;

namespace AFS
{
	public class ConnectionTestPage : System.Web.UI.Page
	{
		protected System.Web.UI.WebControls.Button Button2;
		protected System.Web.UI.WebControls.Button Button3;
		protected System.Web.UI.WebControls.Button Button4;
		protected System.Web.UI.WebControls.Button Button5;
		protected System.Web.UI.WebControls.Button Button1;

		private void Page_Load(object sender, System.EventArgs e)
		{
			// Keys are checked in the order CONNECTED, GETSERVER, GETDB, GETENGINE, SAVELOGS; only
			// the first one present is answered, and a request with none of them writes nothing.
			if(this.Request.Params.Get("CONNECTED") != null)
			{
				Response.Output.Write(global::AFS.AFS.ORCHESTER.testIsConnected().ToString() + "\n");
			}
			else if(this.Request.Params.Get("GETSERVER") != null)
			{
				Response.Output.Write(global::AFS.AFS.ORCHESTER.testGetConfiguredServer().ToString() + "\n");
			}
			else if(this.Request.Params.Get("GETDB") != null)
			{
				Response.Output.Write(global::AFS.AFS.ORCHESTER.testGetConfiguredDataBase().ToString() + "\n");
			}
			else if(this.Request.Params.Get("GETENGINE") != null)
			{
				Response.Output.Write(global::AFS.AFS.ORCHESTER.testGetConfiguredEngine().ToString() + "\n");
			}
			else if(this.Request.Params.Get("SAVELOGS") != null)
			{
				Response.Output.Write(global::AFS.AFS.ORCHESTER.testCanSaveLogs().ToString() + "\n");
			}
		}

		#region Web Form Designer generated code
		/// <summary>
		/// InitializeComponent attaches the five button handlers and Page_Load before base.OnInit
		/// runs.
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
			this.Button1.Click += new System.EventHandler(this.Button1_Click);
			this.Button2.Click += new System.EventHandler(this.Button2_Click);
			this.Button3.Click += new System.EventHandler(this.Button3_Click);
			this.Button4.Click += new System.EventHandler(this.Button4_Click);
			this.Button5.Click += new System.EventHandler(this.Button5_Click);
			this.Load += new System.EventHandler(this.Page_Load);

		}
		#endregion

		/// <summary>
		/// Button1 to Button5 follow the query keys in the same order: connection, server,
		/// database, engine and log saving.
		/// </summary>
		private void Button1_Click(object sender, System.EventArgs e)
		{
			MessageBox.Show(global::AFS.AFS.ORCHESTER.testIsConnected().ToString());
		}

		private void Button2_Click(object sender, System.EventArgs e)
		{
			MessageBox.Show(global::AFS.AFS.ORCHESTER.testGetConfiguredServer());		
		}

		private void Button3_Click(object sender, System.EventArgs e)
		{
			MessageBox.Show(global::AFS.AFS.ORCHESTER.testGetConfiguredDataBase());
		}

		private void Button4_Click(object sender, System.EventArgs e)
		{
			MessageBox.Show(global::AFS.AFS.ORCHESTER.testGetConfiguredEngine());
		}

		private void Button5_Click(object sender, System.EventArgs e)
		{
			MessageBox.Show(global::AFS.AFS.ORCHESTER.testCanSaveLogs().ToString());
		}

			
	}
}
