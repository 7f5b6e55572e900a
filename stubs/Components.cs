// Stand-in for the MTB kernel's component base classes (not available here): identity, configuration,
// monitoring clients, busy and settled state, locking, position events and the magnification chain.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Xml;
using CZCANSRVLib;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    public class MTBCtrlIdent
    {
        protected string m_ID;
        protected string m_UniqueName;
        protected string m_Name;

        public string ID
        {
            get { return m_ID; }
        }

        public string Name
        {
            get { return m_Name; }
        }
    }

    public class MTBCtrlComponent : MTBCtrlIdent, IDisposable
    {
        protected MTBCtrlDevice m_Device;
        protected MTBMotorization m_Motorization = MTBMotorization.On;
        protected MTBCmdAccessibilities m_Accessibility = MTBCmdAccessibilities.Global | MTBCmdAccessibilities.Local;
        protected int m_Position = -1;
        protected int m_TargetPosition = int.MinValue;
        protected int m_SyncTimeout = 10000;
        protected ManualResetEvent m_SettledEvent = new ManualResetEvent(true);
        protected Dictionary<string, MTBCmdSetModes> m_AvailableCmdSetModes = new Dictionary<string, MTBCmdSetModes>();
        protected MagnificationParameters m_MagnificationParameters = new MagnificationParameters();
        protected readonly object MagnificationParametersSynchronizer = new object();
        internal MTBCtrlComponent m_NextInMagnificationChain;
        private BusyState m_BusyState;
        private string m_LockingClient;
        private readonly List<string> m_MonitoringClients = new List<string>();

        public event Action<int> PositionChanged;
        public event Action<int> TargetPositionChanged;
        public event Action<int> Settled;
        public event Action<MTBExceptionCode, string> MTBError;

        public MTBCtrlComponent(MTBCtrlDevice device)
        {
            m_Device = device;
        }

        public MTBCtrlDevice Device
        {
            get { return m_Device; }
        }

        public MTBMotorization Motorization
        {
            get { return m_Motorization; }
        }

        /// <summary>whether InitFromHardware succeeded</summary>
        public bool Initialized { get; internal set; }

        public bool ConfigurationHasChanged { get; set; }

        public int Position
        {
            get { return m_Position; }
        }

        public ManualResetEvent SettledEvent
        {
            get { return m_SettledEvent; }
        }

        public virtual BusyState IsBusyState
        {
            get { return m_BusyState; }
            set { m_BusyState = value; }
        }

        public bool IsBusy
        {
            get { return IsBusyState != BusyState.Idle; }
        }

        public bool IsMonitoring
        {
            get { lock (m_MonitoringClients) return m_MonitoringClients.Count > 0; }
        }

        public bool IsMonitoringForClient(string clientID)
        {
            lock (m_MonitoringClients)
                return m_MonitoringClients.Contains(clientID);
        }

        public bool IsLocked
        {
            get { return m_LockingClient != null; }
        }

        public bool IsLockedForOtherClient(string clientID)
        {
            return m_LockingClient != null && m_LockingClient != clientID;
        }

        public void Lock(string clientID)
        {
            m_LockingClient = clientID;
        }

        protected void TraceConfigChanged(string what, string oldValue, string newValue)
        {
            Trace.WriteLine(m_ID + ": " + what + " " + oldValue + " -> " + newValue);
        }

        /// <summary>reads ID, Name, Motorization and Accessibility</summary>
        public virtual void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            m_ID = XmlAttr.Str(node, "ID", "");
            m_UniqueName = m_ID;
            m_Name = XmlAttr.Str(node, "Name", m_ID);
            m_Motorization = XmlAttr.Enum(node, "Motorization", m_Motorization);
            m_Accessibility = XmlAttr.Enum(node, "Accessibility", m_Accessibility);
        }

        /// <summary>the components run on the bus stand-in: there is no simulation to set up</summary>
        protected void InitSimulationComponent(XmlNode node, params object[] args)
        {
        }

        public virtual void Init()
        {
        }

        public virtual bool InitFromHardware()
        {
            return true;
        }

        public virtual bool FinishInitialization()
        {
            return true;
        }

        public virtual bool StartMonitoring(string clientID)
        {
            lock (m_MonitoringClients)
                if (!m_MonitoringClients.Contains(clientID))
                    m_MonitoringClients.Add(clientID);
            return true;
        }

        public virtual bool StopMonitoring(string clientID)
        {
            lock (m_MonitoringClients)
                m_MonitoringClients.Remove(clientID);
            return true;
        }

        public virtual int ReadPosition()
        {
            return m_Position;
        }

        protected void UpdatePosition(int position)
        {
            OnPositionChanged(position);
        }

        public virtual void OnPositionChanged(int position)
        {
            m_Position = position;
            if (PositionChanged != null)
                PositionChanged(position);
        }

        public void UpdateSettled(int position)
        {
            if (Settled != null)
                Settled(position);
        }

        /// <summary>a move was accepted: busy and not settled until the component reports it has settled</summary>
        protected void OnTargetPositionChanged(int position)
        {
            m_SettledEvent.Reset();
            IsBusyState = BusyState.Busy;
            if (TargetPositionChanged != null)
                TargetPositionChanged(position);
        }

        /// <summary>in a synchronous mode waits until the component has settled</summary>
        protected bool DoSynchronous(MTBCmdSetModes mode, int timeout)
        {
            if (((int)mode & 1) == 0)
                return true;
            return m_SettledEvent.WaitOne(timeout > 0 ? timeout : m_SyncTimeout);
        }

        protected void OnMTBError(MTBExceptionCode code, string text)
        {
            if (MTBError != null)
                MTBError(code, text);
        }

        /// <summary>keeps the parameters and hands a copy on to the next component of the chain</summary>
        public virtual void UpdateTotalMagnification(MagnificationParameters magnParams)
        {
            m_MagnificationParameters = magnParams;
            if (m_NextInMagnificationChain != null)
                m_NextInMagnificationChain.UpdateTotalMagnification(magnParams.Copy());
        }

        protected internal virtual void AnalyseMessage(CZCom_MessageType msgType, short destAddr, short sourceAddr,
            short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
        {
        }

        protected bool SendMessage(short cmdClass, short cmdNr, short cmdSubNr, object data)
        {
            MTBCtrlCanPortDevice device = (MTBCtrlCanPortDevice)m_Device;
            return device.CanPort.SendMessage(CZCom_MessageType.CZCom_MsgType_RTR, device.CanNodeAddress, 0x10,
                cmdClass, cmdNr, cmdSubNr, device.CanProcID, data);
        }

        protected bool SendReadMessage(short cmdClass, short cmdNr, short cmdSubNr, object data, out object answer, int timeout = 0)
        {
            MTBCtrlCanPortDevice device = (MTBCtrlCanPortDevice)m_Device;
            return device.CanPort.SendReadCan29Msg(device.CanNodeAddress, 0x10, cmdClass, cmdNr, cmdSubNr, data,
                out answer, device.CanProcID, timeout);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
