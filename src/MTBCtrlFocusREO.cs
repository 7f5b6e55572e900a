using ZENLELIO.MTB.Api;
using System;
using System.Xml;
using CZCANSRVLib;
using log4net;
using System.Reflection;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
	/// MTBContinual specialization for REO (Stepper Motor) components
	/// </summary>
    public class MTBCtrlFocusREO : MTBCtrlAxisREO, IMTBFocus, IMTBContinualSpeed
    {
#pragma warning disable 1591

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="device">Stepper device of the MTBContinual</param>
        public MTBCtrlFocusREO(MTBCtrlDevice device) : base(device)
        {
			// necessary for MTBCtrlComponentREO
			m_BaseREOComponent.SetCmdNumbers((short)REOCommands.FOCUS, (short)REOCommands.FOCUS);
			m_BaseREOComponent.StatusBitNr = (int)StepperStatus.STEPPER_SETTLED;
			// Focus has no on/off switch, so the state is fixed at ON for this class.
			m_HasOnOff = false;
			m_OnOff = MTBOnOff.ON;
			// supported calibration modes
			m_CalibrationModes = MTBCalibrationModes.REF_VALUE | MTBCalibrationModes.CALIBRATION;
			// REF_VALUE and CALIBRATION are listed as supported, but none is active after
			// construction.
			m_CalibrationMode = MTBCalibrationModes.NONE;
			m_HasLoadWork = false;
			m_LoadWorkType = MTBLoadWorkPosition.NONE;
			// Only the lower software limit exists and is enabled. The upper one stays disabled,
			// and both limit values start at 0.
			m_HasSWLimit = MTBLimits.LOWER;
			m_UpperSWLimit = 0;
			m_LowerSWLimit = 0;
			m_IsOnSWLimit = MTBLimits.NONE;
			m_IsUpperSWLimitEnabled = false;
			m_IsLowerSWLimitEnabled = true;
			m_MeasurementOrigin = 0;
			m_CoordinateDirection = MTBDirection.TO_SAMPLE;
			m_InvertDirectionSimulated = 1;
        }

        /// <summary>
        /// Focus mapping (not supported)
        /// </summary>
        public IMTBFocusMapping Mapping
        {
            // Callers receive null, so any use of Mapping must check for null first.
            get { return null; }
        }
#pragma warning restore 1591
    }

    /// <summary>
    /// MTBCtrlLamp specializations for second generation components (CAN29) and REO
    /// </summary>
    public class MTBCtrlLampREO : MTBCtrlCan29Lamp
    {
        #pragma warning disable 1591
        public MTBCtrlComponentREO m_BaseREOComponent;
        private static readonly ILog log =
            LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private int m_LastPosition;

        /// <summary>
        /// Last read 3200K state of the lamp
        /// </summary>
        private MTBOnOff m_Device3200K;
        /// <summary>
        /// Last read OnOff state of the lamp
        /// </summary>
        private MTBOnOff m_DeviceOnOff;

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="device"></param>
        public MTBCtrlLampREO(MTBCtrlDevice device) : base(device)
        {
			m_BaseREOComponent = new MTBCtrlComponentREO(this, (short)REOCommands.HALOGEN_LAMP);
			m_HasRemote = false;
			m_Has3200K = true;
			m_HasOnOff = true;
			// -1 marks that no position has been remembered yet for restoring after OFF or 3200K.
			m_LastPosition = -1;
			m_Device3200K = MTBOnOff.OFF;
			m_DeviceOnOff = MTBOnOff.OFF;
			// remark: Remote always has to be ON,
			//         so no possibility for "fernsteuerbar"
			m_IsActive = true;
			// SETONOFF is offered only as ASYNC, and SetOnOffCmd ignores the requested mode
			// accordingly.
			m_AvailableCmdSetModes["SETONOFF"] = MTBCmdSetModes.ASYNC;
        }

        #pragma warning restore 1591
        
        /// <summary>
        /// Analyzes the Can29 messages of the component
        /// </summary>
        /// <param name="msgType"></param>
        /// <param name="destAddr"></param>
        /// <param name="sourceAddr"></param>
        /// <param name="cmdClass"></param>
        /// <param name="cmdNr"></param>
        /// <param name="cmdSubNr"></param>
        /// <param name="PID"></param>
        /// <param name="message"></param>
        protected override void AnalyseMessage(CZCom_MessageType msgType, short destAddr, short sourceAddr, 
            short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
        {
            byte[] myMessage = null;
            if (message != DBNull.Value)
            {
                myMessage = (byte[])message;
            }
            // irrelevant answers are received as well on the CAN bus, so filter the relevant ones out
            if (msgType != CZCom_MessageType.CZCom_MsgType_INF ||
                sourceAddr != m_Device.CanNodeAddress ||
                cmdNr != m_BaseREOComponent.CmdNr)
            {
                return;
            }
        
            // Only RUNNINGSTATE replies are handled; every other class leaves the state unchanged.
            switch ((REOClasses)cmdClass)
            {
                case REOClasses.RUNNINGSTATE:
                    if ((cmdSubNr == (short)INPUTSubCommands.STATE) ||
                         (cmdSubNr == (short)INPUTSubCommands.STATE1))
                    {
                        // A component with CAN ID 0x91 takes only STATE replies and one with 0x92
                        // only STATE1 replies. A reply carrying the other sub-command is ignored
                        // here, even though it passed the filter above.
                        if ((cmdSubNr == (short)INPUTSubCommands.STATE && m_CanID == 0x91) ||
                            (cmdSubNr == (short)INPUTSubCommands.STATE1 && m_CanID == 0x92))
                        {
                            // update new position
                            UpdatePosition(myMessage[0]);
                            // Position 0 means off. Any other value, including the 3200K position,
                            // means on.
                            if (m_Position == 0)
                                m_DeviceOnOff = MTBOnOff.OFF;
                            else
                                m_DeviceOnOff = MTBOnOff.ON;
                            // The event is raised before m_OnOff is overwritten, so the stored
                            // value still holds the previous state while handlers run.
                            OnOnOffChanged(m_DeviceOnOff);
                            m_OnOff = m_DeviceOnOff;
                            // Uses the same 84 that Set3200KCmd sends, checked through
                            // MTBTool.IsInRange with 4, so the reply to a 3200K command reports
                            // 3200K as ON.
                            if (MTBTool.IsInRange(m_Position, 84, 4))
                                m_Device3200K = MTBOnOff.ON;
                            else
                                m_Device3200K = MTBOnOff.OFF;
                            On3200KChanged(m_Device3200K);
                            m_3200K = m_Device3200K;
                            // Releasing the settled event and clearing busy here completes what
                            // Set3200KCmd and SetOnOffCmd started when they reset the event and
                            // marked the component busy.
                            m_SettledEvent.Set();
                            UpdateSettled(m_Position);
                            m_Device.UpdateComponentIsBusy(m_ID, BusyState.NOT_BUSY);
                        }
                    }
                    break;
               
            }
        }

        /// <summary>
        /// Initializes a the component from a configuration node 
        /// </summary>
        /// <param name="node">configuration node</param>
        /// <param name="toCompare">Ident configuration to check with</param>
        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            if (log.IsDebugEnabled)
                log.Debug("InitFromXML");
            base.InitFromXML(node, toCompare);
            try
            {
                InitSimulationComponent(node, this.m_Device.SimulationDevice);
            }
            catch (Exception ex)
            {
                throw new MTBException(
                    MTBResource.Instance.GetResString("errConfigFile"),
                    MTBExceptionCode.ELE_CONFIG_FILE,
                    ex, "LampREO \"" + this.Name + "\"");
            }
        }

        /// <summary>
        /// Initializes component from hardware.
        /// </summary>
        /// <returns>
        /// True in case of no error, false otherwise
        /// </returns>
        public override bool InitFromHardware()
        {
            if (!base.InitFromHardware())
                return false;
            try
            {
                int nodeStates = 0;
                // A NodeStates value of -1 skips all availability checks and monitoring start, and
                // init still succeeds.
                if ((nodeStates = ((MTBCtrlDeviceREO)m_Device).NodeStates) != -1)
                {
                    // Bit 0 reports the device, bit 1 the 0x91 component and bit 2 the 0x92
                    // component. A cleared bit marks the configuration as changed and fails init.
                    if ((nodeStates & 0x01) == 0)
                    {
                        base.ConfigurationHasChanged = true;
                        base.TraceConfigChanged("Device available", "false", "true");
                        return false;
                    }
                    if ((m_CanID == 0x91) && (nodeStates & 0x02) == 0)
                    {
                        base.ConfigurationHasChanged = true;
                        base.TraceConfigChanged("Component available", "false", "true");
                        return false;
                    }
                    if ((m_CanID == 0x92) && (nodeStates & 0x04) == 0)
                    {
                        base.ConfigurationHasChanged = true;
                        base.TraceConfigChanged("Component available", "false", "true");
                        return false;
                    }
                    if (m_BaseREOComponent.ReadMonitoringIsOn())
                        StartMonitoring("MainCtrl");
                }
            }
            catch (Exception ex)
            {
                // Any exception in the block, including one from StartMonitoring, flags the
                // configuration as changed before being rethrown as an MTBException.
                base.ConfigurationHasChanged = true;
                base.TraceConfigChanged("General failure", "", "");
                throw new MTBException(MTBResource.Instance.GetResString("errInitFromHW"),
                    MTBExceptionCode.ELE_CONFIG_INIT,ex);
            }
            return true;
        }

        /// <summary>
        /// Sets the positionindex of a component. 
        /// </summary>
        /// <param name="position">Positionindex of the device. Valid values for the position parameter are defined in the range from ‘MinPosition’ to ‘MaxPosition’.</param>
        /// <param name="mode">COM access mode.</param>
        /// <param name="timeout">Maximum time in [ms] till the function returns</param>
        /// <returns>
        /// True in case of no error, false otherwise
        /// </returns>
        public override bool SetPositionCmd(int position, MTBCmdSetModes mode, int timeout)
        {
            if (!base.SetPositionCmd(position, mode, timeout))
                return false;
            // Positions outside the AD range are rejected after the base check and before any
            // target state changes.
            if ((position < m_MinPositionADValue) || (position > m_MaxPositionADValue))
                return false;
			m_TargetPosition = position;
			// raise event ComponentTargetPosChanged
			OnTargetPositionChanged(position);
			byte[] data = MTBTool.ConvertCan29Data((byte)position);
			// The sub-command follows the CAN ID as in AnalyseMessage: SETPOS for 0x91, SETPOS1
			// otherwise.
			if (!m_BaseREOComponent.SendMsg(mode, (short)REOClasses.OUTPUT_CONTROL,
				(short)(m_CanID == 0x91 ? 
				OutputSubCommands.SETPOS : OutputSubCommands.SETPOS1), data, null, -1))
				return false;

			if (!DoSynchronous(mode, timeout))
				return false;


            return true;
        }

        /// <summary>
        /// Reads the current positionindex of a component. 
        /// </summary>
        /// <returns>
        /// Current positionindex of the component.
        /// </returns>
        public override int ReadPosition()
        {
            // only read HW position in case of ON
            if (m_Motorization == MTBMotorization.OFF)
                return m_Position;
            object data;
            // The read uses the EXTENDED class, while spontaneous updates arrive as RUNNINGSTATE;
            // both split STATE/STATE1 by CAN ID. A failed read returns -1.
            if (!m_BaseREOComponent.SendReadMsg((short)REOClasses.EXTENDED,
				(short)(m_CanID == 0x91 ? INPUTSubCommands.STATE : INPUTSubCommands.STATE1), 
				null, out data, 0, -1))
                return -1;
            // Only the first byte of the reply holds the position.
            return ((byte[])data)[0];
        }

        /// <summary>
        /// Switches the lamp in 3200K state
        /// </summary>
        /// <param name="onOff">
        /// new state
        /// </param>
        /// <param name="mode">
        /// com modes (sync/async)
        /// </param>
        /// <param name="timeout">
        /// sync timeout
        /// </param>
        /// <returns>
        /// true if ok, false otherwise
        /// </returns>
        protected override bool Set3200KCmd(MTBOnOff onOff, MTBCmdSetModes mode,
            int timeout)
        {
            int position = 0;
            // Switching 3200K on remembers the current position so that switching it off can
            // return there. For example, at 150 ON sends 84 and OFF sends 150.
            if (onOff == MTBOnOff.ON)
            {
                position = 84;
                m_LastPosition = m_Position;
            }
            else
            {
                // Without a remembered position there is nothing to return to, so the call fails
                // without sending anything.
                if (m_LastPosition >= 0)
                    position = m_LastPosition;
                else
                    return false;
            }
            // The event is reset and busy is set before sending, so a fast reply that sets them
            // back in AnalyseMessage is not undone afterwards.
            m_SettledEvent.Reset();
            m_Device.UpdateComponentIsBusy(m_ID, BusyState.COMMAND_BUSY);
            if (SetPositionCmd(position, mode, timeout))
                return true;
            // Undo the busy marking when the send fails, so the component is not left busy with
            // the settled event reset.
            m_SettledEvent.Set();
            m_Device.UpdateComponentIsBusy(m_ID, BusyState.NOT_BUSY);
            return false;
        }

        /// <summary>
        /// Switches the lamp ON or OFF
        /// </summary>
        /// <param name="onOff">
        /// new state
        /// </param>
        /// <param name="mode">
        /// com modes (sync/async)
        /// </param>
        /// <param name="timeout">
        /// sync timeout
        /// </param>
        /// <returns>
        /// true if ok, false otherwise
        /// </returns>
        protected override bool SetOnOffCmd(MTBOnOff onOff, MTBCmdSetModes mode,
            int timeout)
        {
            int position = 0;
            if (onOff == MTBOnOff.OFF)
            {
                position = 0;
                // The position is remembered only when it is known (not negative), so a later ON
                // can restore it. For example, at 120 OFF sends 0 and ON sends 120 again.
                if(m_Position >= 0)
                    m_LastPosition = m_Position;
            }
            else
            {
                // ON needs a remembered position, set either by an earlier OFF or by 3200K. While
                // m_LastPosition is still -1 the call fails without sending.
                if (m_LastPosition >= 0)
                    position = m_LastPosition;
                else
                    return false;
            }
            m_SettledEvent.Reset();
            m_Device.UpdateComponentIsBusy(m_ID, BusyState.COMMAND_BUSY);
            // Always sent asynchronously with timeout 0, whatever mode and timeout are passed.
            // This matches the ASYNC mode registered for SETONOFF in the constructor, and
            // completion is signalled from AnalyseMessage.
            if (SetPositionCmd(position, MTBCmdSetModes.ASYNC, 0))
                return true;
            m_SettledEvent.Set();
            m_Device.UpdateComponentIsBusy(m_ID, BusyState.NOT_BUSY);
            return false;
        }

        /// <summary>
        /// Returns the 3200K state of the component
        /// </summary>
        /// <returns>
        /// MTBOffON
        /// </returns>
        protected override MTBOnOff Read3200K()
        {
            return m_Device3200K;
        }

        /// <summary>
        /// Returns the OnOff state of the component
        /// </summary>
        /// <returns>
        /// MTBOffON
        /// </returns>
        protected override MTBOnOff ReadOnOff()
        {
            return m_DeviceOnOff;
        }

        /// <summary>
        /// Starts monitoring of a component.
        /// </summary>
        /// <param name="clientID">Client ID of instance which wants to monitor. This string must be unique for all client instances.</param>
        /// <returns>True in case of no error, false otherwise.</returns>
        public override bool StartMonitoring(string clientID)
        {

            if (!base.StartMonitoring(clientID))
                return false;

            // start monitoring for the device?
            if (!m_BaseREOComponent.StartMonitoring(clientID))
                return false;
			// Reads the hardware once and derives on/off and 3200K with the same rules as
			// AnalyseMessage, so the cached states match the lamp as soon as monitoring begins.
			UpdatePosition(ReadPosition());
			if (m_Position == 0)
				m_DeviceOnOff = MTBOnOff.OFF;
			else
				m_DeviceOnOff = MTBOnOff.ON;
			OnOnOffChanged(m_DeviceOnOff);
			m_OnOff = m_DeviceOnOff;
			if (MTBTool.IsInRange(m_Position, 84, 4))
				m_Device3200K = MTBOnOff.ON;
			else
				m_Device3200K = MTBOnOff.OFF;
			On3200KChanged(m_Device3200K);
			m_3200K = m_Device3200K;
			return true;
        }

        /// <summary>
        /// Stops monitoring of a component.
        /// </summary>
        /// <param name="clientID">Client ID of instance which tries to stop monitoring.</param>
        /// <returns>True in case of no error, false otherwise</returns>
        public override bool StopMonitoring(string clientID)
        {
            if (!base.StopMonitoring(clientID))
                return false;
            // stop monitoring for the device?
            if (!m_BaseREOComponent.StopMonitoring(clientID))
                return false;
            return true;
        }
    }
}
