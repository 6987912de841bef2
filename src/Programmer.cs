/*
 * Sends a data image to a device over the form's serial port on a background thread, then reads it
 * back to verify it. DataProgramming starts MessageProgramming, which opens the port at 115200
 * baud and runs InitMessage, EraseMessage, ProgrammingMessage, EndMessage and VerifyMessage in
 * that order, stopping at the first that returns false. Each step sends a frame through WriteComm,
 * then polls the port while iStato stays WaitRxData; the one-shot timer sets Timeout and a
 * matching reply sets StandBy. UI updates go through MainForm.Invoke, and the outcome is raised as
 * OnProgramming.
 */
using System;
using System.Threading;
using System.Text;
using System.Globalization;

namespace PIC32.USBUpgrade
{
	internal class Programmer
	{
		/// <summary>
		/// Raised directly on the worker thread, always with TYPE_EVENT.MessageProgramming; the
		/// call is not passed through MainForm.Invoke.
		/// </summary>
		public event ProgEventHandler OnProgramming;
		
		private enum StatoConnessione
		{ StandBy, Timeout, WaitRxData, Error, DeviceError };
		
	    private MainForm MainForm;
	    /// <summary>
	    /// Shared with the timer callback. Each wait loop spins while this stays WaitRxData and
	    /// leaves on a matching reply (StandBy) or when the timer fires (Timeout). A failed write sets
	    /// Error, which also ends a loop entered before that write.
	    /// </summary>
	    private StatoConnessione iStato;
		public string FileName = "";

		/// <summary>
		/// Image to send, set before DataProgramming. Bytes 0-9 go out as one header frame; records
		/// follow from offset 10, each a 3-byte little-endian address, a 3-byte little-endian
		/// length and that many data bytes. If null, the copy in MessageProgramming throws and an
		/// Error result is raised.
		/// </summary>
		public byte[] Buffer;
		
		/// <summary>
		/// One-shot watchdog: Change(n, -1) arms it for n ms, and Change(-1, 1000) disarms it
		/// because a due time of -1 means it never fires.
		/// </summary>
		private System.Threading.Timer timer;
		/// <summary>
		/// Accumulates reply text across reads until the expected terminator appears; WriteComm
		/// empties it before each frame is sent.
		/// </summary>
		private StringBuilder sbRisposta;
		
		private byte[] buffer;
		
		/// <summary>
		/// Background thread, so it does not keep the process alive once the form's message loop
		/// ends.
		/// </summary>
		private Thread Tr;
		/// <summary>
		/// When false, EraseMessage skips its exchange and reports success.
		/// </summary>
		public bool ResetMessaggi;
		
		public Programmer(MainForm mainForm)
		{
			this.MainForm = mainForm;
			sbRisposta = new StringBuilder();
			// Created with no schedule; the Change call below keeps it disarmed until a step arms
			// it.
			timer = new
				System.Threading.Timer(new System.Threading.TimerCallback(this.timer_OnTimer));
			timer.Change(-1, 1000);
		}
		
		/// <summary>
		/// Returns immediately; the result arrives later through OnProgramming.
		/// </summary>
		public void DataProgramming()
		{
			Tr = new Thread(new ThreadStart(this.MessageProgramming));
			Tr.IsBackground = true;
			Tr.Start();
		}
		
