/*
 * Opens a TCP connection to a fixed IP endpoint and plugs it into the shared HubCommunicatorAsync
 * machinery. CreateAndConnect starts an asynchronous connect and blocks up to five seconds on
 * connectResetEvent, which ConnectCallback sets. A socket that is still unconnected after the wait
 * is closed, and a TimeoutException is thrown. After a successful connect the base setup runs. The
 * base class then reads through IncomingDataAvailable and ReceiveIncomingData, while SendCmdString
 * writes ASCII bytes to the same socket.
 */
using System;
using System.Net;
using System.Net.Sockets;

using FocusLynx.DataTypes;

using CrossCOM.Utilities;

namespace TorriTor
{
	internal class EthernetCommunicatorAsync : HubCommunicatorAsync, ICommunicatorAsync
	{
		/// <summary>
		/// IPAddress.Parse and Int32.Parse throw on malformed text, so a bad address or port fails
		/// here at construction rather than at connect time.
		/// </summary>
		public EthernetCommunicatorAsync(string ipAddress, string portNum, ILoggingProvider logger = null)
			: base(logger)
		{
			this.Logger.LogMessage("Creating EthernetCommunicatorAsync instance using IP Address: " + ipAddress + " and port: " + portNum, LogEventLevel.Debug);
			this.EthernetEndPoint = new IPEndPoint(IPAddress.Parse(ipAddress), Int32.Parse(portNum));
		}

		//Class members
		Socket mySocket;

		//Functions
		public override void CreateAndConnect()
		{
			this.Logger.LogMessage("Attempting to CreateAndConnect Ethernet socket", LogEventLevel.Verbose);

			// Clearing the event first stops a Set left over from an earlier attempt from
			// releasing the wait below at once.
			this.connectResetEvent.Reset();
			this.mySocket = null;

			this.Logger.LogMessage("Creating New TCP socket object", LogEventLevel.Verbose);
			this.mySocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
			{					
				ReceiveTimeout = 0
			};
			this.Logger.LogMessage("Attempting to endpoint: IP Address: " + EthernetEndPoint.Address?.ToString() + " and port: " + EthernetEndPoint.Port.ToString(), LogEventLevel.Verbose);
			this.mySocket.BeginConnect(this.EthernetEndPoint, ConnectCallback, new object());
			// LocalEndPoint can still be unbound right after BeginConnect, so it is logged as it is.
			this.Logger.LogMessage("Attempting to connect from: " + this.mySocket.LocalEndPoint, LogEventLevel.Verbose);

			// The wait ends when the callback fires or after 5000 ms; its return value is ignored,
			// and only Connected decides success.
			this.connectResetEvent.WaitOne(5000);
			if (!this.mySocket.Connected)
			{
				this.Logger.LogMessage("Ethernet connection attempt timed out", LogEventLevel.Error);
				this.mySocket.Close();
				// Nulling the field makes IsConnected report false after a failed attempt.
				this.mySocket = null;
				throw new TimeoutException("Connection attempt timed out.");
			}

			base.CreateAndConnect();
		}
		/// <summary>
		/// Runs when the connect attempt completes, whether it succeeded or failed, and always sets
		/// the event so CreateAndConnect stops waiting early.
		/// </summary>
		private void ConnectCallback(IAsyncResult res)
		{
			this.Logger.LogMessage("connectCallback method entered", LogEventLevel.Verbose);
			if (this.mySocket != null && this.mySocket.Connected)
			{
				this.mySocket.EndConnect(res);
			}
			this.connectResetEvent.Set();
		}

		/// <summary>
		/// The receive thread is stopped before the socket it reads from is closed; with no socket,
		/// the method only stops the thread and returns.
		/// </summary>
		public override void DisconnectAndNullify()
		{
			this.AutoRefreshDeviceInfo = false;
			this.StopReceiveThread();

			this.Logger.LogMessage("Disconnecting and Nulling tcp socket object", LogEventLevel.Verbose);
			if (this.mySocket == null)
				return;
			// Closed even when the hub or network already dropped it, so its handle is released.
			this.mySocket.Close();
			this.mySocket = null;
		}

		/// <summary>
		/// True only when the socket is connected and the receive thread flag is set; a connected
		/// socket whose thread has stopped reports false.
		/// </summary>
		public override bool IsConnected
		{
			get
			{
				if (this.mySocket == null)
					return false;
				else
					return (this.mySocket.Connected && receiveThreadRunning);
			}
		}

		/// <summary>
		/// Needs a socket from a successful CreateAndConnect, and ASCII encoding turns each
		/// non-ASCII character into '?'.
		/// </summary>
		public override void SendCmdString(string s)
		{
			byte[] data = System.Text.Encoding.ASCII.GetBytes(s);
			this.mySocket.Send(data);
			this.Logger.LogMessage("Sent Ethernet command: " + s, LogEventLevel.Debug);
		}

		/// <summary>
		/// The number of received bytes that can be read now without blocking.
		/// </summary>
		protected override int IncomingDataAvailable => this.mySocket.Available;

		/// <summary>
		/// Fills the caller's buffer from index 0 and returns the count read, up to bytes.Length;
		/// the array reference itself is not replaced.
		/// </summary>
		protected override int ReceiveIncomingData(ref byte[] bytes) => this.mySocket.Receive(bytes);
	}
}
