/*
 * Turns the byte stream from a focuser hub into line-based responses and paces the commands sent
 * to it. A background thread sends one command each time the timer re-arms timeToSendNextCommand,
 * every MIN_MS_BETWEEN_CMDS ms. Queued commands go first; otherwise, with auto-refresh on, it
 * sends the next polling command. The same thread splits incoming bytes on line feed and passes
 * each line to ProcessReceivedData, which recognizes response headers, collects lines until "END"
 * and raises the matching event. Single-line acknowledgements release the FocuserManualResetEvent
 * queued by SendString. Subclasses supply the transport through SendCmdString, ReceiveIncomingData
 * and IncomingDataAvailable. The timer also counts silent ticks while auto-refresh is on, and
 * after too many it stops the thread, disconnects and raises ConnectionTimeout.
 */
using CrossCOM.Utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Timers;
using System.IO.Ports;
using System.Management;

namespace FocusLynx.DataTypes
{
    /// <summary>
    /// Carries the lines of one response to the event handlers.
    /// </summary>
    internal class FocuserDataReceivedEventArgs : EventArgs
    {
        internal FocuserDataReceivedEventArgs(List<string> data)
        {
            // The list is kept by reference. ProcessReceivedData passes its shared responseData,
            // which is cleared and refilled when the next response header arrives.
            this.ReceivedLines = data;
        }
        internal List<string> ReceivedLines { get; private set; }
    }

    /// <summary>
    /// A manual-reset wait handle that starts unsignaled, tagged with the acknowledgement type it
    /// waits for. SendString uses Command to choose which pending queue holds it, and
    /// ProcessReceivedData sets it when the matching acknowledgement line arrives.
    /// </summary>
    internal class FocuserManualResetEvent : EventWaitHandle
    {
        internal FocuserManualResetEvent(CmdResponseOptions cmd) : base(false, EventResetMode.ManualReset)
        {
            this.Command = cmd;
        }
        /// <summary>
        /// Once this is set, ProcessReceivedData discards the handle when dequeuing, so a late
        /// acknowledgement is matched to the next handle still waiting.
        /// </summary>
        internal void SetTimeoutOccurred()
        {
            this.TimeoutOccurred = true;
        }
        internal bool TimeoutOccurred { get; private set; }
        internal CmdResponseOptions Command { get; private set; }
    }

    /// <summary>
    /// Reports Complete when it has been marked complete, or when more than Timeout ms have passed
    /// since construction or the last Reset. An unanswered request therefore stops blocking after
    /// the timeout.
    /// </summary>
    internal class TransactionTimeoutLock
    {
        internal TransactionTimeoutLock(uint milliseconds = 2000)
        {
            this.Timeout = milliseconds;
            // Timing starts at construction. The two status locks are created with the
            // communicator, so until they are more than 2000 ms old the first STATUS1 poll can
            // only go out after a status header marks both of them complete.
            this.stopwatch.Start();
        }

        internal uint Timeout { get; set; }

        bool complete = false;
        readonly Stopwatch stopwatch = new Stopwatch();

        internal bool Complete
        {
            get
            {
                // The comparison is strict. With Timeout 2000, the lock still reads false at
                // exactly 2000 ms and true from 2001 ms, unless complete was set earlier.
                return this.stopwatch.ElapsedMilliseconds > Timeout || this.complete;
            }
            set
            {
                this.complete = value;
            }
        }

        /// <summary>
        /// Called just before a status request is sent, so the lock stays incomplete until that
        /// response's header arrives or the timeout passes again.
        /// </summary>
        internal void Reset()
        {
            this.stopwatch.Reset();
            this.stopwatch.Start();
            this.complete = false;
        }

    }

    internal abstract class HubCommunicatorAsync : ICommunicatorAsync
    {

        /// <summary>
        /// Used as the timer interval, so at most one command is sent per tick. It is copied into
        /// the timer only when CreateAndConnect starts the timer, so a later change waits for that.
        /// </summary>
        internal int MIN_MS_BETWEEN_CMDS { get; set; } = 100; // must give at least 100ms between commands sent to the hub
        /// <summary>
        /// If more than this many lines arrive before "END", the interpreter returns to Idle and
        /// drops the partial response without raising an event.
        /// </summary>
        private const int MAX_RESPONSE_LINE_COUNT = 25; // no responses should exceed 25 lines
        /// <summary>
        /// The worker sleeps this long on each pass. With the 100 ms tick, it gets about four
        /// passes per send opportunity to read incoming bytes.
        /// </summary>
        private const int RECEIVE_THREAD_SLEEP_TIME = 25;