		public void MessageProgramming()
		{
			 DelegateStringParameter dSetText =
				new DelegateStringParameter(this.MainForm.SetText);
			 DelegateStringParameter dAddText =
				new DelegateStringParameter(this.MainForm.AddText);
			 
			 try
			 {
			 	// The port is closed, then reopened at 115200 baud; if this throws, PortError is
			 	// raised and the IsOpen check below skips everything else.
			 	MainForm.Invoke( dSetText, "Attendere...");
				MainForm.SerialPort.Close();
				MainForm.SerialPort.BaudRate = 115200;
				if (!MainForm.SerialPort.IsOpen)
				{
					MainForm.Invoke( dSetText, "Apertura porta...");
					MainForm.SerialPort.Open();
					MainForm.Invoke( dAddText, " fatto!");	
				}
			 }
			 catch (Exception)
			 {
			 	MainForm.Invoke( dAddText, " errore!");
				if (OnProgramming != null)
					OnProgramming(this, new ProgEventArgs(TYPE_EVENT.MessageProgramming, TYPE_RESULT.PortError));
			 }
			
			if (MainForm.SerialPort.IsOpen)
			{
			 	MainForm.SerialPort.BaudRate = 115200;
			 	
				// Drops bytes already waiting in the port so they are not read as the reply to
				// InitMessage's frame.
				MainForm.SerialPort.DiscardInBuffer();
				try
				{
					buffer = new byte[Buffer.Length];
					
					Buffer.CopyTo(buffer, 0);
					
					Thread.Sleep(1000);
					
					// The && chain short-circuits, so the first step returning false leaves iStato
					// holding the reason used below.
					if (InitMessage() && EraseMessage() && ProgrammingMessage() && EndMessage() && VerifyMessage())
					{
						if (MainForm.SerialPort.IsOpen)
							MainForm.SerialPort.Close();
						while (MainForm.SerialPort.IsOpen)
						{}
						if (OnProgramming != null)
							OnProgramming(this, new ProgEventArgs(TYPE_EVENT.MessageProgramming, TYPE_RESULT.Ok));
					}
					else
					{
						if (MainForm.SerialPort.IsOpen)
							MainForm.SerialPort.Close();
						while (MainForm.SerialPort.IsOpen)
						{}
						if (OnProgramming != null)
						{
							// Error (write failure, exception or verify mismatch) and DeviceError
							// pass through; any other state, including Timeout, is reported as
							// TimeoutError.
							if (iStato == StatoConnessione.Error)
								OnProgramming(this, new ProgEventArgs(TYPE_EVENT.MessageProgramming, TYPE_RESULT.Error));
							else
								if (iStato == StatoConnessione.DeviceError)
									OnProgramming(this, new ProgEventArgs(TYPE_EVENT.MessageProgramming, TYPE_RESULT.DeviceError));
								else
									OnProgramming(this, new ProgEventArgs(TYPE_EVENT.MessageProgramming, TYPE_RESULT.TimeoutError));
						}
					}
				}
				catch(Exception)
				{
					// Catches throws from the buffer copy, from InitMessage, EraseMessage and
					// EndMessage, which have no handler of their own, and from the OnProgramming
					// handlers called above.
					if (MainForm.SerialPort.IsOpen)
						MainForm.SerialPort.Close();
					MainForm.Invoke( dSetText, "Errore di programmazione!");
					if (OnProgramming != null)
						OnProgramming(this, new ProgEventArgs(TYPE_EVENT.MessageProgramming, TYPE_RESULT.Error));
				}
			}
		}
		
		private bool InitMessage()
		{
			DelegateStringParameter dSetText =
				new DelegateStringParameter(this.MainForm.SetText);
			DelegateStringParameter dAddText =
				new DelegateStringParameter(this.MainForm.AddText);
						
			if (MainForm.SerialPort.IsOpen)
			{
				MainForm.Invoke( dSetText, "Inizio programmazione dati...");
				iStato = StatoConnessione.WaitRxData;

                // WriteComm replaces the final zero of every frame with the checksum.
                WriteComm(new byte[7] { 0x01, 0x00, 0x00, 0x01, 0x03, 0x05, 0x00 });

                // 6 s for the first reply; each partial reply still lacking the ".\r\n" terminator
                // re-arms the timer for 10 s, so a device that keeps sending is not cut off.
                timer.Change(6000, -1);
				while (iStato == StatoConnessione.WaitRxData)
				{
					Thread.Sleep(1);
					if (MainForm.SerialPort.BytesToRead > 0)
					{
						String message = MainForm.SerialPort.ReadExisting();
						sbRisposta.Append(message);
						if (sbRisposta.ToString().IndexOf(".\r\n")==-1)
							timer.Change(10000, -1);
						else
						{
							MainForm.Invoke( dAddText, " fatto!");							
							iStato = StatoConnessione.StandBy;
						}
					}
				}
				// Disarms the timer whatever ended the loop; only StandBy counts as success, so
				// Timeout and Error both return false.
				timer.Change(-1, 1000);
				if (iStato == StatoConnessione.StandBy)
					return true;
			}
			return false;
		}
		
