/*
 * An About dialog built entirely in its constructor: a label with the product name and an OK
 * button on a fixed, non-resizable window centred on the screen.
 */
using System;
using System.Windows.Forms;

namespace AFSSyncController
{
	/// <summary>
	/// About window of the controller: product name and OK.
	/// </summary>
	public class About : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label lblProduct;
		private System.Windows.Forms.Button btnOk;

		public About()
		{
			this.lblProduct = new System.Windows.Forms.Label();
			this.btnOk = new System.Windows.Forms.Button();
			this.lblProduct.Location = new System.Drawing.Point(16, 16);
			this.lblProduct.Size = new System.Drawing.Size(288, 48);
			this.lblProduct.Text = "Renlaza File Server Synchronization Controller";
			this.btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnOk.Location = new System.Drawing.Point(120, 72);
			this.btnOk.Size = new System.Drawing.Size(80, 24);
			this.btnOk.Text = "OK";
			this.btnOk.Click += new System.EventHandler(this.btnOk_Click);
			// Enter presses OK, and because of the button's DialogResult, a ShowDialog call
			// returns OK.
			this.AcceptButton = this.btnOk;
			this.ClientSize = new System.Drawing.Size(320, 108);
			this.Controls.Add(this.lblProduct);
			this.Controls.Add(this.btnOk);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "About AFS Sync Controller";
		}

		private void btnOk_Click(object sender, System.EventArgs e)
		{
			// Closing here also shuts the window when it is shown with Show, where the button's
			// DialogResult alone does not close it.
			this.Close();
		}
	}
}
