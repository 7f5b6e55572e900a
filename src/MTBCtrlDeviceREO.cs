using System;
using System.Collections;
using System.Collections.Generic;
using CZCANSRVLib;
using ZENLELIO.MTB.Api;
using log4net;
using ZENLELIO.MTB.MicControl;
using System.Threading;
using ZENLELIO.MTB.MicControl.Can29;
using System.Reflection;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// message data object to exchange over queue
    /// </summary>
    public class MsgParams
    {
        public short CmdClass;
        public short CmdNr;
        public short CmdSubNr;
        public object Data;
        public int[] StartConditions;
        public CompletionFuncDelegate CompletionFunc;
        public object Answer;
        public MsgParams(short cmdClass, short cmdNr, short cmdSubNr, object data,
            int[] startConditions, CompletionFuncDelegate completionFunc)
        {
            CmdClass = cmdClass;
            CmdNr = cmdNr;
            CmdSubNr = cmdSubNr;
            Data = data;
            StartConditions = startConditions;
            CompletionFunc = completionFunc;
            Answer = null;
        }

        /// <summary>
        /// Copies the request but starts with no answer. The Data and StartConditions references
        /// are shared, not cloned.
        /// </summary>
        public MsgParams(MsgParams source)
        {
            CmdClass = source.CmdClass;
            CmdNr = source.CmdNr;
            CmdSubNr = source.CmdSubNr;
            Data = source.Data;
            StartConditions = source.StartConditions;
            CompletionFunc = source.CompletionFunc;
            Answer = null;
        }
    }

    /// <summary>
    /// Device on the REO bus. Asynchronous commands are queued to one dispatcher thread, while
    /// synchronous commands and monitoring requests go directly to the CAN port.
    /// </summary>
    public class MTBCtrlDeviceREO : MTBCtrlCan29Device, IDeviceREO
    {
        private static readonly ILog log =
            LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        ///  state of the nodes on the REO bus (if available)
        ///  0x01 - KKL
        ///  0x02 - KR
        ///  0x04 - KR2
        /// </summary>
        private int m_NodeStates;

        /// <summary>
        /// last read state byte
        /// bit0...start control active
        /// bit1...busy
        /// bit2...settled
        /// bit3...failure
        /// bit4...error active
        /// bit5...has been initialized
        /// </summary>
        private int m_RunningState;

        /// <summary>
        /// message queue
        /// </summary>
        private Queue m_MessageQueueAsync;
        private Queue m_MessageQueue;
        /// <summary>
        /// message thread to dispatch async messages
        /// </summary>
        private Thread m_MessageThread;
        /// <summary>
        /// flag to terminate / lock message thread
        /// </summary>
        private bool m_RunMessageThread;
        /// <summary>
        /// signals an available message in the queue
        /// </summary>
        private ManualResetEvent m_MessageAvailableEvent;
        /// <summary>
        /// signals the completion of any command
        /// </summary>
        private ManualResetEvent m_CompletionEvent;
        /// <summary>
        /// the last sent command message
        /// </summary>
        private MsgParams m_LastSentCommand;
        /// <summary>
        /// special byte for monitoring used by SetPosition
        /// </summary>
        protected byte m_MonitoringByte;

        /// <summary>
        /// constructor inits message thread
        /// </summary>
        /// <param name="root">
        /// MTBCtrlRoot
        /// </param>
        public MTBCtrlDeviceREO(MTBCtrlRoot root)
            : base(root)
        {
            // -1 means not yet read. NodeStates reads the nodes on first access and tries again on
            // later accesses while the read keeps failing.
            m_NodeStates = -1;
            m_ApplicationNameDefine = "";
            m_MessageAvailableEvent = new ManualResetEvent(false);
            m_MessageQueueAsync = new Queue();
            // All queue access goes through this synchronized wrapper, since SendMsg enqueues on
            // caller threads while DoMessageQueue dequeues.
            m_MessageQueue = Queue.Synchronized(m_MessageQueueAsync);
            m_RunMessageThread = true;
            m_MessageThread = new Thread(new ThreadStart(DoMessageQueue));
            m_MessageThread.Name = "REO Message Thread";
            // Background thread, so it does not keep the process alive if Dispose is not called.
            m_MessageThread.IsBackground = true;
            m_MessageThread.Start();
            m_CompletionEvent = new ManualResetEvent(false);
            // Starts with all bits set, so StartMonitoring sends 0xFF until StopMonitoring has
            // cleared bits. For example, 0xFF | 0x02 is still 0xFF.
            m_MonitoringByte = 0xFF;
        }

        /// <summary>
        /// Get or set the last read running state from REO bus node
        /// </summary>
        public int RunningState
        {
            get { return m_RunningState; }
            set { m_RunningState = value; }
        }

        /// <summary>
        /// determines the node states on the REO bus
        /// </summary>
        /// <returns>
        /// state bits for each available node
        ///  0x01 - KKL
        ///  0x02 - KR
        ///  0x04 - KR2
        /// </returns>
        public int NodeStates
        {
            get
            {
                if (m_NodeStates == -1)
                {
                    // initial call
                    ReadNodeStates();
                }
                return m_NodeStates;
            }
        }

        /// <summary>
        /// reads and handles the available nodes on REO bus
        /// </summary>
        /// <returns></returns>
        private bool ReadNodeStates()
        {
            object data;
            if (!m_CanPort.SendReadCan29Msg(
                m_CanNodeAddress, 0x10, (short)REOClasses.EXTENDED,
                (short)REOCommands.INIT,(short)ExtendedSubCommands.INITREPLY,
                null, out data,
                m_CanProcID, 0))
                return false;
            // Only the first reply byte is kept, so m_NodeStates is 0..255 after a successful
            // read.
            m_NodeStates = ((byte[])data)[0];
            return true;
        }

        /// <summary>
        /// reads the actual running state of a device
        /// </summary>
        /// <returns>running state</returns>
        public byte ReadRunningState(short cmdNr)
        {
            // No port gives 0xFF and a failed or empty read gives 0. StartConditionsMet masks both
            // with 0x1F.
            if (m_CanPort == null)
                return 0xFF;
            object data;
            if (!m_CanPort.SendReadCan29Msg(
                m_CanNodeAddress, 0x10,(short)REOClasses.EXTENDED,
                cmdNr, (short)ExtendedSubCommands.STATUSREPLY,
                null, out data, m_CanProcID,0))
                return 0;
            if (data != null)
            {
                byte[] bdata = (byte[])data;
                if (bdata.Length > 0)
                    return bdata[0];
            }
            return 0;
        }

        /// <summary>
        /// eval whether any component of this device is in monitoring mode
        /// </summary>
        /// <returns></returns>
        private bool ComponentIsMonitoring()
        {
            lock (m_Components.SyncRoot)
            {
                foreach (DictionaryEntry myDE in m_Components)
                {
                    if (((MTBCtrlComponent)myDE.Value).IsMonitoring)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// determines whether 'startConditions' are met, e.g. the actual running state
        /// of device must match any of the conditions
        /// </summary>
        /// <param name="cmdNr">
        /// command number 
        /// </param>
        /// <param name="startConditions">
        /// list of running state conditions
        /// </param>
        /// <returns>
        /// whether conditions are met or not
        /// </returns>
        public bool StartConditionsMet(short cmdNr, params int[] startConditions)
        {
            // A negative first entry disables the check. The array must hold at least one element,
            // because indexing an empty startConditions throws.
            if (startConditions[0] >= 0)
            {
                // a start condition are specified, check it
                int state;
                // if the device is monitored by now -> use local actual state
                if (!ComponentIsMonitoring())
                    state = ReadRunningState(cmdNr);
                else
                    state = m_RunningState;
                // Keeps bits 0..4 and drops bit5 (has been initialized), so a state of 0x24 is
                // compared as 0x04. With no CAN port ReadRunningState returns 0xFF, which becomes
                // 0x1F here.
                state = state & 0x1F;
                bool isOk = false;
                for (int i = 0; i < startConditions.Length; i++)
                    if (state == startConditions[i])
                    {
                        isOk = true;
                        break;
                    }
                if (!isOk)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// message dispatcher thread which handle messages added by SendMsg(..)
        /// </summary>
        public void DoMessageQueue()
        {
            if (log.IsDebugEnabled)
                log.DebugFormat("DoMessageQueue: meassage queue thread started, ThreadId = {0}",Thread.CurrentThread.ManagedThreadId);
            while (m_RunMessageThread)
            {
                try
                {
                    // Reset comes before the queue is drained. A message enqueued during draining
                    // is then either picked up by the Count check below or leaves the event set
                    // for the next WaitOne. Resetting after draining could lose such a signal.
                    m_MessageAvailableEvent.WaitOne();
                    m_MessageAvailableEvent.Reset();
                    while (m_RunMessageThread && (m_MessageQueue.Count > 0))
                    {
                        MsgParams msg = (MsgParams)m_MessageQueue.Dequeue();
                        // wait while start conditions are not met
                        while (!StartConditionsMet(msg.CmdNr, msg.StartConditions))
                            Thread.Sleep(10);
                        // send command
                        if (m_CanPort != null)
                        {
                            // These classes are sent as RTR without waiting for an answer, and
                            // their completion function is not called here.
                            if (msg.CmdClass == (short)REOClasses.OUTPUT_CONTROL ||
                                msg.CmdClass == (short)REOClasses.INPUT_CONTROL)
                            {
                                m_CanPort.SendMessage(
                                    CZCom_MessageType.CZCom_MsgType_RTR,
                                    m_CanNodeAddress, 0x10, msg.CmdClass, msg.CmdNr,
                                    msg.CmdSubNr, m_CanProcID, msg.Data);
                            }
                            else
                            {
                                object answer;
                                // On failure or after the 60000 timeout the message is dropped and
                                // its completion function is not called.
                                if (!m_CanPort.SendReadCan29Msg(
                                    m_CanNodeAddress, 0x10, msg.CmdClass, msg.CmdNr,
                                    msg.CmdSubNr, msg.Data, out answer, m_CanProcID, 60000))
                                    continue;
                                if (msg.CompletionFunc != null)
                                {
                                    // The answer is set on a copy handed to the callback. Data and
                                    // StartConditions are shared by reference.
                                    MsgParams ansMsg = new MsgParams(msg);
                                    ansMsg.Answer = answer;
                                    msg.CompletionFunc(ansMsg);
                                }
                            }
                        }
                    }
                }

                catch (ThreadInterruptedException)
                {
                    if (log.IsDebugEnabled)
                        log.DebugFormat("DoMessageQueue: ThreadInterruptException --> stop meassage queue thread, ThreadId = {0}", Thread.CurrentThread.ManagedThreadId);
                }
                catch (ThreadAbortException)
                {
                    log.InfoFormat("DoMessageQueue: ThreadAbortException --> stop meassage queue thread, ThreadId = {0}", Thread.CurrentThread.ManagedThreadId);
                }
                catch (Exception ex)
                {
                    if (log.IsErrorEnabled)
                        log.Error("DoMessageQueue: Exception: " + ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// sends any message to REO bus:
        /// - adds the message to the queue and sets the message available event as signal for the
        ///   message thread which than dispatches the command
        /// - if the command is a read command than the command will be send synchronous
        /// </summary>
        /// <param name="mode"></param>
        /// <param name="cmdClass"></param>
        /// <param name="cmdNr"></param>
        /// <param name="cmdSubNr"></param>
        /// <param name="data"></param>
        /// <param name="completionFunc"></param>
        /// <param name="startConditions"></param>
        /// <returns></returns>
        public bool SendMsg(MTBCmdSetModes mode, short cmdClass, short cmdNr,
            short cmdSubNr, object data, CompletionFuncDelegate completionFunc,
            params int[] startConditions)
        {
            // Without SYNC the call returns true as soon as the message is queued, not when it is
            // sent. Start conditions are checked later on the message thread.
            if ((mode & MTBCmdSetModes.SYNC) != MTBCmdSetModes.SYNC)
            {
                if (cmdSubNr == (short)ExtendedSubCommands.SETMONITORING)
                {
                    // messages of type SETMONITORING have to be send directly
                    if (!m_CanPort.SendMessage(
                        CZCom_MessageType.CZCom_MsgType_RTR,
                        m_CanNodeAddress, 0x10, cmdClass, cmdNr,
                        cmdSubNr, m_CanProcID, data))
                        return false;
                }
                else
                {
                    MsgParams newMsg = new MsgParams(cmdClass, cmdNr, cmdSubNr, data, startConditions, completionFunc);
                    m_MessageQueue.Enqueue(newMsg);
                    m_MessageAvailableEvent.Set();
                }
            }
            else
            {
                // The caller blocks here, polling every 10 ms without a timeout.
                while (!StartConditionsMet(cmdNr, startConditions))
                    Thread.Sleep(10);

                // Only GETINPUT waits for an answer. Its data is not sent but is copied into the
                // message passed to completionFunc. Other classes go out as RTR and completionFunc
                // is not called.
                if (cmdClass == (short)REOClasses.GETINPUT)
                {
                    object answer;
                    if (!m_CanPort.SendReadCan29Msg(
                        m_CanNodeAddress, 0x10, cmdClass, cmdNr,
                        cmdSubNr,null, out answer, m_CanProcID, 60000))
                        return false;
                    if (completionFunc != null)
                    {
                        MsgParams ansMsg = new MsgParams(cmdClass, cmdNr, cmdSubNr, data, startConditions, completionFunc);
                        ansMsg.Answer = answer;
                        completionFunc(ansMsg);
                    }
                }
                else
                {

                    if (!m_CanPort.SendMessage(
                        CZCom_MessageType.CZCom_MsgType_RTR,
						m_CanNodeAddress, 0x10, cmdClass, cmdNr,
						cmdSubNr, m_CanProcID, data))
						
                        return false;
                }
            }
            return true;
        }


        protected override void AnalyseMessage(CZCom_MessageType msgType, short destAddr, short sourceAddr, 
            short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
        {

            // The base class sees every message before the filtering below.
            base.AnalyseMessage(msgType, destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, message);

            byte[] myMessage = null;
            // A DBNull payload leaves myMessage null.
            if (message != DBNull.Value)
            {
                myMessage = (byte[])message;
            }
            // irrelevant messages are received as well on the CAN bus, so filter the relevant ones out
            if (msgType != CZCom_MessageType.CZCom_MsgType_INF ||
                sourceAddr != m_CanNodeAddress ||
                PID != m_CanProcID)
            {
                return;
            }

            switch ((REOClasses)cmdClass)
            {
                case REOClasses.RUNNINGSTATE:
                    if (cmdSubNr == (short)REOSubClasses.ANS)
                    {
                        // update the device's running state
                        m_RunningState = myMessage[0];
                    }
                    break;
                case REOClasses.INPUT_CONTROL:
                case REOClasses.OUTPUT_CONTROL:
                    if (m_LastSentCommand != null)
                        if (cmdNr == m_LastSentCommand.CmdNr &&
                            cmdSubNr == m_LastSentCommand.CmdSubNr)
                        {
                            // Cleared before signalling, so a later answer with the same numbers
                            // does not signal again.
                            m_LastSentCommand = null;
                            m_CompletionEvent.Set();
                        }
                    break;
            }
        }


        /// <summary>
        /// Starts monitoring of a device.
        /// </summary>
        /// <param name="cmdNr">
        /// device number on REO bus
        /// </param>
        /// <returns>
        /// true if ok, false otherwise
        /// </returns>
        public bool StartMonitoring(short cmdNr, byte monitoringByte)
        {
            // Adds the requested bits to those already active, e.g. 0x01 | 0x04 = 0x05. The mask
            // is shared by all cmdNr values of this device.
            byte byteForMonitoring = (byte)(m_MonitoringByte | monitoringByte);
            byte[] data = new byte[] {byteForMonitoring,0x01,0x10,(byte)m_CanProcID};

            bool monitoringStarted = m_CanPort.SendMessage(
                        CZCom_MessageType.CZCom_MsgType_RTR,
                        m_CanNodeAddress, 0x10, (short)REOClasses.SET_MONITORING, cmdNr,
                        (short)ExtendedSubCommands.SETMONITORING, m_CanProcID, data);
            //Update internal MonitoringByte after complete monitoring has initiated
            if (monitoringStarted)
                m_MonitoringByte = byteForMonitoring;
            return monitoringStarted;
        }


        /// <summary>
        /// Stops monitoring of a device
        /// </summary>
        /// <param name="cmdNr">
        /// device number on REO bus
        /// </param>
        /// <param name="monitoringByte">
        /// bits of MonitoringByte to turn off
        /// </param>
        /// <returns>
        /// true if ok, false otherwise
        /// </returns>
        public bool StopMonitoring(short cmdNr, byte monitoringByte)
        {
            // Clears only the given bits, e.g. 0x07 & ~0x02 = 0x05. Other active bits are resent
            // unchanged.
            byte byteForMonitoring = (byte)(m_MonitoringByte & ~monitoringByte);
            byte[] data = new byte[] { byteForMonitoring, 0x01, 0x10, (byte)m_CanProcID };

            bool monitoringStopped = m_CanPort.SendMessage(
                        CZCom_MessageType.CZCom_MsgType_RTR,
                        m_CanNodeAddress, 0x10, (short)REOClasses.SET_MONITORING, cmdNr,
                        (short)ExtendedSubCommands.SETMONITORING, m_CanProcID, data);
            if (monitoringStopped)
                m_MonitoringByte = byteForMonitoring;
            return monitoringStopped;
        }

        /// <summary>
        /// Check if the component is monitoring related to monitoring byte 
        /// </summary>
        /// <param name="cmdNr">command number of the component</param>
        /// <param name="monitoringByte">the necessary monitoring byte of the component to check</param>
        /// <param name="useMultipleClientMonitoring"></param>
        /// <returns>true if the component is monitoring, otherwise false</returns>
        public bool ReadMonitoringIsOn(short cmdNr, byte monitoringByte, bool useMultipleClientMonitoring)
        {
            object data;
            if (useMultipleClientMonitoring)
            {
                if (!base.SendReadMultipleCan29Msg(
                     m_CanNodeAddress, 0x10, (short)REOClasses.GET_MONITORING,cmdNr, 0x11,
                     null, out data,m_CanProcID,0))
                     return false;
                // A reply counts only if byte 0 holds every requested bit and byte 2 equals 0x10,
                // the value StartMonitoring writes as the third payload byte. For monitoringByte
                // 0x04 a reply of 0x05 matches, and monitoringByte 0 matches any reply with 0x10
                // in byte 2.
                foreach (byte[] readData in ((object[])data))
                {
                    // bit 0: KKL aktiv
                    // bit 1: KR aktiv
                    // bit 2: KR2 aktiv
                    if (((readData[0] & monitoringByte) == monitoringByte) && (readData[2] == 0x10))
                        return true;
                }
            }
            else
            {
                if (!m_CanPort.SendReadCan29Msg(
                     m_CanNodeAddress, 0x10, (short)REOClasses.EXTENDED,cmdNr, 0x11,
                     null, out data,m_CanProcID,0))
                     return false;
                // The single-reply path tests only the bits, not byte 2.
                return ((((byte[])data)[0] & monitoringByte) == monitoringByte);
            }
            return false;
        }

        /// <summary>
        /// Dispose base implementation
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Any exception during disposal is swallowed, so Dispose never throws.
            try
            {
                if (log.IsDebugEnabled)
                    log.Debug("Dispose");
                base.Dispose(disposing);
                // The flag is cleared before Interrupt, so the thread, woken from WaitOne or
                // Sleep, leaves its loop instead of waiting again.
                m_RunMessageThread = false;
                m_MessageThread.Interrupt();
                // Abort is used only if the thread has not ended within 5 s. The events are closed
                // afterwards so the thread is not left waiting on a closed handle.
                if (!m_MessageThread.Join(5000))
                {
                    m_MessageThread.Abort();
                    m_MessageThread.Join(5000);
                }
                m_CompletionEvent.Close();
                m_MessageAvailableEvent.Close();
            }
            catch
            {
            }
        }
    }
}