		private bool EraseMessage()
		{
			DelegateStringParameter dSetText =
				new DelegateStringParameter(this.MainForm.SetText);
			DelegateStringParameter dAddText =
				new DelegateStringParameter(this.MainForm.AddText);
						
			if (MainForm.SerialPort.IsOpen)
			{
				if (!ResetMessaggi)
					return true;
				
				MainForm.Invoke( dSetText, "Cancellazione messaggi audio...");
				iStato = StatoConnessione.WaitRxData;

                WriteComm(new byte[7] { 0x01, 0x00, 0x00, 0x03, 0x06, 0x08, 0x00 });

                // Erase allows 15 s for the first reply and 15 s again after each partial one.
                timer.Change(15000, -1);
				while (iStato == StatoConnessione.WaitRxData)
				{
					Thread.Sleep(1);
					if (MainForm.SerialPort.BytesToRead > 0)
					{
						String message = MainForm.SerialPort.ReadExisting();
						sbRisposta.Append(message);
						if (sbRisposta.ToString().IndexOf(".\r\n")==-1)
							timer.Change(15000, -1);
						else
						{
							MainForm.Invoke( dAddText, " fatto!");							
							iStato = StatoConnessione.StandBy;
						}
					}
				}
				timer.Change(-1, 1000);
				if (iStato == StatoConnessione.StandBy)
					return true;
			}
			return false;
		}
		
		private bool EndMessage()
		{
			DelegateStringParameter dSetText =
				new DelegateStringParameter(this.MainForm.SetText);
			DelegateStringParameter dAddText =
				new DelegateStringParameter(this.MainForm.AddText);
			
			if (MainForm.SerialPort.IsOpen)
			{
				MainForm.Invoke( dSetText, "Fine programmazione dati...");
				iStato = StatoConnessione.WaitRxData;
                WriteComm(new byte[7] { 0x01, 0x00, 0x00, 0x01, 0x03, 0x07, 0x00 });		
				// Only 3 s in total: unlike the other steps, partial replies do not extend the
				// deadline.
				timer.Change(3000, -1);
				while (iStato == StatoConnessione.WaitRxData)
				{
					Thread.Sleep(1);
					if (MainForm.SerialPort.BytesToRead > 0)
					{
						String message = MainForm.SerialPort.ReadExisting();
						sbRisposta.Append(message);
						if (sbRisposta.ToString().IndexOf(".\r\n") != -1)
						{
							MainForm.Invoke( dAddText, " fatto!");
							iStato = StatoConnessione.StandBy;
						}
					}
				}
				timer.Change(-1, 1000);
				if (iStato == StatoConnessione.StandBy)
					return true;
			}
			return false;
		}
		
		
		/// <summary>
		/// Counts records by walking the layout ProgrammingMessage uses: from offset 10, each
		/// record takes 6 header bytes plus its length. E.g. a 30-byte buffer with lengths 4 and 3
		/// has records at 10 and 20; the next offset, 29, is not below the upper bound 29, so the
		/// count is 2. A header read past the end throws and the count becomes 0.
		/// </summary>
		private int NumeroTotaleMessaggi(byte[] buffer)
		{
			int Len = 0;
			int NumMsg = 0;

			int i = 10;
			try
			{
			    while (i < buffer.GetUpperBound(0))
			    {
			        Len = buffer[i + 3] + (256 * buffer[i + 4]) +
			            (65536 * buffer[i + 5]);
				    NumMsg++;
				
				    i += Len + 6;
			    }
			}
            catch (Exception)
			{
			    return 0;
			}
			return NumMsg;
		}
		
