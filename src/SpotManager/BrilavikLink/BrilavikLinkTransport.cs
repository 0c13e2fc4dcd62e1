/*
 * Turns bytes from an ICom into '@'-started, '\r'-terminated text frames, parses them with
 * BrilavikLinkCommands.CheckCommandFrame, and queues valid response frames for whichever send is
 * waiting. Every send method takes one static semaphore, so only one exchange runs at a time
 * across all instances. A send that cannot get the semaphore within 5 s is skipped and returns 0
 * or null. Broadcasts write and then sleep for the transmit time plus a delay. Unicast and
 * specialcast reset cmdReceivedEvent, drain cmdQueue, write, then wait on the event for the reply.
 * Each written frame and each received line is reported through MasterLinkMonitor_Event.
 */
using System;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Threading;
using System.IO;
using SpotManager.Com;
using SpotManager.Export;
using SpotManager.BrilavikLink.Devices;
using SpotManager.Logging;

namespace SpotManager.BrilavikLink
{
    public class BrilavikLinkTransport : IDisposable
    {
        /// <summary>
        /// Static, so it is shared by every transport in the process. Transports on different ports
        /// still serialise against each other. A count of 1 makes it an awaitable mutex.
        /// </summary>
        private static readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// The receive handler fills this with valid response frames. Unicast and specialcast drain
        /// it before each request so that an older frame is not taken as the reply.
        /// </summary>
        private ConcurrentQueue<BrilavikLinkCmdFrame> cmdQueue = new ConcurrentQueue<BrilavikLinkCmdFrame>();

        /// <summary>
        /// Base wait in ms for a unicast or specialcast reply. SendBroadcast may raise it on
        /// network coms, within the min and max below.
        /// </summary>
        private int responseTimeout = 200;
        public int ResponseTimeout
        {
            get
            {
                return responseTimeout;
            }
            set
            {
                responseTimeout = value;
            }
        }
        /// <summary>
        /// Lower bound for the raise in SendBroadcast: a computed value below it leaves
        /// responseTimeout unchanged.
        /// </summary>
        private int responseTimeoutMin = 200;
        public int ResponseTimeoutMin
        {
            get
            {
                return responseTimeoutMin;
            }
            set
            {
                responseTimeoutMin = value;
            }
        }
        /// <summary>
        /// Upper bound for the raise in SendBroadcast: any computed value at or above it sets
        /// responseTimeout to exactly this.
        /// </summary>
        private int responseTimeoutMax = 300;
        public int ResponseTimeoutMax
        {
            get
            {
                return responseTimeoutMax;
            }
            set
            {
                responseTimeoutMax = value;
            }
        }


        /// <summary>
        /// Starts signalled and, being manual-reset, stays set until reset. Senders therefore Reset
        /// it before each write, or a Set left over from an earlier frame would end the next wait
        /// at once.
        /// </summary>
        ManualResetEvent cmdReceivedEvent = new ManualResetEvent(true);


        public CancellationTokenSource NullFrameCancellationTokenSource;

        private ICom iCom;
        public ICom ICom
        {
            get
            {
                return iCom;
            }
            set
            {
                iCom = value;
            }
        }

        /// <summary>
        /// Counts network broadcast writes that took over 400 ms. Being static, it is summed over
        /// all instances.
        /// </summary>
        public static int SlowComDetected = 0;

        /// <summary>
        /// Frame being assembled, starting with its '@'.
        /// </summary>
        private string recString = string.Empty;
        /// <summary>
        /// Characters appended after '@'; -1 means outside a frame, so incoming bytes go to
        /// crapString instead.
        /// </summary>
        private int dataCnt = 0;
        /// <summary>
        /// Text received outside a frame, reported when a '\r' ends it or in 64-character chunks.
        /// </summary>
        string crapString = string.Empty;
        private DateTime interPrevTime = DateTime.Now;

        /// <summary>
        /// Counts nonzero received bytes only; the setter lets a caller reset it.
        /// </summary>
        private int bytesReceivedCount = 0;
        public int BytesReceivedCount
        {
            get { return this.bytesReceivedCount; }
            set { this.bytesReceivedCount = value; }
        }                
        /// <summary>
        /// Forwards to the com. With no com it reads 0 and ignores writes.
        /// </summary>
        public int FramingErrorCount
        {
            get
            {
                if (this.iCom != null)
                {
                    return this.iCom.FramingErrors;
                }
                else
                {
                    return 0;
                }
            }
            set
            {
                if (this.iCom != null)
                {
                    this.iCom.FramingErrors = value;
                }
            }
        }

