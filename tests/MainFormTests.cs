/*
 * Integration tests that open the real form on an STA thread of its own and, for upgrade runs,
 * type the pseudo-terminal path of stubs/device.py in as the port name. Window records every
 * status text and polls for the outcome line; Board starts the script, collects the frames it
 * prints and can freeze, resume or end it with signals. Tests check the status texts, the outcome
 * message and, from the 01 frames, that each byte of the data image landed at its address.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using PIC32.USBUpgrade;
using Xunit;

/// <summary>
/// Drives the real MainForm on a UI thread of its own, recording each text of the status line.
/// </summary>
sealed class Window : IDisposable
{
	public MainForm Form;
	public readonly List<string> Texts = new List<string>();
	readonly Thread thread;

	public Window()
	{
		// The constructor blocks until Shown fires, so Form is assigned and its handle exists
		// before any Invoke.
		var shown = new ManualResetEvent(false);
		thread = new Thread(() =>
		{
			Form = new MainForm();
			Form.Shown += (s, e) => shown.Set();
			// Hooked before Application.Run so the first status text is not missed; Texts is
			// appended on the UI thread.
			Control("lblStato").TextChanged += (s, e) => { lock (Texts) Texts.Add(Control("lblStato").Text); };
			Application.Run(Form);
		});
		thread.SetApartmentState(ApartmentState.STA);
		thread.Start();
		Assert.True(shown.WaitOne(20000));
	}

	public Control Control(string name) { return Form.Controls.Find(name, true)[0]; }

	/// <summary>
	/// Runs f on the form's UI thread and waits for it; every control read or write from the test
	/// thread goes through here.
	/// </summary>
	public T Do<T>(Func<T> f) { return (T)Form.Invoke(f); }

	public void Click(string port)
	{
		Do(() => { Control("cmbPorta").Text = port; ((Button)Control("btnAvvia")).PerformClick(); return 0; });
	}

	/// <summary>Waits for the result line that the form appends on OnProgramming.</summary>
	public string Result()
	{
		// Polls every 100 ms for up to 300 tries, about 30 seconds; both the line break and a
		// re-enabled button are required, because the handler appends the text before it enables
		// the button.
		for (int i = 0; i < 300; i++, Thread.Sleep(100))
		{
			string text = Do(() => Control("lblStato").Text);
			if (text.Contains(Environment.NewLine) && Do(() => Control("btnAvvia").Enabled))
				return text.Substring(text.IndexOf(Environment.NewLine) + Environment.NewLine.Length);
		}
		throw new TimeoutException("no result line");
	}

	public void Dispose()
	{
		Do(() => { Form.Close(); return 0; });
		thread.Join();
	}
}

/// <summary>Runs stubs/device.py on a pseudo-terminal of its own and keeps the lines it prints.</summary>
sealed class Board : IDisposable
{
	public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "board-" + Guid.NewGuid().ToString("N"));
	public readonly List<string> Lines = new List<string>();
	readonly Process process;

	public Board()
	{
		string root = AppDomain.CurrentDomain.BaseDirectory;
		// Walks up from the test output folder until one holding stubs/device.py is found.
		while (!File.Exists(System.IO.Path.Combine(root, "stubs", "device.py")))
			root = Directory.GetParent(root).FullName;
		var ready = new ManualResetEvent(false);
		process = new Process { StartInfo = new ProcessStartInfo("python3", "\"" + System.IO.Path.Combine(root, "stubs", "device.py") + "\" " + Path)
			{ UseShellExecute = false, RedirectStandardOutput = true } };
		process.OutputDataReceived += (s, e) => { if (e.Data == null) return; lock (Lines) Lines.Add(e.Data); ready.Set(); };
		process.Start();
		process.BeginOutputReadLine();
		// Waits up to 10 seconds for the script's first printed line before any test uses Path.
		Assert.True(ready.WaitOne(10000));
	}

	/// <summary>
	/// Sends a signal by name through kill, e.g. STOP freezes the script so it no longer answers.
	/// </summary>
	public void Signal(string name) { Process.Start("kill", "-" + name + " " + process.Id).WaitForExit(); }

	public string[] Frames(string command)
	{
		// Frames are lines starting with the two-digit command and a space, e.g. 01 followed by
		// address and data in hex.
		lock (Lines) return Lines.Where(l => l.StartsWith(command + " ")).ToArray();
	}

	public void Dispose()
	{
		// CONT first so a board frozen by STOP can act on TERM.
		Signal("CONT");
		Signal("TERM");
		process.WaitForExit(5000);
	}
}

public class MainFormTests
{
	static readonly string[] Steps = { "Apertura porta...", "Inizio programmazione dati...", "Cancellazione messaggi audio...",
		"Programmazione dati in corso...", "Fine programmazione dati...", "Verifica dati in corso..." };

	[Fact]
	public void StartShowsTitleAndAsksForAPort()
	{
		using (var window = new Window())
		{
			Assert.Equal(PIC32.USBUpgrade.Properties.Resources.Nome + " " + PIC32.USBUpgrade.Properties.Resources.Versione,
				window.Do(() => window.Form.Text));
			window.Click("");
			Thread.Sleep(500);
			Assert.Equal("Selezionare una porta.", window.Do(() => window.Control("lblStato").Text));
			Assert.True(window.Do(() => window.Control("btnAvvia").Enabled));
		}
	}

	[Fact]
	public void UpgradeWritesEveryByteOfTheDataImage()
	{
		using (var board = new Board())
		using (var window = new Window())
		{
			window.Click(board.Path);
			Assert.Equal("Aggiornamento completato!", window.Result());
			foreach (string step in Steps)
				Assert.Contains(window.Texts, t => t.StartsWith(step) && t.EndsWith(" fatto!"));
			// Exactly one 06 frame is expected here; the test with ResetMessaggi false expects
			// none.
			Assert.Single(board.Frames("06"));

			var memory = new Dictionary<int, byte>();
			foreach (string line in board.Frames("01"))
			{
				string[] parts = line.Split(' ');
				// A frame 01 0010 AABB sets memory[16] to 0xAA and memory[17] to 0xBB.
				int address = Convert.ToInt32(parts[1], 16);
				for (int i = 0; i < parts[2].Length / 2; i++)
					memory[address + i] = Convert.ToByte(parts[2].Substring(2 * i, 2), 16);
			}
			byte[] data = PIC32.USBUpgrade.Properties.Resources.Data;
			for (int i = 0; i < 10; i++)
				Assert.Equal(data[i], memory[i]);
			for (int r = 10, length; r < data.Length; r += 6 + length)
			{
				// Each record after the ten header bytes is a 3-byte little-endian address, a
				// 3-byte little-endian length, then that many bytes; address bytes 00 30 00 give
				// 0x3000 + 3 = 12291, and the next record starts 6 + length further on.
				int address = data[r] + 256 * data[r + 1] + 65536 * data[r + 2] + 3;
				length = data[r + 3] + 256 * data[r + 4] + 65536 * data[r + 5];
				for (int i = 0; i < length; i++)
					Assert.True(memory.ContainsKey(address + i) && memory[address + i] == data[r + 6 + i], "byte " + i + " of the record at " + r);
			}
		}
	}

	[Fact]
	public void PortThatCannotBeOpenedIsAPortError()
	{
		using (var window = new Window())
		{
			window.Click(Path.Combine(Path.GetTempPath(), "no-such-port"));
			Assert.Equal("Errore: impossibile aprire la porta.", window.Result());
			Assert.Contains("Apertura porta... errore!", window.Texts);
		}
	}

	[Fact]
	public void BoardThatDoesNotAnswerIsATimeout()
	{
		using (var board = new Board())
		using (var window = new Window())
		{
			// Frozen before the click so the board never answers.
			board.Signal("STOP");
			window.Click(board.Path);
			Assert.Equal("Errore: la scheda non risponde.", window.Result());
		}
	}

	[Fact]
	public void BoardUnpluggedBeforeAStepEndsTheUpgradeWithAnError()
	{
		using (var board = new Board())
		using (var window = new Window())
		{
			window.Click(board.Path);
			while (!window.Do(() => window.Texts.Contains("Apertura porta... fatto!")))
				Thread.Sleep(10);
			// Ended once the port is open, so a later step fails and no Steps[2] text appears.
			board.Signal("TERM");
			Assert.Equal("Errore: dati non validi o verifica fallita.", window.Result());
			Assert.DoesNotContain(window.Texts, t => t.StartsWith(Steps[2]));
		}
	}

	/// <summary>Starts the form's own Programmer as the button does, with a Buffer of the test's.</summary>
	static string Program(Window window, Board board, byte[] buffer, bool resetMessaggi)
	{
		window.Do(() =>
		{
			// Mirrors btnAvvia_Click on the UI thread, but with the test's buffer and flag instead
			// of the resources.
			window.Form.SerialPort.PortName = board.Path;
			window.Form.programmer.Buffer = buffer;
			window.Form.programmer.ResetMessaggi = resetMessaggi;
			window.Form.programmer.DataProgramming();
			return 0;
		});
		return window.Result();
	}

	[Fact]
	public void RecordLengthThatOverrunsTheBufferIsAnError()
	{
		// Ten header bytes, then one record with address bytes 00 30 00 and length 100, followed
		// by only 4 data bytes.
		byte[] buffer = new byte[10].Concat(new byte[] { 0x00, 0x30, 0x00, 100, 0, 0, 1, 2, 3, 4 }).ToArray();
		using (var board = new Board())
		using (var window = new Window())
			Assert.Equal("Errore: dati non validi o verifica fallita.", Program(window, board, buffer, true));
	}

	[Fact]
	public void WithoutResetMessaggiNoEraseReachesTheBoard()
	{
		using (var board = new Board())
		using (var window = new Window())
		{
			Assert.Equal("Aggiornamento completato!", Program(window, board, PIC32.USBUpgrade.Properties.Resources.Data, false));
			Assert.Empty(board.Frames("06"));
			Assert.NotEmpty(board.Frames("01"));
		}
	}
}
