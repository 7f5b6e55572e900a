using System;
using ZENLELIO.MTB.Api;
using log4net;

using CZCANSRVLib;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    ///     MTBContineousComponent for REO Components.
    /// </summary>
    public class MTBCtrlComponentREO
    {
        /// <summary>
        /// reference to componet object, which is always inherited of MTBComponent
        /// </summary>
        private MTBCtrlComponent m_MTBCtrlComponent;

        /// <summary>
        /// reference to REO device of the the MTBContineous
        /// </summary>
        private MTBCtrlDeviceREO m_REODevice;

        /// <summary>
        /// Command number of the function
        /// </summary>
        private short m_CmdNr;

        /// <summary>
        /// Command number of the monitoring
        /// </summary>
        private short m_MonitoringCmdNr;

        /// <summary>
        /// Current status of the continuous component.
        /// </summary>
        private int m_Status;

        /// <summary>
        /// Bettoffset for Monitoringbyte.
        /// </summary>
        private int m_StatusBitNr;

        /// <summary>
        /// Flag for Multiple Client Monitoring
        /// </summary>
        private bool m_UseMultipleClientMonitoring;

        /// <summary>
        /// Byte which has to be OR'ed with given Monitoringbyte
        /// </summary>
        private byte m_MonitoringByte;
        /// <summary>
        ///     Constructor
        /// </summary>
        /// <param name="mtbComponent">Reference to Component Object (derived from MTBComponent).</param>
        /// <param name="cmdNr">COM command number.</param>
        public MTBCtrlComponentREO(MTBCtrlComponent mtbComponent, short cmdNr)
        {
            m_MTBCtrlComponent = mtbComponent;
            // The device must be an MTBCtrlDeviceREO, or the cast throws InvalidCastException.
            // This reference is fixed here, while the monitoring and read methods fetch
            // m_MTBCtrlComponent.Device again on each call.
            m_REODevice = (MTBCtrlDeviceREO)m_MTBCtrlComponent.Device;
            m_CmdNr = cmdNr;
            // Function and monitoring share one command number until SetCmdNumbers sets them
            // apart.
            m_MonitoringCmdNr = cmdNr;
            m_Status = 0;
            m_UseMultipleClientMonitoring = false;
            // 0xFF is the default monitoring byte. It is passed to the device on every start, stop
            // and read of monitoring.
            m_MonitoringByte = 0xFF;
        }

        /// <summary>
        /// Current status of the continuous component.
        /// </summary>
        public int Status
        {
            get { return m_Status; }
        }
 
        /// <summary>
        /// Command number of the function.
        /// </summary>
        public short CmdNr
        {
            get { return m_CmdNr; }
        }

        /// <summary>
        /// Command number of monitoring.
        /// </summary>
        public short MonitoringCmdNr
        {
            get { return m_MonitoringCmdNr; }
        }

        /// <summary>
        /// Bettoffset for Monitoringbyte.
        /// </summary>
        public int StatusBitNr
        {
            get { return m_StatusBitNr; }
            set { m_StatusBitNr = value; }
        }

        /// <summary>
        /// Flag for Multiple Client Monitoring
        /// </summary>
        public bool UseMultipleClientMonitoring
        {
            get {return m_UseMultipleClientMonitoring;}
            set { m_UseMultipleClientMonitoring = value;}
        }

        /// <summary>
        /// Byte which has to be OR'ed with given Monitoringbyte
        /// </summary>
        public byte MonitoringByte
        {
            get { return m_MonitoringByte; }
            set { m_MonitoringByte = value; }
        }

        /// <summary>
        /// Sets the command numbers of function and monitoring. 
        /// </summary>
        /// <param name="componentCmdNr">COM command number of the function.</param>
        /// <param name="monitoringCmdNr">COM command number of the monitoring.</param>
        public void SetCmdNumbers(short componentCmdNr, short monitoringCmdNr)
        {
            // Both numbers are taken as given, so the monitoring number may differ from the
            // function number.
            m_CmdNr = componentCmdNr;
            m_MonitoringCmdNr = monitoringCmdNr;
        }

        /// <summary>
        /// Start monitoring for the component.
        /// </summary>
        /// <param name="clientID">string</param>
        /// <returns>bool</returns>
        public bool StartMonitoring(string clientID)
        {

            // The "MainCtrl" client never reaches the device and always succeeds. Any other ID
            // enables device monitoring for the monitoring command number and byte.
            if (clientID == "MainCtrl")
                return true;

            return ((IDeviceREO)m_MTBCtrlComponent.Device).StartMonitoring(m_MonitoringCmdNr,m_MonitoringByte);
        }

        /// <summary>
        /// Stops monitoring for the component.
        /// </summary>
        /// <param name="clientID">string</param>
        /// <returns>bool</returns>
        public bool StopMonitoring(string clientID)
        {
            // Mirrors StartMonitoring: "MainCtrl" never touches the device here either.
            if (clientID == "MainCtrl")
                return true;

            return ((IDeviceREO)m_MTBCtrlComponent.Device).StopMonitoring(m_MonitoringCmdNr,m_MonitoringByte);

        }

        /// <summary>
        /// Read the state of monitoring for the component.
        /// </summary>
        /// <returns>bool</returns>
        public bool ReadMonitoringIsOn()
        {
            // A component without motorization reports monitoring as on without asking the device.
            if (m_MTBCtrlComponent.Motorization == MTBMotorization.OFF)
                return true;
            return ((IDeviceREO)m_MTBCtrlComponent.Device).ReadMonitoringIsOn(m_MonitoringCmdNr,m_MonitoringByte,m_UseMultipleClientMonitoring);
        }

        /// <summary>
        /// ProcessStatus
        /// </summary>
        /// <param name="status">status byte</param>
        /// <returns>none</returns>

        public void ProcessStatus(int status, bool alsoSettled)
        {
            // Bit 5 of the status word marks settled and is acted on only when alsoSettled is
            // true. A changer has no limit bits.
            if (this.m_MTBCtrlComponent is MTBCtrlChanger)
            {
                MTBCtrlChanger changer = (MTBCtrlChanger)this.m_MTBCtrlComponent;

                if (alsoSettled && (((status >> 5) & 0x01) == 0x01))
                {
                    changer.SettledEvent.Set();
                    changer.UpdateSettled((int)changer.Position);
                }
            }
            if (this.m_MTBCtrlComponent is MTBCtrlContinual)
            {
                MTBCtrlContinual continual = (MTBCtrlContinual)this.m_MTBCtrlComponent;

                if (alsoSettled && (((status >> 5) & 0x01) == 0x01))
                {
                    continual.SettledEvent.Set();
                    continual.UpdateSettled((int)continual.Position);
                }
                //----- Überlauf -----
                if ((((status >> 15) & 0x01) == 0x01))//overrun bit
                {
                    // Bit 15 (overrun) is tested before bit 14 (underrun), so 0xC000 reports the
                    // upper limit. The event fires only when the limit changes, and both limit
                    // branches return early.
                    if (continual.IsOnHWLimit != MTBLimits.UPPER)
                        continual.OnHWLimitReached(true, MTBLimits.UPPER);
                    
                    continual.IsOnHWLimit = MTBLimits.UPPER;
                    return;
                }
                else if (((status >> 14) & 0x01) == 0x01)//underrun bit
                {
                    if (continual.IsOnHWLimit != MTBLimits.LOWER)
                        continual.OnHWLimitReached(true, MTBLimits.LOWER);
                    continual.IsOnHWLimit = MTBLimits.LOWER;
                    return;
                }
                else
                {
                    // Neither bit is set. If a limit was active, a leave event is raised for that
                    // limit before the state is cleared.
                    if (continual.IsOnHWLimit != MTBLimits.NONE)
                        continual.OnHWLimitReached(false, continual.IsOnHWLimit);
                    continual.IsOnHWLimit = MTBLimits.NONE;
                }
            }
        }

        /// <summary>
        /// Sends a Message to the MTBKernel via MTBCtrlDeviceREO
        /// </summary>
        /// <param name="mode"></param>
        /// <param name="cmdClass"></param>
        /// <param name="cmdSubNr"></param>
        /// <param name="data"></param>
        /// <param name="completionFunc"></param>
        /// <param name="startConditions"></param>
        /// <returns></returns>
        public bool SendMsg(MTBCmdSetModes mode, short cmdClass, short cmdSubNr, object data,
            CompletionFuncDelegate completionFunc, params int[] startConditions)
        {
            // The component's own command number is inserted, so callers give only the class and
            // sub number.
            if (!m_REODevice.SendMsg(mode, cmdClass, this.CmdNr, cmdSubNr, data, completionFunc, startConditions))
                return false;

            return true;
        }

        /// <summary>
        /// Sends a read Message to the MTBKernel via MTBCtrlDeviceREO
        /// </summary>
        /// <param name="cmdClass"></param>
        /// <param name="cmdSubNr"></param>
        /// <param name="data"></param>
        /// <param name="readData"></param>
        /// <param name="cmdTimeOut"></param>
        /// <param name="startConditions"></param>
        /// <returns></returns>
        public bool SendReadMsg(short cmdClass, short cmdSubNr, object data, out object readData,int cmdTimeOut, 
            params int[] startConditions)
        {
            readData = null;
            // readData stays null when the start conditions are not met or the read fails.
            if (!m_REODevice.StartConditionsMet(m_CmdNr, startConditions))
                return false;
            object rdata;
            // The device must be an MTBCtrlCanPortDevice. Node address and process ID come from
            // it, and the timeout comes from the caller.
            if (!((MTBCtrlCanPortDevice)this.m_MTBCtrlComponent.Device).CanPort.SendReadCan29Msg(((MTBCtrlCanPortDevice)this.m_MTBCtrlComponent.Device).CanNodeAddress, 0x10,
                    cmdClass, m_CmdNr, cmdSubNr, data, out rdata,((MTBCtrlCanPortDevice)this.m_MTBCtrlComponent.Device).CanProcID,cmdTimeOut))
                return false;
            readData = rdata;
            return true;
        }
    }
}