        /// <summary>
        /// The steps of the polling cycle. STATUS1 and STATUS2 alternate, and each of the others
        /// sends one extra query and then returns to STATUS1.
        /// </summary>
        private enum AutoRefreshState
        {
            STATUS1, STATUS2, CONFIG1, CONFIG2, TEMPCOMP1, TEMPCOMP2, HUBINFO, WIREDIP, WIFIIP
        }

        /// <summary>
        /// Records which header opened the response being collected, so that "END" raises the right
        /// event.
        /// </summary>
        private enum InterpreterResponseType
        {
            NONE, STATUS1, STATUS2, CONFIG1, CONFIG2, TEMPCOMP1, TEMPCOMP2, HUBINFO, WIFIIP, WIREDIP, SCANINFO, PROFILES, VERSIONS
        }

        /// <summary>
        /// Idle looks for a header or a one-line acknowledgement. WaitingForEnd collects lines
        /// until "END".
        /// </summary>
        private enum InterpreterState
        {
            Idle, WaitingForEnd
        }

        public abstract bool IsConnected { get; }
        /// <summary>
        /// The worker calls ReceiveIncomingData only when this is nonzero.
        /// </summary>
        protected abstract int IncomingDataAvailable { get; }

        public abstract void DisconnectAndNullify();
        public abstract void SendCmdString(string s);
        /// <summary>
        /// Returns how many bytes were placed in the buffer, and only that many are read. The
        /// buffer is passed by ref, so an implementation may swap the 512-byte array for another.
        /// </summary>
        protected abstract int ReceiveIncomingData(ref byte[] bytes);

        #region Events 

        internal event EventHandler Status1Received;
        internal event EventHandler Config1Received;
        internal event EventHandler Status2Received;
        internal event EventHandler Config2Received;
        internal event EventHandler HubInfoReceived;
        internal event EventHandler WiFiIPSettingsReceived;
        internal event EventHandler WiredIPSettingsReceived;
        internal event EventHandler ScanResultReceived;
        internal event EventHandler TempComp1Received;
        internal event EventHandler TempComp2Received;
        /// <summary>
        /// Raised with the single error line. Exceptions from the call are swallowed so the receive
        /// loop keeps running.
        /// </summary>
        internal event EventHandler FirmwareErrorOccurred;
        internal event EventHandler DeviceTypesRecieved;
        internal event EventHandler VersionDataRecieved;
        /// <summary>
        /// Raised from a timer thread after the watchdog trips, once the receive thread has been
        /// joined and DisconnectAndNullify has run.
        /// </summary>
        public event ConnectionTimeoutHandler ConnectionTimeout;

        #endregion

        #region PRIVATE MEMBERS

        /// <summary>
        /// Created unsignaled in the constructor and left to derived classes.
        /// </summary>
        protected ManualResetEvent connectResetEvent;
        Thread receiveThread;
        /// <summary>
        /// autoRefreshDeviceInfo turns on both polling and the watchdog. exitReceiveThread stops
        /// the worker loop; it is cleared when the worker starts and set by StopReceiveThread or
        /// the watchdog. Both are volatile because the timer, the worker and callers read and write
        /// them from different threads.
        /// </summary>
        volatile bool autoRefreshDeviceInfo, exitReceiveThread;
        /// <summary>
        /// True from the start of the worker until its finally block runs, including when the
        /// worker ends by an exception.
        /// </summary>
        protected volatile bool receiveThreadRunning;

        /// <summary>
        /// One FIFO per acknowledgement type, so replies of each type are matched to requests in
        /// the order the requests were queued.
        /// </summary>
        readonly Queue<FocuserManualResetEvent> pendingMoveAcks = new Queue<FocuserManualResetEvent>();
        readonly Queue<FocuserManualResetEvent> pendingSetAcks = new Queue<FocuserManualResetEvent>();
        readonly Queue<FocuserManualResetEvent> pendingHomeAcks = new Queue<FocuserManualResetEvent>();
        readonly Queue<FocuserManualResetEvent> pendingHaltAcks = new Queue<FocuserManualResetEvent>();
        /// <summary>
        /// Commands are enqueued by callers and dequeued by the receive thread, so every access to
        /// it and to the acknowledgement queues above holds queueLock.
        /// </summary>
        readonly Queue<string> pendingCommands = new Queue<string>();
        readonly object queueLock = new object();

