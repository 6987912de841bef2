namespace PIC32.USBUpgrade
{
	partial class MainForm
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.SerialPort = new System.IO.Ports.SerialPort(this.components);
			this.lblPorta = new System.Windows.Forms.Label();
			this.cmbPorta = new System.Windows.Forms.ComboBox();
			this.btnAvvia = new System.Windows.Forms.Button();
			this.lblStato = new System.Windows.Forms.Label();
			this.progressBar = new System.Windows.Forms.ProgressBar();
			this.SuspendLayout();
			// 
			// lblPorta
			// 
			this.lblPorta.AutoSize = true;
			this.lblPorta.Location = new System.Drawing.Point(12, 15);
			this.lblPorta.Name = "lblPorta";
			this.lblPorta.Text = "Porta:";
			// 
			// cmbPorta
			// 
			this.cmbPorta.Location = new System.Drawing.Point(60, 12);
			this.cmbPorta.Name = "cmbPorta";
			this.cmbPorta.Size = new System.Drawing.Size(200, 21);
			this.cmbPorta.TabIndex = 0;
			// 
			// btnAvvia
			// 
			this.btnAvvia.Location = new System.Drawing.Point(270, 10);
			this.btnAvvia.Name = "btnAvvia";
			this.btnAvvia.Size = new System.Drawing.Size(100, 25);
			this.btnAvvia.TabIndex = 1;
			this.btnAvvia.Text = "Avvia";
			this.btnAvvia.Click += new System.EventHandler(this.btnAvvia_Click);
			// 
			// lblStato
			// 
			this.lblStato.Location = new System.Drawing.Point(12, 45);
			this.lblStato.Name = "lblStato";
			this.lblStato.Size = new System.Drawing.Size(358, 40);
			// 
			// progressBar
			// 
			this.progressBar.Location = new System.Drawing.Point(12, 90);
			this.progressBar.Name = "progressBar";
			this.progressBar.Size = new System.Drawing.Size(358, 20);
			this.progressBar.Visible = false;
			// 
			// MainForm
			// 
			this.ClientSize = new System.Drawing.Size(382, 122);
			this.Controls.Add(this.lblPorta);
			this.Controls.Add(this.cmbPorta);
			this.Controls.Add(this.btnAvvia);
			this.Controls.Add(this.lblStato);
			this.Controls.Add(this.progressBar);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.Name = "MainForm";
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion

		public System.IO.Ports.SerialPort SerialPort;
		private System.Windows.Forms.Label lblPorta;
		private System.Windows.Forms.ComboBox cmbPorta;
		private System.Windows.Forms.Button btnAvvia;
		private System.Windows.Forms.Label lblStato;
		private System.Windows.Forms.ProgressBar progressBar;
	}
}