        /// <summary>
        /// Raised for every frame written and every line received, including text that did not
        /// parse.
        /// </summary>
        public delegate void MasterLinkMonitorEvent(object sender, BrilavikLinkMasterMonitorEventArgs data);
        public event MasterLinkMonitorEvent MasterLinkMonitor_Event;

        /// <summary>
        /// Ms added after each broadcast's transmit time, scaled by the caller's multiplier.
        /// </summary>
        private int broadcastDelay = 100;
        public int BroadcastDelay
        {
            get
            {
                return broadcastDelay;
            }
            set
            {
                broadcastDelay = value;
            }
        }

        public bool LinkIsUp { get; set; }

        /// <summary>
        /// iCom must not be null here, because the subscription dereferences it. Dispose removes
        /// this handler.
        /// </summary>
        public BrilavikLinkTransport(ICom iCom)
        {
            this.iCom = iCom;

            this.iCom.Receive += OnICom_Receive;
        }

        /// <summary>
        /// Keeps the receive callbacks one at a time, so recString, dataCnt and crapString are
        /// changed by only one buffer at a time.
        /// </summary>
        private object lockReceive = new object();

        private void OnICom_Receive(object sender, ComReceiveEventArgs data)
        {
            lock (lockReceive)
            {
                // Writes to the console, on every callback, the name of the method three frames up
                // the stack and the received text.
                var st = new System.Diagnostics.StackTrace();
                Console.WriteLine("Called by: " + st.GetFrame(3).GetMethod().Name + " -> " + data.Text);

                try
                {
                    for (int i = 0; i < data.Buffer.Length; i++)
                    {
                        // Zero bytes still pass through the parser below; they are only left out
                        // of the count.
                        if (data.Buffer[i] != 0)
                        {
                            bytesReceivedCount++;
                        }

                        // An '@' always starts a new frame, dropping any partial frame collected
                        // so far.
                        if (data.Buffer[i] == '@')
                        {
                            dataCnt = 0;
                            recString = ((char)data.Buffer[i]).ToString();
                        }
                        else if (data.Buffer[i] == '\r')
                        {
                            bool foundMessage = false;
                            DateTime recTime = DateTime.Now;
                            // A recString of only "@", or an empty one, is not parsed; any
                            // out-of-frame text gathered is reported instead.
                            if (recString.Length > 1)   // Avoid Return messages
                            {
                                BrilavikLinkCmdFrame iCmdFrame = BrilavikLinkCommands.CheckCommandFrame(recString);
                                if (iCmdFrame != null && iCmdFrame.IsValid)
                                {
                                    // Valid frames that are not responses are not queued. They
                                    // fall through and are reported with the valid flag false.
                                    if (iCmdFrame.IsResponse)
                                    {
                                        OnMasterLinkMonitorEvent(new BrilavikLinkMasterMonitorEventArgs(recString, true, true, iCmdFrame, recTime, 0));
                                        cmdQueue.Enqueue(iCmdFrame);
                                        // Set comes after Enqueue, so a woken sender always finds
                                        // the frame in the queue.
                                        cmdReceivedEvent.Set();
                                        foundMessage = true;
                                    }
                                }

                                if (!foundMessage)
                                    OnMasterLinkMonitorEvent(new BrilavikLinkMasterMonitorEventArgs(recString, false, true, (BrilavikLinkCmdFrame)null, recTime, 0));
                            }
                            else
                            {
                                if (crapString.Length > 0)
                                    OnMasterLinkMonitorEvent(new BrilavikLinkMasterMonitorEventArgs(crapString, false, true, (BrilavikLinkCmdFrame)null, recTime, 0));
                            }

                            crapString = string.Empty;
                            recString = string.Empty;
                            // Bytes after the '\r' go to crapString until the next '@'.
                            dataCnt = -1;
                        }
                        else if (dataCnt >= BrilavikLinkCmdFrame.CmdMaxCharLength)
                        {
                            dataCnt = -1;
                        }
                        else if (dataCnt >= 0)
                        {
                            recString += ((char)data.Buffer[i]).ToString();
                            dataCnt++;
                        }
                        else
                        {
                            crapString += ((char)data.Buffer[i]).ToString();
                            // Chunking at 64 keeps text between frames from growing without limit.
                            // These chunks carry no receive time.
                            if (crapString.Length >= 64)
                            {
                                OnMasterLinkMonitorEvent(new BrilavikLinkMasterMonitorEventArgs(crapString, false, true, (BrilavikLinkCmdFrame)null, null, 0));
                                crapString = string.Empty;
                            }
                        }
                    }
                }
                catch (Exception exc)
                {
                    // On an exception the remaining bytes of this buffer are dropped; the parse
                    // state stays as it was.
                    Log.Instance.LogError("OnICom_Receive err: " + exc.Message);
                }
            }
        }