        /// <summary>
        /// A status poll is sent only when both locks are complete, meaning the previous status
        /// header arrived or 2000 ms have passed. This keeps status requests from piling up on a
        /// slow hub.
        /// </summary>
        readonly TransactionTimeoutLock statusLock1 = new TransactionTimeoutLock(2000);
        readonly TransactionTimeoutLock statusLock2 = new TransactionTimeoutLock(2000);

        /// <summary>
        /// Changed by ProcessReceivedData on the worker thread, and reset by CreateAndConnect.
        /// </summary>
        InterpreterState interpreterState = InterpreterState.Idle;
        InterpreterResponseType responseType = InterpreterResponseType.NONE;
        /// <summary>
        /// A System.Timers.Timer raises Elapsed on a thread-pool thread and repeats by default. Its
        /// handler only sets flags and checks the watchdog.
        /// </summary>
        readonly System.Timers.Timer refreshTimer = new System.Timers.Timer();

        /// <summary>
        /// Reused for every response. It is cleared when a header is recognized and filled until
        /// "END".
        /// </summary>
        readonly List<string> responseData = new List<string>();

        /// <summary>
        /// Set by each timer tick and cleared after each send, which limits the rate to one command
        /// per tick.
        /// </summary>
        volatile bool timeToSendNextCommand = true;
        /// <summary>
        /// Starts at STATUS1, the enum's default value.
        /// </summary>
        volatile AutoRefreshState autoRefreshState;
        /// <summary>
        /// Counts F2 status sends. It chooses when an extra query is inserted and returns to 0
        /// after 42.
        /// </summary>
        volatile short statusUpdateCount;
        /// <summary>
        /// Counts timer ticks with no received byte while auto-refresh is on. It is reset on each
        /// connect and whenever any byte arrives or a response completes.
        /// </summary>
        volatile int disconnectWatchdog = 0;

        #endregion

        #region PUBLIC MEMBERS

        /// <summary>
        /// Stays the console logger unless a non-null logger is passed to the constructor.
        /// </summary>
        protected ILoggingProvider Logger { get; private set; } = new ConsoleLoggingProvider();

        public string ComPortName { get; set; } = "COM1";
        public System.Net.IPEndPoint EthernetEndPoint { get; set; } = new System.Net.IPEndPoint(System.Net.IPAddress.Parse("169.254.1.1"), 9760);

        #endregion

        #region CONSTRUCTORS

        protected HubCommunicatorAsync()
        {
            this.connectResetEvent = new ManualResetEvent(false);
        }

        protected HubCommunicatorAsync(ILoggingProvider logger)
            : this()
        {
            // A null logger leaves the console default in place.
            if (logger != null)
            {
                Logger = logger;
            }
        }

        public int TimeoutCounter { get; set; }

        #endregion

        #region PUBLIC METHODS

        /// <summary>
        /// Resets the line interpreter and the disconnect watchdog, then starts the receive thread
        /// and the pacing timer. If the thread is still alive, only the timer is restarted.
        /// </summary>
        public virtual void CreateAndConnect()
        {
            // Clears any half-collected response from a previous connection so its lines do not
            // merge with new ones.
            this.interpreterState = InterpreterState.Idle;
            this.responseType = InterpreterResponseType.NONE;
            this.responseData.Clear();
            // Gives a reconnect the full grace of ticks before the watchdog can trip.
            this.disconnectWatchdog = 0;

            // A worker that is still alive is reused, and only the timer is restarted if it was
            // stopped.
            if (receiveThread != null && receiveThread.IsAlive)
            {
                if (!refreshTimer.Enabled)
                {
                    refreshTimer.Interval = MIN_MS_BETWEEN_CMDS;
                    // Removing before adding keeps a single subscription. Two subscriptions would
                    // run CheckForDisconnect twice per tick, which would advance the watchdog
                    // twice as fast.
                    refreshTimer.Elapsed -= RefreshTimer_Elapsed;
                    refreshTimer.Elapsed += RefreshTimer_Elapsed;
                    refreshTimer.Enabled = true;
                }

                return;
            }
            // A background thread does not keep the process alive at exit.
            receiveThread = new Thread(DeviceCommunicationThreadWorker) { IsBackground = true };
            receiveThread.Start();

            refreshTimer.Interval = MIN_MS_BETWEEN_CMDS;
            refreshTimer.Elapsed -= RefreshTimer_Elapsed;
            refreshTimer.Elapsed += RefreshTimer_Elapsed;
            refreshTimer.Enabled = true;
        }