		private bool ProgrammingMessage()
		{
			DelegateBoolParameter dSetVisible =
				new DelegateBoolParameter(this.MainForm.SetVisible);
			DelegateIntParameter dSetMaxValue =
				new DelegateIntParameter(this.MainForm.SetMaxValue);
			DelegateIntParameter dSetValue =
				new DelegateIntParameter(this.MainForm.SetValue);
			DelegateVoidParameter dIncValue =
				new DelegateVoidParameter(this.MainForm.IncValue);
			DelegateStringParameter dSetText =
				new DelegateStringParameter(this.MainForm.SetText);
			DelegateStringParameter dAddText =
				new DelegateStringParameter(this.MainForm.AddText);
			
			int Address = 0;
			int Len = 0;
			int x = 0;
			int i = 0;
			int k, s = 0;
			byte[] c = new byte[16];

			int i_msg = 10;
			
			int NumTotMsg = 0;
			int NumMsg = 0;

			if (MainForm.SerialPort.IsOpen)
			{
				MainForm.Invoke( dSetText, "Programmazione dati in corso...");		
				NumMsg = 0;
                i_msg = 10;
                // Used only for the "n / total" progress text.
                NumTotMsg = NumeroTotaleMessaggi(Buffer);
				byte[] CMD_MSG = null;
				
				try
				{
                    CMD_MSG = new byte[16];

                    // Header frame: byte 0 is the length 10, bytes 1-3 a zero address, byte 4 is
                    // 0x01 as in data blocks, bytes 5-14 the first ten image bytes, and byte 15
                    // the checksum.
                    Array.Copy(Buffer, 0, CMD_MSG, 5, 10);
                    
					CMD_MSG[0] = 10;
					CMD_MSG[1] = 0;
					CMD_MSG[2] = 0;
					CMD_MSG[3] = 0;
					CMD_MSG[4] = 0x01; // write
					CMD_MSG[CMD_MSG.GetUpperBound(0)] = 0;
					WriteComm(CMD_MSG);
					
                    timer.Change(3000, -1);
					iStato = StatoConnessione.WaitRxData;
					while (iStato == StatoConnessione.WaitRxData)
					{
						Thread.Sleep(0);
						if (MainForm.SerialPort.BytesToRead > 0)
						{
							String message = MainForm.SerialPort.ReadExisting();
							sbRisposta.Append(message);
							if (sbRisposta.ToString().IndexOf(".\r\n")>=0)
								iStato = StatoConnessione.StandBy;
						}
					}

					// A timed-out or failed header exchange returns before any record is sent.
					if (iStato != StatoConnessione.StandBy)
					    return false;
					
					MainForm.Invoke( dSetVisible, true);
					
				    while (i_msg < Buffer.GetUpperBound(0))
				    {
                        // Both fields are 3-byte little-endian values read from the record header
                        // at i_msg.
                        Address = Buffer[i_msg] + (256 * Buffer[i_msg + 1]) + (65536 * Buffer[i_msg + 2]);
                        Len = Buffer[i_msg + 3] + (256 * Buffer[i_msg + 4]) + (65536 * Buffer[i_msg + 5]);
					    NumMsg++;
					    Thread.Sleep(1);
					
					    byte[] dati = new byte[Len];
					    Array.Copy(Buffer, i_msg + 6, dati, 0, dati.Length);
                        byte MaxBlockLen = 0;

                        MainForm.Invoke( dSetText, string.Format("Programmazione dati in corso... {0} / {1}", NumMsg.ToString(), NumTotMsg.ToString()));

                        MaxBlockLen = 16;
                        
                        byte blockLen = 0;
 					    s = 1;
					    i = 0;
					    x = 0;
					    
                        // Progress moves one step per two blocks. E.g. with Len 100 there are 7
                        // blocks (six of 16, one of 4) and MaxValue is 100/16/2 + 1 = 4; IncValue
                        // fires after blocks 2, 4 and 6, then SetValue jumps to 4.
                        int MaxValue = dati.Length / MaxBlockLen / 2 + 1;
                        MainForm.Invoke(dSetMaxValue, MaxValue);
                        MainForm.Invoke(dSetValue, 0);
					    
					    Address += 3;
					    
					    while(x < dati.Length)
					    {
						    iStato = StatoConnessione.WaitRxData;
						    if ((dati.Length - x) >= MaxBlockLen)
							    blockLen = MaxBlockLen;
						    else
							    blockLen = (byte)(dati.Length - x);
						    // Copio celle
						    c = new byte[blockLen + 6];
                            // Frame: blockLen, three address bytes, 0x01, the data, then the
                            // checksum, so at most 22 bytes.
                            Array.Copy(dati, x, c, 5, blockLen);
						    
						    // The address sent is the record address + 3 + x, big-endian in
						    // c[1..3]. E.g. record address 0x012345 becomes 0x012348; at x = 16
						    // that is 0x012358, sent as 01 23 58.
						    c[0] = blockLen;
						    // trasmetto indirizzo
                            c[1] = (byte)((x + Address) / 65536);
						    k = (x + Address) % 65536;
						    c[2] = (byte)(k / 256);
						    c[3] = (byte)(k % 256);
						    c[4] = 0x01;
						    c[c.GetUpperBound(0)] = 0;			
						    WriteComm(c);

                            timer.Change(3000, -1);
						    while (iStato == StatoConnessione.WaitRxData)
						    {
							    if (MainForm.SerialPort.BytesToRead > 0)
							    {
								    String message = MainForm.SerialPort.ReadExisting();
								    sbRisposta.Append(message);
								    if (sbRisposta.ToString().IndexOf(".\r\n")==-1)
									    timer.Change(10000, -1);
								    else
									    iStato = StatoConnessione.StandBy;
							    }
						    }
						    // A failed block breaks this loop, and the check after it breaks the
						    // record loop too, so iStato carries the failure out.
						    if (iStato != StatoConnessione.StandBy)
						    {
							    break;							
							}
						    if (s / 2 != i)
						    {
							    i = s / 2;
							    this.MainForm.Invoke(dIncValue);
							}
						    s++;
						    x += blockLen;
					    }
					    if (iStato != StatoConnessione.StandBy)
						{
						    break;
						}
					    else
					    {
						    // Skips the 6-byte header and the data to reach the next record.
						    i_msg += Len + 6;
						    MainForm.Invoke(dSetValue, MaxValue);
						}
				    }
				}
	 		   	catch (Exception)
	 		   	{
		    		// Any exception, such as a record length running past the end of Buffer in
		    		// Array.Copy, becomes Error.
		    		iStato = StatoConnessione.Error;
	 		    } 

                timer.Change(-1, 1000);			
				if (iStato == StatoConnessione.StandBy)
				{
					MainForm.Invoke(dAddText, " fatto!");	
					return true;
				}
			}
			return false;
		}
		
