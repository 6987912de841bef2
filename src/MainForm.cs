/*
 * Lets the user pick a serial port, then hands the port name and the bundled data image to a
 * Programmer and shows its outcome under the status text. The constructor fills the port list and
 * subscribes to OnProgramming. Each click sets SerialPort.PortName, Buffer and ResetMessaggi
 * before calling DataProgramming, and the button stays disabled until the handler re-enables it.
 */
using System;
using System.IO.Ports;
using System.Windows.Forms;

namespace PIC32.USBUpgrade
{
	/// <summary>
	/// The main window: picks the port and starts the upgrade of the data. Programmer reaches
	/// SerialPort and the status methods below, which it calls through Invoke.
	/// </summary>
	public partial class MainForm : Form
	{
		/// <summary>
		/// Created once and reused for every run, so Buffer and ResetMessaggi are set again before
		/// each DataProgramming call.
		/// </summary>
		internal Programmer programmer;

		public MainForm()
		{
			InitializeComponent();
			this.Text = Properties.Resources.Nome + " " + Properties.Resources.Versione;
			cmbPorta.Items.AddRange(SerialPort.GetPortNames());
			programmer = new Programmer(this);
			programmer.OnProgramming += new ProgEventHandler(this.programmer_OnProgramming);
		}

		public void SetText(String strParam)
		{
			lblStato.Text = strParam;
		}

		public void AddText(String strParam)
		{
			lblStato.Text += strParam;
		}

		public void SetVisible(Boolean bParam)
		{
			progressBar.Visible = bParam;
		}

		public void SetMaxValue(Int32 iParam)
		{
			progressBar.Maximum = iParam;
		}

		public void SetValue(Int32 iParam)
		{
			progressBar.Value = iParam;
		}

		public void IncValue()
		{
			progressBar.Increment(1);
		}

		private void btnAvvia_Click(object sender, EventArgs e)
		{
			String port = cmbPorta.Text.Trim();
			// Empty or whitespace-only text stops here without touching the port, and the button
			// stays enabled.
			if (port.Length == 0)
			{
				SetText("Selezionare una porta.");
				return;
			}
			SerialPort.PortName = port;
			programmer.Buffer = Properties.Resources.Data;
			// Boolean.Parse throws FormatException unless the resource reads true or false,
			// ignoring case and surrounding spaces.
			programmer.ResetMessaggi = Boolean.Parse(Properties.Resources.ResetMessaggi);
			// Re-enabled only in programmer_OnProgramming, so the button can't start a second run
			// before a result arrives.
			btnAvvia.Enabled = false;
			programmer.DataProgramming();
		}

		/// <summary>
		/// Raised on Programmer's worker thread, so it marshals itself to the UI thread.
		/// </summary>
		private void programmer_OnProgramming(Object sender, ProgEventArgs e)
		{
			if (InvokeRequired)
			{
				Invoke(new ProgEventHandler(this.programmer_OnProgramming), sender, e);
				return;
			}
			// A result type missing from the switch leaves this empty, so only the line break is
			// appended.
			String result = "";
			switch (e.TypeResult)
			{
				case TYPE_RESULT.Ok: result = "Aggiornamento completato!"; break;
				case TYPE_RESULT.PortError: result = "Errore: impossibile aprire la porta."; break;
				case TYPE_RESULT.TimeoutError: result = "Errore: la scheda non risponde."; break;
				case TYPE_RESULT.Error: result = "Errore: dati non validi o verifica fallita."; break;
				case TYPE_RESULT.DeviceError: result = "Errore del dispositivo."; break;
			}
			AddText(Environment.NewLine + result);
			SetVisible(false);
			btnAvvia.Enabled = true;
		}
	}
}
