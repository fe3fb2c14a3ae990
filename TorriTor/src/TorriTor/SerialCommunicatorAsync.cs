/*
 * Runs the hub protocol over a serial port at 115200 baud. Connect and disconnect are serialized
 * by _lockObj, so they cannot interleave. CreateAndConnect reuses the port object unless
 * ComPortName has changed, and it opens the port, clears stale buffers and hooks error handling
 * before the base setup runs. Reads come from ReadExisting, and AvailibleConnectionStrings lists
 * the candidate port names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Threading;
using CrossCOM.Utilities;
using FocusLynx.DataTypes;

namespace TorriTor
{
	internal class SerialCommunicatorAsync : HubCommunicatorAsync, ICommunicatorAsync
	{
		public SerialCommunicatorAsync(string comPortName, ILoggingProvider logger = null) : base(logger)
		{
			this.Logger.LogMessage("Creating SerialCommunicatorAsync instance using port " + comPortName, LogEventLevel.Debug);
			this.ComPortName = comPortName;
		}

		private SerialPort myPort;

		private readonly object _lockObj = new object();

		/// <summary>
		/// Errors from closing or disposing are swallowed, and the finally block always nulls the
		/// port so the next connect builds a fresh one.
		/// </summary>
		public override void DisconnectAndNullify()
		{
			lock (_lockObj)
			{
				this.AutoRefreshDeviceInfo = false;
				this.StopReceiveThread();
				try
				{
					if (myPort != null)
					{
						if (myPort.IsOpen)
						{
							this.Logger.LogMessage("Closing Serial port: " + myPort.PortName, LogEventLevel.Verbose);
							myPort.Close();
						}
						myPort.Dispose();
					}
				}
				catch
				{
					//Do nothing.
				}
				finally
				{
					myPort = null;
				}
			}
		}
		public override void CreateAndConnect()
		{
			lock (_lockObj)
			{
				// A new SerialPort is built when none exists or when ComPortName has changed since
				// the last one, which is closed first.
				if ((this.myPort == null) || (!this.myPort.PortName.Equals(this.ComPortName)))
				{
					this.Logger.LogMessage("Creating new SerialPort object", LogEventLevel.Verbose);
					this.myPort?.Dispose();
					this.myPort = new SerialPort(this.ComPortName)
					{
						BaudRate = 115200
					};
				}
				// An already open port returns here, which skips a second handler subscription and
				// a second base setup.
				if (this.myPort.IsOpen)
					return;

				this.Logger.LogMessage("Opening serial port " + this.myPort.PortName, LogEventLevel.Verbose);
				this.myPort.Open();
				// Throws away bytes already sitting in the driver buffers so the receive loop
				// starts clean.
				this.myPort.DiscardInBuffer();
				this.myPort.DiscardOutBuffer();
				this.myPort.ErrorReceived += MyPort_ErrorReceived;
				base.CreateAndConnect();
			}
		}

		/// <summary>
		/// Raised on a SerialPort event thread and does not take _lockObj.
		/// </summary>
		private void MyPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
		{
			this.myPort.DiscardInBuffer();
			this.myPort.DiscardOutBuffer();
			this.Logger.LogMessage("Serial Error Received. Discarding both buffers", LogEventLevel.Error);
		}

		public override bool IsConnected
		{
			get
			{
				if (this.myPort == null)
					return false;
				else
					return (this.myPort.IsOpen && this.receiveThreadRunning);
			}
		}

		protected override int IncomingDataAvailable => this.myPort.BytesToRead;

		public override void SendCmdString(string s)
		{
			// Write(string) encodes through the port's Encoding setting.
			this.myPort.Write(s);
			this.Logger.LogMessage("Sent serial command: " + s, LogEventLevel.Debug);
		}

		protected override int ReceiveIncomingData(ref byte[] bytes)
		{
			// The 10 ms pause lets more of a reply arrive, so one read takes a larger chunk.
			Thread.Sleep(10);
			// The caller's buffer is replaced with a new array sized to the text read, so the
			// return value equals its length.
			bytes = Encoding.ASCII.GetBytes(this.myPort.ReadExisting());
			return bytes.Length;
		}

		public static string[] AvailibleConnectionStrings
		{
			get
			{
				var list = new List<string>(SerialPort.GetPortNames());
				// Any name containing "ttyAMA0" is dropped, so {"COM3", "/dev/ttyAMA0"} becomes
				// {"COM3"}.
				list.RemoveAll(s => s.Contains("ttyAMA0"));
				return list.ToArray();
			}
		}
	}
}