        /// <summary>
        /// Runs on a thread-pool thread. Any exception from CheckForDisconnect detaches the handler
        /// and stops the timer, so ConnectionTimeout is raised once and no later tick runs.
        /// </summary>
        private void RefreshTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                CheckForDisconnect();
            }
            catch
            {
                refreshTimer.Elapsed -= RefreshTimer_Elapsed;
                refreshTimer.Enabled = false;
                ConnectionTimeout?.Invoke();
            }
        }

        private void CheckForDisconnect()
        {
            // Re-arms the worker so it may send one more command.
            timeToSendNextCommand = true;

            if (autoRefreshDeviceInfo)
            {
                // The value is compared before it is incremented. Starting from 0, the 21st tick
                // in a row with no received byte sees 20 and trips, which is about 2.1 s at the
                // 100 ms interval.
                if (disconnectWatchdog++ >= 20)
                {
                    Logger.LogMessage("Receive thread detected communication timeout. Setting Hub as Disconnected...", LogEventLevel.Error);
                    exitReceiveThread = true;
                    // Waits for the worker to finish its current pass, so the transport is not
                    // torn down while the worker is sending or reading.
                    receiveThread.Join();
                    DisconnectAndNullify();
                    // The exception reaches the catch in RefreshTimer_Elapsed, which raises
                    // ConnectionTimeout.
                    throw new TimeoutException("Connection Lost");
                }
            }
        }

        private void DeviceCommunicationThreadWorker()
        {
            this.receiveThreadRunning = true;
            exitReceiveThread = false;

            Logger.LogMessage("Entering async device communication thread", LogEventLevel.Debug);
            // Reused for every read. The transport decides how many bytes it fills.
            var buffer = new byte[512];
            // Holds a partial line across reads until its line feed arrives.
            var sb = new StringBuilder();

            try
            {
                while (exitReceiveThread == false)
                {
                    if (timeToSendNextCommand)
                    {
                        // Queued commands go before polling. This loop is the only place that
                        // dequeues, so a nonzero count cannot drop to zero before the Dequeue
                        // under the lock.
                        if (pendingCommands.Count > 0)
                        {
                            string s;
                            lock (queueLock) s = pendingCommands.Dequeue();
                            Logger.LogMessage("Now sending command: " + s, LogEventLevel.Verbose);
                            SendCmdString(s);
                            timeToSendNextCommand = false;
                        }
                        else if (autoRefreshDeviceInfo)
                        {
                            switch (this.autoRefreshState)
                            {
                                case AutoRefreshState.STATUS1:
                                    // Waits until neither status request is still outstanding.
                                    if (this.statusLock1.Complete && this.statusLock2.Complete)
                                    {
                                        this.statusLock1.Reset();
                                        SendCmdString("<F1GETSTATUS>");
                                        this.autoRefreshState = AutoRefreshState.STATUS2;
                                    }
                                    break;
                                case AutoRefreshState.STATUS2:
                                    if (this.statusLock1.Complete && this.statusLock2.Complete)
                                    {
                                        this.statusLock2.Reset();
                                        SendCmdString("<F2GETSTATUS>");
                                        this.statusUpdateCount++;

                                        // Every sixth F2 status inserts one extra query on the
                                        // next tick: CONFIG1 at 6, CONFIG2 at 12, HUBINFO at 18,
                                        // TEMPCOMP1 at 24, TEMPCOMP2 at 30, WIFIIP at 36 and
                                        // WIREDIP at 42. For example, after the sixth F2 status,
                                        // <F1GETCONFIG> is sent and the cycle resumes at STATUS1.
                                        if (this.statusUpdateCount == 6)
                                        {
                                            this.autoRefreshState = AutoRefreshState.CONFIG1;
                                        }
                                        else if (this.statusUpdateCount == 12)
                                        {
                                            this.autoRefreshState = AutoRefreshState.CONFIG2;
                                        }
                                        else if (this.statusUpdateCount == 18)
                                        {
                                            this.autoRefreshState = AutoRefreshState.HUBINFO;
                                        }
                                        else if (this.statusUpdateCount == 24)
                                        {
                                            this.autoRefreshState = AutoRefreshState.TEMPCOMP1;
                                        }
                                        else if (this.statusUpdateCount == 30)
                                        {
                                            this.autoRefreshState = AutoRefreshState.TEMPCOMP2;
                                        }
                                        else if (this.statusUpdateCount == 36)
                                        {
                                            this.autoRefreshState = AutoRefreshState.WIFIIP;
                                        }
                                        else if (this.statusUpdateCount == 42)
                                        {
                                            // Starting again from 0 makes the 42-status cycle
                                            // repeat without end.
                                            this.statusUpdateCount = 0;
                                            this.autoRefreshState = AutoRefreshState.WIREDIP;
                                        }
                                        else
                                        {
                                            this.autoRefreshState = AutoRefreshState.STATUS1;
                                        }
                                    }
                                    break;
                                case AutoRefreshState.CONFIG1:
                                    SendCmdString("<F1GETCONFIG>");
                                    this.autoRefreshState = AutoRefreshState.STATUS1;
                                    break;
                                case AutoRefreshState.CONFIG2:
                                    SendCmdString("<F2GETCONFIG>");
                                    this.autoRefreshState = AutoRefreshState.STATUS1;
                                    break;
                                case AutoRefreshState.HUBINFO:
                                    SendCmdString("<FHGETHUBINFO>");
                                    this.autoRefreshState = AutoRefreshState.STATUS1;
                                    break;
                                case AutoRefreshState.WIFIIP:
                                    SendCmdString("<FHGETWIP>");
                                    this.autoRefreshState = AutoRefreshState.STATUS1;
                                    break;
                                case AutoRefreshState.WIREDIP:
                                    SendCmdString("<FHGETHIP>");
                                    this.autoRefreshState = AutoRefreshState.STATUS1;
                                    break;
                                case AutoRefreshState.TEMPCOMP1:
                                    SendCmdString("<F1GETTCI>");
                                    this.autoRefreshState = AutoRefreshState.STATUS1;
                                    break;
                                case AutoRefreshState.TEMPCOMP2:
                                    SendCmdString("<F2GETTCI>");
                                    this.autoRefreshState = AutoRefreshState.STATUS1;
                                    break;
                            }

                            // This is cleared even when a status state skipped sending because a
                            // lock was still pending, so the next try waits for the next tick.
                            timeToSendNextCommand = false;
                        }
                    }
                    if (IncomingDataAvailable != 0)
                    {
                        int count = ReceiveIncomingData(ref buffer);

                        for (int i = 0; i < count; i++)
                        {
                            // Any byte counts as a sign of life for the watchdog.
                            disconnectWatchdog = 0;

                            // Each byte becomes one char, so there is no multi-byte decoding.
                            // Every byte other than 0x0A, including a carriage return, stays part
                            // of the line.
                            if (buffer[i] == 0xa) // termination character received
                            {
                                ProcessReceivedData(sb.ToString());
                                sb.Clear();
                            }
                            else
                            {
                                sb.Append((char)buffer[i]);
                            }
                        }
                    }

                    Thread.Sleep(RECEIVE_THREAD_SLEEP_TIME);
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the worker after it is logged. The pacing timer keeps
                // ticking, but nothing more is sent or read until CreateAndConnect starts a new
                // thread.
                Logger.LogMessage("An Exception was thrown in async receive thread worker. Ex: " + ex.Message + " Stack Trace: " + ex.StackTrace, LogEventLevel.Error);
            }
            finally
            {
                Logger.LogMessage("Exiting async device communication thread", LogEventLevel.Debug);
                this.receiveThreadRunning = false;
            }
        }

        /// <summary>
        /// Asks the worker to leave its loop and waits for it. The worker notices the flag on its
        /// next pass, after at most one sleep plus any I/O in progress. The pacing timer is left
        /// running.
        /// </summary>
        protected void StopReceiveThread()
        {
            Logger.LogMessage("Stopping Receive thread", LogEventLevel.Debug);

            if (receiveThread == null)
            {
                return;
            }

            if (this.receiveThreadRunning)
            {
                this.exitReceiveThread = true;
                this.receiveThread.Join();
            }

            Logger.LogMessage("Receive thread stopped", LogEventLevel.Debug);
        }

        /// <summary>
        /// Called once per received line, without the line feed. In Idle, the first matching test
        /// in the chain below decides what happens, and a line that matches nothing is dropped.
        /// </summary>
        protected void ProcessReceivedData(string incomingLine)
        {
            switch (interpreterState)
            {
                case InterpreterState.Idle:
                    // response detection 
                    if (incomingLine == "!")
                    {
                        // A line that is exactly "!" is ignored.
                        return;
                    }
                    else if (incomingLine.Contains("STATUS"))
                    {
                        // "STATUS1" 
                        if (incomingLine.Length != 7)
                        {
                            // Accepts only headers of the form "STATUS" plus one character, where
                            // index 6 holds the focuser number. For "STATUS3", 3 parses, then the
                            // return below leaves the state unchanged.
                            return;
                        }

                        char focuserNumber = incomingLine[6];
                        int focuserIndex;

                        if (Int32.TryParse(focuserNumber.ToString(), out focuserIndex) == false)
                        {
                            return;
                        }

                        if (focuserIndex == 1)
                        {
                            // The header alone marks the lock complete, which lets the next status
                            // poll go out before "END" arrives.
                            this.statusLock1.Complete = true;
                            this.responseType = InterpreterResponseType.STATUS1;
                        }
                        else if (focuserIndex == 2)
                        {
                            this.statusLock2.Complete = true;
                            this.responseType = InterpreterResponseType.STATUS2;
                        }
                        else
                        {
                            return;
                        }

                        interpreterState = InterpreterState.WaitingForEnd;
                        responseData.Clear();
                    }
                    else if (incomingLine.Contains("CONFIG"))
                    {
                        //"CONFIG1"
                        if (incomingLine.Length != 7)
                        {
                            return;
                        }

                        char focuserNumber = incomingLine[6];
                        int focuserIndex;

                        if (Int32.TryParse(focuserNumber.ToString(), out focuserIndex) == false)
                        {
                            return;
                        }

                        if (focuserIndex == 1)
                        {
                            this.responseType = InterpreterResponseType.CONFIG1;
                            this.interpreterState = InterpreterState.WaitingForEnd;
                        }
                        else if (focuserIndex == 2)
                        {
                            this.responseType = InterpreterResponseType.CONFIG2;
                            this.interpreterState = InterpreterState.WaitingForEnd;
                        }
                        else
                        {
                            return;
                        }

                        interpreterState = InterpreterState.WaitingForEnd;
                        responseData.Clear();
                    }
                    else if (incomingLine.Contains("HUB INFO"))
                    {
                        this.responseType = InterpreterResponseType.HUBINFO;
                        this.interpreterState = InterpreterState.WaitingForEnd;
                        responseData.Clear();
                    }
                    else if (incomingLine.Contains("WIFI IP INFO"))
                    {
                        this.responseType = InterpreterResponseType.WIFIIP;
                        this.interpreterState = InterpreterState.WaitingForEnd;
                        responseData.Clear();
                    }
                    else if (incomingLine.Contains("HUB IP INFO"))
                    {
                        this.responseType = InterpreterResponseType.WIREDIP;
                        this.interpreterState = InterpreterState.WaitingForEnd;
                        responseData.Clear();
                    }
                    else if (incomingLine.Contains("SCAN INFO"))
                    {
                        this.responseType = InterpreterResponseType.SCANINFO;
                        this.interpreterState = InterpreterState.WaitingForEnd;
                        responseData.Clear();
                    }
                    else if (incomingLine == "M")
                    {
                        // Dequeues handles until it finds one whose waiter has not timed out. An
                        // acknowledgement that arrives with the queue empty is ignored. The lock
                        // covers only the dequeue loop, and Set runs after the lock is released.
                        FocuserManualResetEvent resetEvent = null;

                        lock (queueLock)
                        do
                        {
                            if (this.pendingMoveAcks.Count <= 0)
                            {
                                break;
                            }

                            resetEvent = this.pendingMoveAcks.Dequeue();

                            if (resetEvent == null)
                            {
                                break;
                            }
                        }
                        while (resetEvent.TimeoutOccurred == true);

                        if (resetEvent != null && resetEvent.TimeoutOccurred == false)
                        {
                            resetEvent.Set();
                        }
                    }
                    else if (incomingLine == "SET")
                    {
                        FocuserManualResetEvent resetEvent = null;

                        lock (queueLock)
                        do
                        {
                            if (this.pendingSetAcks.Count <= 0)
                            {
                                break;
                            }

                            resetEvent = this.pendingSetAcks.Dequeue();

                            if (resetEvent == null)
                            {
                                break;
                            }
                        }
                        while (resetEvent.TimeoutOccurred == true);

                        if (resetEvent != null && resetEvent.TimeoutOccurred == false)
                        {
                            resetEvent.Set();
                        }
                    }
                    else if (incomingLine == "HALTED")
                    {
                        FocuserManualResetEvent resetEvent = null;

                        lock (queueLock)
                        do
                        {
                            if (this.pendingHaltAcks.Count <= 0)
                            {
                                break;
                            }

                            resetEvent = this.pendingHaltAcks.Dequeue();

                            if (resetEvent == null)
                            {
                                break;
                            }
                        }
                        while (resetEvent.TimeoutOccurred == true);

                        if (resetEvent != null && resetEvent.TimeoutOccurred == false)
                        {
                            resetEvent.Set();
                        }
                    }
                    else if (incomingLine == "H")
                    {
                        FocuserManualResetEvent resetEvent = null;

                        lock (queueLock)
                        do
                        {
                            if (this.pendingHomeAcks.Count <= 0)
                            {
                                break;
                            }

                            resetEvent = this.pendingHomeAcks.Dequeue();

                            if (resetEvent == null)
                            {
                                break;
                            }
                        }
                        while (resetEvent.TimeoutOccurred == true);

                        if (resetEvent != null && resetEvent.TimeoutOccurred == false)
                        {
                            resetEvent.Set();
                        }
                    }
                    else if (incomingLine.Contains("ER="))
                    {
                        Logger.LogMessage("Firmware error code received: " + incomingLine, LogEventLevel.Error);
                        // Handler exceptions are swallowed so one error line cannot stop the
                        // receive loop.
                        try { FirmwareErrorOccurred(this, new FocuserDataReceivedEventArgs(new List<string>() { incomingLine })); }
                        catch { }
                    }
                    else if (incomingLine.Contains("ERROR ID ="))
                    {
                        Logger.LogMessage("Gemini error code received: " + incomingLine, LogEventLevel.Error);
                        try { FirmwareErrorOccurred(this, new FocuserDataReceivedEventArgs(new List<string>() { incomingLine })); }
                        catch { }
                    }
                    else if (incomingLine.Contains("TEMP COMP"))
                    {
                        //"TEMP COMP 1"
                        if (incomingLine.Length != 11)
                        {
                            return;
                        }

                        char focuserNumber = incomingLine[10];
                        int focuserIndex;

                        if (Int32.TryParse(focuserNumber.ToString(), out focuserIndex) == false)
                        {
                            return;
                        }

                        if (focuserIndex == 1)
                        {
                            this.responseType = InterpreterResponseType.TEMPCOMP1;
                            this.interpreterState = InterpreterState.WaitingForEnd;
                        }
                        else if (focuserIndex == 2)
                        {
                            this.responseType = InterpreterResponseType.TEMPCOMP2;
                            this.interpreterState = InterpreterState.WaitingForEnd;
                        }
                        else
                        {
                            return;
                        }

                        interpreterState = InterpreterState.WaitingForEnd;
                        responseData.Clear();
                    }
                    else if (incomingLine.Contains("PROFILES"))
                    {
                        //"PROFILES"
                        if (incomingLine.Length != 8)
                        {
                            return;
                        }

                        this.responseType = InterpreterResponseType.PROFILES;
                        this.interpreterState = InterpreterState.WaitingForEnd;
                        responseData.Clear();
                    }
                    else if (incomingLine.Contains("VERSIONS"))
                    {
                        //"VERSIONS"
                        if (incomingLine.Length != 8)
                        {
                            return;
                        }

                        this.responseType = InterpreterResponseType.VERSIONS;
                        this.interpreterState = InterpreterState.WaitingForEnd;
                        responseData.Clear();
                    }
                    return;
                case InterpreterState.WaitingForEnd:
                    // data collection response
                    if (incomingLine == "END")
                    {
                        // Each completed response also resets the watchdog before its event is
                        // raised with the collected lines.
                        switch (this.responseType)
                        {
                            case InterpreterResponseType.CONFIG1:
                                this.disconnectWatchdog = 0;
                                Config1Received(this, new FocuserDataReceivedEventArgs(responseData));
                                break;
                            case InterpreterResponseType.CONFIG2:
                                this.disconnectWatchdog = 0;
                                Config2Received(this, new FocuserDataReceivedEventArgs(responseData));
                                break;
                            case InterpreterResponseType.STATUS1:
                                this.disconnectWatchdog = 0;
                                Status1Received(this, new FocuserDataReceivedEventArgs(responseData));
                                break;
                            case InterpreterResponseType.STATUS2:
                                this.disconnectWatchdog = 0;
                                Status2Received(this, new FocuserDataReceivedEventArgs(responseData));
                                break;
                            case InterpreterResponseType.HUBINFO:
                                this.disconnectWatchdog = 0;
                                HubInfoReceived(this, new FocuserDataReceivedEventArgs(responseData));
                                break;
                            case InterpreterResponseType.WIFIIP:
                                this.disconnectWatchdog = 0;
                                WiFiIPSettingsReceived(this, new FocuserDataReceivedEventArgs(responseData));
                                break;
                            case InterpreterResponseType.WIREDIP:
                                this.disconnectWatchdog = 0;
                                WiredIPSettingsReceived(this, new FocuserDataReceivedEventArgs(responseData));
                                break;
                            case InterpreterResponseType.TEMPCOMP1:
                                this.disconnectWatchdog = 0;
                                TempComp1Received(this, new FocuserDataReceivedEventArgs(responseData));
                                break;
                            case InterpreterResponseType.TEMPCOMP2:
                                this.disconnectWatchdog = 0;
                                TempComp2Received(this, new FocuserDataReceivedEventArgs(responseData));
                                break;
                            case InterpreterResponseType.SCANINFO:
                                this.disconnectWatchdog = 0;
                                ScanResultReceived(this, new FocuserDataReceivedEventArgs(responseData));
                                break;
                            case InterpreterResponseType.PROFILES:
                                this.disconnectWatchdog = 0;
                                DeviceTypesRecieved(this, new FocuserDataReceivedEventArgs(responseData));
                                break;
                            case InterpreterResponseType.VERSIONS:
                                this.disconnectWatchdog = 0;
                                VersionDataRecieved(this, new FocuserDataReceivedEventArgs(responseData));
                                break;
                            case InterpreterResponseType.NONE:
                            default:
                                break;
                        }

                        // Returns to Idle after dispatching, so the next line is checked as a
                        // possible header again.
                        this.interpreterState = InterpreterState.Idle;
                    }
                    else
                    {
                        // add data to list
                        responseData.Add(incomingLine);

                        // overflow prevention
                        if (responseData.Count > MAX_RESPONSE_LINE_COUNT)
                        {
                            // The 26th line without "END" drops the response. The lines that
                            // follow are checked in Idle, where a closing "END" matches nothing
                            // and is dropped.
                            this.interpreterState = InterpreterState.Idle;
                        }
                    }
                    return;
            }
        }

        /// <summary>
        /// Queues the command and its acknowledgement handle under one lock, so the order of
        /// handles of each type matches the order of their commands. The command goes out on a
        /// later tick. A handle whose Command is none of the four acknowledgement types is not
        /// queued and so is never set.
        /// </summary>
        public void SendString(string p, FocuserManualResetEvent responseEvent)
        {
            lock (queueLock)
            {
                pendingCommands.Enqueue(p);

                if (responseEvent != null)
                {
                    if (responseEvent.Command == CmdResponseOptions.M)
                    {
                        pendingMoveAcks.Enqueue(responseEvent);
                    }
                    else if (responseEvent.Command == CmdResponseOptions.SET)
                    {
                        pendingSetAcks.Enqueue(responseEvent);
                    }
                    else if (responseEvent.Command == CmdResponseOptions.H)
                    {
                        pendingHomeAcks.Enqueue(responseEvent);
                    }
                    else if (responseEvent.Command == CmdResponseOptions.HALTED)
                    {
                        pendingHaltAcks.Enqueue(responseEvent);
                    }
                }
            }
        }

        /// <summary>
        /// Turning this on starts the polling cycle and the watchdog. Turning it off stops both,
        /// and the watchdog count stays where it was.
        /// </summary>
        public bool AutoRefreshDeviceInfo
        {
            get
            {
                return autoRefreshDeviceInfo;
            }
            set
            {
                autoRefreshDeviceInfo = value;
                Logger.LogMessage("AutoRefreshDeviceInfo set to" + value.ToString(), LogEventLevel.Debug);
            }
        }

        public string[] AvailibleConnectionStrings { get; }

        #endregion
    }
}