		/// <summary>
		/// Reads every record back in blocks and compares it with Buffer; a mismatch, a missing or
		/// wrong-length reply, or an exception makes it return false.
		/// </summary>
		private bool VerifyMessage()
		{
			DelegateBoolParameter dSetVisible =
				new DelegateBoolParameter(this.MainForm.SetVisible);
			DelegateIntParameter dSetMaxValue =
				new DelegateIntParameter(this.MainForm.SetMaxValue);
			DelegateIntParameter dSetValue =
				new DelegateIntParameter(this.MainForm.SetValue);
			DelegateVoidParameter dIncValue =
				new DelegateVoidParameter(this.MainForm.IncValue);
			DelegateStringParameter dSetText =
				new DelegateStringParameter(this.MainForm.SetText);
			DelegateStringParameter dAddText =
				new DelegateStringParameter(this.MainForm.AddText);
			
			int Address = 0;
			int Len = 0;
			int x = 0;
			int i = 0;
			int k, s = 0;
			
			int i_msg = 10;
			
			int NumTotMsg = 0;
			int NumMsg = 0;

			if (MainForm.SerialPort.IsOpen)
			{
				MainForm.Invoke( dSetText, "Verifica dati in corso...");
				NumMsg = 0;
                i_msg = 10;
                NumTotMsg = NumeroTotaleMessaggi(Buffer);
				byte[] CMD_MSG = null;
				
				try
				{					
					MainForm.Invoke( dSetVisible, true);
	
					while (i_msg < Buffer.GetUpperBound(0))
					{
                        Address = Buffer[i_msg] + (256 * Buffer[i_msg + 1]) + (65536 * Buffer[i_msg + 2]);
                        Len = Buffer[i_msg + 3] + (256 * Buffer[i_msg + 4]) + (65536 * Buffer[i_msg + 5]);
						NumMsg++;
						Thread.Sleep(1);

						byte[] dati = new byte[Len];
						Array.Copy(Buffer, i_msg + 6, dati, 0, dati.Length);
						
						// With several records the text shows the record count; with a single
						// record it is updated after each block below instead.
						if (NumTotMsg > 1)
							MainForm.Invoke( dSetText, string.Format("Verifica dati in corso... {0} / {1}", NumMsg.ToString(), NumTotMsg.ToString()));
						
						// Declared inside the record loop, so each record starts again at 16; only
						// a record's final block shrinks it.
						byte blockLen = 16;
						s = 1;
						i = 0;
                        x = 0;
						int MaxValue = dati.Length / blockLen / 2 + 1;
						MainForm.Invoke( dSetMaxValue, MaxValue);
						MainForm.Invoke( dSetValue, 0);
						
						Address += 3;
						
                        while (x < dati.Length)
						{
                            iStato = StatoConnessione.WaitRxData;
							if ((dati.Length-x) < blockLen)
								blockLen = (byte)(dati.Length-x);
							// Copio celle
                           	CMD_MSG = new byte[7];
							// Read request: 0x01, the three big-endian address bytes as in
							// ProgrammingMessage, 0x05, the byte count, then the checksum.
							CMD_MSG[0] = 0x01; 
							CMD_MSG[1] = (byte)((x + Address) / 65536);
							k = (x + Address) % 65536;
							CMD_MSG[2] = (byte)(k /256);
							CMD_MSG[3] = (byte)(k % 256);
							CMD_MSG[4] = 0x05; 	 // read
							CMD_MSG[5] = blockLen;
							CMD_MSG[CMD_MSG.GetUpperBound(0)] = 0x00;
							WriteComm(CMD_MSG);
							
                            timer.Change(3000, -1);
							while (iStato == StatoConnessione.WaitRxData)
							{
								if (MainForm.SerialPort.BytesToRead > 0)
								{
									String message = MainForm.SerialPort.ReadExisting();
									sbRisposta.Append(message);
									// A reply is accepted only once it holds "\r\n" and is exactly
									// 2*blockLen + 3 characters long (35 for 16 bytes), its first
									// 2*blockLen characters being hex pairs. Any other length just
									// re-arms the 10 s timer, so a wrong-length reply ends in
									// Timeout.
									if (sbRisposta.ToString().IndexOf("\r\n")!=-1)
									{
										timer.Change(10000, -1);
										if (sbRisposta.Length == 2 * blockLen + 3)
										{
											byte[] r = new byte[blockLen];
											ConvertToByte(sbRisposta.ToString(), r, 0, blockLen);
											iStato = StatoConnessione.StandBy;
											// StandBy is set first and replaced by Error at the
											// first byte that differs from the image.
											for (int i1 = 0; i1 < blockLen; i1++)
											    if (r[i1] != dati[(i1 + x)])
											    {
											        iStato = StatoConnessione.Error;
											        break;
											    }
										}
									}
								}
							}
							if (iStato != StatoConnessione.StandBy)
							{
								break;							
							}
							
							if (s / 2 != i)
							{
								i = s / 2;
								this.MainForm.Invoke(dIncValue);
							}
							s++;
                            x += blockLen;
							if (NumTotMsg == 1)
							    MainForm.Invoke( dSetText, string.Format("Verifica dati in corso... {0} / {1} [{2}]", NumMsg.ToString(), NumTotMsg.ToString(), s.ToString()));

						}
						if (iStato != StatoConnessione.StandBy)
					    {
						    break;							
						}
						else
						{
							i_msg += Len + 6;
							MainForm.Invoke( dSetValue, MaxValue);
						}
					}
				}
	 		   	catch (Exception)
	 		   	{
		    		iStato = StatoConnessione.Error;
	 		    }
				timer.Change(-1, 1000);			
				if (iStato == StatoConnessione.StandBy)
				{
					MainForm.Invoke(dAddText, " fatto!");	
					return true;
				}
			}
			return false;				
		}
		