        /// <summary>
        /// Handlers run on the caller's thread. For received frames that is inside lockReceive.
        /// </summary>
        protected void OnMasterLinkMonitorEvent(BrilavikLinkMasterMonitorEventArgs args)
        {
            if (this.MasterLinkMonitor_Event != null)
            {
                this.MasterLinkMonitor_Event(this, args);
            }
        }

        public bool IsOpen()
        {
            if ((this.iCom != null) && 
                this.iCom.IsOpen())
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reports the frame without its '\r', re-parsed to get the validity flag, together with
        /// the attempt index. It then writes the full string. The character count it returns drives
        /// the callers' timing. With no com nothing is sent, but the length is still returned. It
        /// returns 0 only if an exception comes before cmdString is set.
        /// </summary>
        private async Task<int> Write(BrilavikLinkCmdFrame cmdFrameWrite, int retry = 0)
        {
            string cmdString = string.Empty;
            try
            {
                string cmdStr = cmdFrameWrite.ToString().Trim('\r');
                BrilavikLinkCmdFrame cmdFrame = BrilavikLinkCommands.CheckCommandFrame(cmdStr);
                OnMasterLinkMonitorEvent(new BrilavikLinkMasterMonitorEventArgs(cmdStr, cmdFrame != null && cmdFrame.IsValid, false, cmdFrame, null, retry));

                cmdString = cmdFrameWrite.ToString();
                if (this.iCom != null)
                    await this.iCom.Write(cmdString);

                // When the option is on, each transmitted string is appended to ComTxDump.txt in
                // the working directory.
                if (BrilavikOptions.ComTxToFile)
                    File.AppendAllText("ComTxDump.txt", cmdString);
            }
            catch (Exception exc)
            {
                Log.Instance.LogError("SendBroadcast error: " + exc.Message);
            }

            return cmdString.Length;
        }

        /// <summary>
        /// Same as the command overload, but DMX frames are reported as valid without parsing, and
        /// always with attempt 0.
        /// </summary>
        private async Task<int> Write(BrilavikLinkDmxFrame dmxFrameWrite)
        {
            string cmdString = string.Empty;
            try
            {
                string cmdStr = dmxFrameWrite.ToString().Trim('\r');
                OnMasterLinkMonitorEvent(new BrilavikLinkMasterMonitorEventArgs(cmdStr, true, false, dmxFrameWrite, null, 0));

                cmdString = dmxFrameWrite.ToString();
                if (this.iCom != null)
                    await this.iCom.Write(cmdString);

                if (BrilavikOptions.ComTxToFile)
                    File.AppendAllText("ComTxDump.txt", cmdString);
            }
            catch (Exception exc)
            {
                Log.Instance.LogError("SendBroadcast error: " + exc.Message);
            }

            return cmdString.Length;
        }

        /// <summary>
        /// Sends without waiting for a reply, then holds the semaphore while it sleeps, so that the
        /// line is clear before the next exchange.
        /// </summary>
        public async Task<int> SendBroadcast(BrilavikLinkCmdFrame cmdFrame, int multiplier = 1)
        {
            int writeBytes = 0;

            try
            {
                if (await semaphore.WaitAsync(5000))
                {
                    try
                    {
                        bool skipDelay = false;
                        DateTime startSend = DateTime.Now;
                        writeBytes = await Write(cmdFrame); // Write call

                        // writeBytes * 10000 / BaudRate is the transmit time in ms at 10 bits per
                        // character. For example, 20 characters at 9600 baud give 200000 / 9600 =
                        // 20 ms (integer division), plus 100 × 1 gives a 120 ms sleep.
                        int sleepTime = writeBytes * 10000 / iCom.BaudRate + broadcastDelay * multiplier;

                        // A network com returns from Write only after some real delay, so the
                        // elapsed time is measured and used below.
                        if(iCom?.IsNetworkCom ?? false)
                        {
                            double delta_time = (DateTime.Now - startSend).TotalMilliseconds;

                            Console.WriteLine($"BC write time: {delta_time}ms");

                            if(delta_time > 25.0)
                            {
                                // Candidate timeout is the write time plus 200 ms, and the timeout
                                // is only ever raised. With min 200 and max 300: 60 ms gives 260
                                // and sets it to 260; 150 ms gives 350 and caps it at 300.
                                int increase_time = (int)delta_time + 200;

                                if((increase_time) >= responseTimeout)
                                {
                                    if ((increase_time) >= responseTimeoutMax)
                                    {
                                        responseTimeout = responseTimeoutMax;
                                    }
                                    else
                                    {
                                        if ((increase_time) >= responseTimeoutMin)
                                        {
                                            responseTimeout = increase_time;
                                        }
                                    }
                                    Console.WriteLine($"Response time increased: {responseTimeout}ms");
                                }
                                
                            }
                            
                            // Over 400 ms the sleep is skipped and the slow counter goes up. If
                            // the write already took the whole sleepTime, the sleep is also
                            // skipped. Otherwise only the remainder is slept: with sleepTime 120
                            // and 30 ms elapsed, it sleeps 90.
                            if (delta_time > 400.0)
                            {
                                skipDelay = true;

                                SlowComDetected++;
                            }
                            else if (delta_time >= sleepTime)
                            {
                                skipDelay = true;
                            }
                            else
                            {
                                if (delta_time > 10.0)
                                    sleepTime -= (int)delta_time; // Sleeps for the rest of the sleepTime
                            }
                        }

                        if (!skipDelay)
                            await Task.Delay(sleepTime);
                    }
                    finally
                    {
                        // Released in finally, so a failing write or delay does not block every
                        // other sender.
                        semaphore.Release();
                    }
                }
            }
            catch (Exception exc)
            {
                Log.Instance.LogError("SendBroadcast error: " + exc.Message);
            }

            return writeBytes;
        }


        /// <summary>
        /// Tries up to 3 times and stops at the first reply whose DeviceID and Command match.
        /// DeviceType must match as well unless the request's type is 0. Returns the frame from the
        /// last attempt. That is null after a timeout, and null without touching the module when
        /// the semaphore is not acquired.
        /// </summary>
        public async Task<BrilavikLinkCmdFrame> SendUnicast(BrilavikLinkCmdFrame requestCmdFrame, BrilavikLinkModule module, int extraWaitTimeMs = 0)
        {
            int writeBytes = 0;
            bool replyOK = false;
            BrilavikLinkCmdFrame responseCmdFrame = null;

            if (await semaphore.WaitAsync(5000))
            {
                try
                {
                    // IsUpdating is set only for device types below GroupCastMin. The finally
                    // block clears it with the same test.
                    if(requestCmdFrame.DeviceType < (byte)BrilavikLinkDevices.DeviceTypes.GroupCastMin && module != null)
                        module.IsUpdating = true;

                    for (int i = 0; i < 3; i++)
                    {
                        if (this.iCom != null)
                        {
                            // Reset comes before the drain and the write, so only a frame arriving
                            // after this point can end the wait below.
                            cmdReceivedEvent.Reset();
                            while (!cmdQueue.IsEmpty)
                            {
                                cmdQueue.TryDequeue(out responseCmdFrame);
                                // Could be that a module is returning frames not asked for
                            }
                            responseCmdFrame = null;
                            replyOK = false;

                            // The attempt index goes to the monitor event as the retry count.
                            writeBytes = await Write(requestCmdFrame, i);

                            if (this.iCom != null)
                            {
                                // See manual for formula
                                int rt = responseTimeout + writeBytes * 10000 / this.iCom.BaudRate + extraWaitTimeMs;
                                // Wait is responseTimeout plus transmit time plus extraWaitTimeMs.
                                // For example, 200 + 20 + 0 = 220 ms for 20 characters at 9600
                                // baud.
                                if (cmdReceivedEvent.WaitOne(rt)) // ResponseTimeout
                                {
                                    // Only the first queued frame is checked. If it does not
                                    // match, this attempt counts as failed and the request is sent
                                    // again.
                                    replyOK = cmdQueue.TryDequeue(out responseCmdFrame);
                                    if (replyOK)
                                    {
                                        if ((requestCmdFrame.DeviceType == 0 || responseCmdFrame.DeviceType == requestCmdFrame.DeviceType)
                                            && responseCmdFrame.DeviceID == requestCmdFrame.DeviceID && responseCmdFrame.Command == requestCmdFrame.Command)
                                        {
                                            module?.SetComQuality(true);
                                            // Short pause after a match, taken before the loop
                                            // ends and the semaphore is released.
                                            await Task.Delay(2);
                                            break;          // OK
                                        }

                                    }
                                    module?.SetComQuality(false);
                                }
                                else
                                {
                                    module?.SetComQuality(false);
                                    // A timeout adds 20 ms before the next attempt.
                                    await Task.Delay(20);
                                }

                                await Task.Delay(2);
                                // Make it possible for the spot to respond without collision ( If many send the same message at the same time)
                            }

                        }
                    }

                    // replyOK is reset on each attempt, so this records whether the last attempt
                    // dequeued a frame.
                    if (module != null)
                        module.ComOK = replyOK;
                }
                catch (Exception exc)
                {
                    Log.Instance.LogError("SendUnicast error: " + exc.Message);
                }
                finally
                {
                    // Runs even after an exception, so the module is not left marked as updating.
                    if (requestCmdFrame.DeviceType < (byte)BrilavikLinkDevices.DeviceTypes.GroupCastMin && module != null)
                        module.IsUpdating = false;

                    semaphore.Release();
                }
            }

            return responseCmdFrame;
        }

        /// <summary>
        /// Single attempt with 400 ms added to the wait and no matching. Returns the first frame
        /// queued after the write, or null. Needs a com when called; otherwise it returns null
        /// without sending.
        /// </summary>
        public async Task<BrilavikLinkCmdFrame> SendSpecialcast(BrilavikLinkCmdFrame reqeustCmdFrame)
        {
            int writeBytes = 0;
            BrilavikLinkCmdFrame responseCmdFrame = null;

            try
            {
                if (this.iCom != null)
                {
                    if (await semaphore.WaitAsync(5000))
                    {
                        try
                        {
                            cmdReceivedEvent.Reset();
                            while (!cmdQueue.IsEmpty)
                            {
                                cmdQueue.TryDequeue(out responseCmdFrame);
                                // Could be that a module is returning frames not asked for
                            }
                            responseCmdFrame = null;

                            writeBytes = await Write(reqeustCmdFrame);

                            if (this.iCom != null)
                            {
                                // For example, 200 + 400 + 20 = 620 ms for 20 characters at 9600
                                // baud.
                                if (cmdReceivedEvent.WaitOne(responseTimeout + 400 + writeBytes * 10000 / this.iCom.BaudRate)) // ResponseTimeout
                                {
                                    cmdQueue.TryDequeue(out responseCmdFrame);
                                    await Task.Delay(5);
                                }
                            }
                        }
                        finally
                        {
                            semaphore.Release();
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Log.Instance.LogError("SendSpecialcast error: " + exc.Message);
            }

            return responseCmdFrame;
        }

        /// <summary>
        /// Same timing as SendBroadcast but without the network adjustment: it always sleeps the
        /// full transmit time plus the scaled delay.
        /// </summary>
        public async Task<int> SendDmxBroadcast(BrilavikLinkDmxFrame cmdFrame, int multiplier = 1)
        {
            int writeBytes = 0;

            try
            {
                if (await semaphore.WaitAsync(5000))
                {
                    try
                    {
                        writeBytes = await Write(cmdFrame);
                        await Task.Delay(writeBytes * 10000 / iCom.BaudRate + broadcastDelay * multiplier);
                    }
                    finally
                    {
                        semaphore.Release();
                    }
                }
            }
            catch (Exception exc)
            {
                Log.Instance.LogError("SendDmxBroadcast error: " + exc.Message);
            }

            return writeBytes;
        }

        /// <summary>
        /// Being async void, it returns to the caller at the first await. The unsubscribe can
        /// therefore happen after Dispose returns, and the caller cannot observe its exceptions. It
        /// waits up to 5 s for a running exchange; if it cannot get the semaphore, the handler
        /// stays attached.
        /// </summary>
        public async void Dispose()
        {
            if (this.iCom != null)
            {
                if (await semaphore.WaitAsync(5000))
                {
                    try
                    {
                        // Later sends still run, but Write then sends nothing.
                        this.iCom.Receive -= OnICom_Receive;
                        this.iCom = null;
                    }
                    finally
                    {
                        semaphore.Release();
                    }
                }
            }
        }
    }
}