		/// <summary>
		/// Parses len two-digit hex pairs from the start of text into buffer[pos..pos+len-1]; pos
		/// offsets only the destination. Text shorter than 2*len leaves buffer unchanged, and a
		/// non-hex pair makes byte.Parse throw.
		/// </summary>
		private void ConvertToByte(String text, byte[] buffer, int pos, int len)
		{
			if (text.Length < 2 * len)
				return;
			for (int k=0; k<len; k++)
				buffer[pos+k] = byte.Parse(text.Substring(2 * k, 2), System.Globalization.NumberStyles.HexNumber);
		}
		
		/// <summary>
		/// Sends ':' followed by each byte as two upper-case hex digits, after replacing the last
		/// byte with a checksum that makes all bytes sum to 0 mod 256. E.g. {0x10, 0x20, 0x00}: the
		/// sum is 48, the checksum 256 - 48 = 208, and ":1020D0" is sent. A sum of 0 gives 256,
		/// which wraps to 0. Changes b in place and returns the sent text, or null with Error on
		/// any exception.
		/// </summary>
		private String WriteComm(byte[] b)
		{
			if (sbRisposta.Length > 0)
				sbRisposta.Remove(0, sbRisposta.Length);
			try
			{
				StringBuilder a = new StringBuilder(":");
				int i = 0;
				string s = "";

				for (int j=0; j<b.Length-1; j++)
				{
					i += b[j];
					i %= 256;
				}
				b[b.Length-1] = (byte)(256-i);

				for (int j=0; j<b.Length; j++)
				{
					s = string.Format("{0:x2}", b[j]);
					a.Append(s.ToUpper());
				}	
				
				MainForm.SerialPort.Write(a.ToString());
				return a.ToString();
					
			}
			catch (Exception)
			{
				iStato = StatoConnessione.Error;
				return null;
			}
		}
		
		/// <summary>
		/// Runs on a thread-pool thread and disarms itself first, so each Change(n, -1) yields at
		/// most one Timeout.
		/// </summary>
		private void timer_OnTimer(Object state)
		{
			timer.Change(-1, 1000);
			if (iStato == StatoConnessione.WaitRxData)
				iStato = StatoConnessione.Timeout;		
		}
	}
}
