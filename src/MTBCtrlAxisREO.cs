/*
 * Drives a motorized axis over CAN through one REO component. Commands go out through
 * m_BaseREOComponent (writes pass 25 as the first argument, most reads pass 24), and responses of
 * class 7 come back through AnalyseMessage. That method updates the position, limit state, lower
 * software limit, measurement origin and busy state. A move sends the speed first and then the
 * target, and registers SetSettledState as callback; that callback and the movement status
 * messages share the settle through m_FakeSettled. Reference calibration is a chain of synchronous
 * moves guarded by m_CalibrationRunning and polled through m_CalibrationIsToStop. On application
 * versions below 3.0, distances and limits are scaled by 2.8935 between device and AD units.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Reflection;
using System.Xml;
using log4net;
using CZCANSRVLib;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.COMStructs;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Class MTBCtrlAxisREO
    /// </summary>
    public class MTBCtrlAxisREO : MTBCtrlCan29Axis
    {
        /// <summary>
        /// One logger shared by all instances of this type, named after the declaring type.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region private members
        /// <summary>
        /// Only stored and returned by PositionOffset; starts at 0 and is not read by any other
        /// method here.
        /// </summary>
        private int m_CalibratePositionOffset;
        /// <summary>
        /// The base REO component
        /// </summary>
        public MTBCtrlComponentREO m_BaseREOComponent;

        /// <summary>
        /// Origin of the measurement scale in AD units; the pair below keeps measurement position =
        /// current position - origin.
        /// </summary>
        protected int m_DeviceMeasurementOrigin;
        /// <summary>
        /// Current position relative to m_DeviceMeasurementOrigin; recomputed by OnPositionChanged
        /// on every real position change.
        /// </summary>
        protected int m_DeviceMeasurementPosition;

        /// <summary>
        /// True while no movement has been reported since the last settle. A "moving" status clears
        /// it, and SetSettledState then does nothing; the settle comes later from the "not moving"
        /// status in AnalyseMessage instead.
        /// </summary>
        private bool m_FakeSettled;
        /// <summary>
        /// Kept as int so Interlocked.Exchange can claim it: 1 while a reference calibration runs,
        /// 0 otherwise. While it is 1, status messages do not touch the busy state.
        /// </summary>
        private int m_CalibrationRunning;
        /// <summary>
        /// Abort request for a running calibration, set by StopCmd or by the failed upper-limit
        /// check; IsCalibrationToStop polls it between steps.
        /// </summary>
        private bool m_CalibrationIsToStop;

        /// <summary>
        /// Speed scales from the XML node tagged Version='300'; InitFromHardware uses them instead
        /// of the base scales on firmware 3.00 and later. Null when the node is absent.
        /// </summary>
        protected MTBScales m_SpeedScales300;
        protected string m_SpeedDefaultUnit300;

        /// <summary>
        /// Speed override used by SetPositionCmd during calibration; Int32.MinValue means no
        /// override, so the user's m_ContinualSpeed is sent.
        /// </summary>
        protected int m_CalibrationContinualSpeed;
        #endregion

        #region class constructor and destructor

        /// <summary>
        /// Constructor of the AxisREO class.
        /// </summary>
        /// <param name="device">The device object that contains this instance.</param>
        public MTBCtrlAxisREO(MTBCtrlDevice device)
            : base(device)
        {
            // All CAN traffic of this axis goes through this component; its CmdNr also filters
            // incoming responses in AnalyseMessage.
            m_BaseREOComponent = new MTBCtrlComponentREO(this, 0);

            m_CalibratePositionOffset = 0;

            // Starting true lets the first SetSettledState callback settle the axis unless a
            // "moving" status arrives first.
            m_FakeSettled = true;

            m_SpeedDefaultUnit300 = string.Empty;
            // Int32.MinValue marks "no calibration running" for SetPositionCmd and
            // ReadContinualSpeed.
            m_CalibrationContinualSpeed = Int32.MinValue;
        }
        #endregion

        #region public members

        /// <summary>
        /// Gets or sets the calibration position offset.
        /// </summary>
        /// <value>The position offset.</value>
        public int PositionOffset
        {
            get { return m_CalibratePositionOffset; }
            set { m_CalibratePositionOffset = value; }
        }
        #endregion

        #region private methods

        /// <summary>
        /// Analyses an incoming message.
        /// </summary>
        /// <param name="msgType">The type of the message.</param>
        /// <param name="destAddr">The message destination can address.</param>
        /// <param name="sourceAddr">The message source can address.</param>
        /// <param name="cmdClass">The message command class.</param>
        /// <param name="cmdNr">The message command nr.</param>
        /// <param name="cmdSubNr">The message command sub nr.</param>
        /// <param name="PID">The message PID.</param>
        /// <param name="message">The message itself.</param>
        protected override void AnalyseMessage(CZCom_MessageType msgType,
                                               short destAddr,
                                               short sourceAddr,
                                               short cmdClass,
                                               short cmdNr,
                                               short cmdSubNr,
                                               short PID,
                                               object message)
        {
            // Responses without payload arrive as DBNull.Value; msgBytes then stays null.
            byte[] msgBytes = null;
            if (message != DBNull.Value)
            {
                msgBytes = (byte[])message;
            }

            // Only responses from this device's CAN node with this component's command number are
            // handled; all other traffic belongs to other components.
            if ((msgType != CZCom_MessageType.CZCom_MsgType_Response) ||
                (sourceAddr != ((MTBCtrlCanPortDevice)m_Device).CanNodeAddress) ||
                (cmdNr != m_BaseREOComponent.CmdNr))
            {
                return;
            }

            // Only command class 7 carries the status values decoded below; every other class is
            // ignored.
            if (cmdClass != 7)
                return;

            int newPos;

            // The sub numbers match the read requests elsewhere in this class: 6 position, 3 limit
            // status, 21 lower software limit, 28 zero-move distance, 1 movement status. Other sub
            // numbers are ignored.
            switch (cmdSubNr)
            {
                case 6:
                    // 4 data bytes - absolute axis position
                    newPos = MTBTool.ConvertCan29Long(msgBytes, 0);

                    // Four bytes from offset 0 hold the absolute position, which is passed on
                    // unscaled, unlike the limit and distance values below.
                    this.UpdatePosition(newPos);

                    break;

                case 3:
                    // 1 data byte - limit status
                    ProcessLimitStatus(msgBytes[0]);
                    break;

                case 21:
                    // Byte 0 carries the enable state; only the value 1 counts as enabled here,
                    // and bytes 1 to 4 hold the limit.
                    bool enable = (msgBytes[0] == 1);
                    // The event is raised before the cached field is assigned; the same order is
                    // used for the limit value below.
                    this.OnSWLimitEnabled(false, enable);
                    m_IsLowerSWLimitEnabled = enable;

                    int limit = MTBTool.ConvertCan29Long(msgBytes, 1);
                    if (m_Device.ApplicationVersion < 3.0)
                    {
                        // Older firmware reports device units; for example 28935 / 2.8935 rounds
                        // to 10000 AD units.
                        limit = (int)Math.Round(limit / 2.8935);
                    }

                    this.OnSWLimitChanged(false, limit);
                    m_LowerSWLimit = limit;

                    break;

                case 28:
                    // The device reports a distance, not an origin: it is scaled on old firmware
                    // and then added to the current origin.
                    newPos = MTBTool.ConvertCan29Long(msgBytes, 0);
                    if (m_Device.ApplicationVersion < 3.0)
                    {
                        newPos = (int)Math.Round(newPos / 2.8935);
                    }

                    // Example: origin 500 and reported distance 1000 give a new origin of 1500.
                    newPos = m_DeviceMeasurementOrigin + newPos;
                    // Sets the new origin and recomputes the measurement position from the current
                    // position, raising both change events.
                    this.SetMeasurementOriginCmd(newPos);
                    break;

                case 1:
                    // Any of the low three status bits means moving; 0x04 counts as moving, 0x08
                    // as stopped.
                    bool moving = (msgBytes[0] & 0x07) != 0;

                    if (moving)
                    {
                        // Suppresses the pending SetSettledState callback so it cannot report a
                        // settle while the axis still moves.
                        m_FakeSettled = false;
                    }
                    else
                    {
                        // Settles only if the axis is marked busy, so a "stopped" report while
                        // already idle does not settle a second time.
                        if (IsBusy)
                        {
                            DoSettled();
                            m_FakeSettled = true;
                        }
                    }

                    // During calibration CalibrateCmd owns the busy state (Busy until it
                    // finishes); status messages between its moves must not flip it to Free.
                    if (m_CalibrationRunning == 0)
                    {
                        m_Device.UpdateComponentIsBusy(m_ID, moving ? BusyState.Moving : BusyState.Free);
                    }
                    break;
            }
        }

        /// <summary>
        /// Completion callback registered by SetPositionCmd. If a movement status has cleared
        /// m_FakeSettled, it returns and leaves the settle to AnalyseMessage.
        /// </summary>
        public void SetSettledState(MsgParams parms)
        {
            if (!m_FakeSettled)
                return;

            // Slow down the settled state a bit to let the main controller handle everything
            Thread.Sleep(100);

            // Delays the settle by 100 ms on the calling thread before releasing waiters.
            DoSettled();

            m_Device.UpdateComponentIsBusy(m_ID, BusyState.Free);
        }

        /// <summary>
        /// Releases anything waiting on m_SettledEvent and then reports the current cached position
        /// as settled; shared by the callback path and the status-message path.
        /// </summary>
        public void DoSettled()
        {
            m_SettledEvent.Set();
            UpdateSettled(m_Position);
        }

        /// <summary>
        /// Bit 0 means lower hardware limit, bit 1 upper hardware limit, bit 2 upper software
        /// limit. Lower wins if bits 0 and 1 are both set. Events fire only on a change of state.
        /// Example: 0x06 gives hardware Upper and software Upper.
        /// </summary>
        public void ProcessLimitStatus(int status)
        {
            if ((status & 0x01) == 0x01)
            {
                if (m_IsOnLimit != MTBLimits.Lower)
                    this.OnHWLimitReached(true, MTBLimits.Lower);
                m_IsOnLimit = MTBLimits.Lower;
            }
            else if (((status >> 1) & 0x01) == 0x01)
            {
                if (m_IsOnLimit != MTBLimits.Upper)
                    this.OnHWLimitReached(true, MTBLimits.Upper);
                m_IsOnLimit = MTBLimits.Upper;
            }
            else
            {
                // On leaving a limit, the event reports false together with the limit that was
                // left, so the old value must be read before it is reset below.
                if (m_IsOnLimit != MTBLimits.None)
                    this.OnHWLimitReached(false, m_IsOnLimit);
                m_IsOnLimit = MTBLimits.None;
            }

            if (((status >> 2) & 0x01) == 0x01)
            {
                if (m_IsOnSWLimit != MTBLimits.Upper)
                    this.OnSWLimitReached(true, MTBLimits.Upper);
                m_IsOnSWLimit = MTBLimits.Upper;
            }
            else
            {
                if (m_IsOnSWLimit != MTBLimits.None)
                    this.OnSWLimitReached(false, m_IsOnSWLimit);
                m_IsOnSWLimit = MTBLimits.None;
            }
        }

        /// <summary>
        /// Reads sub 3 synchronously. On failure it returns false with status 0, which
        /// ProcessLimitStatus treats as "on no limit"; the callers here ignore the return value.
        /// </summary>
        public bool ReadLimitStatus(out int status)
        {
            status = 0;
            object outMessage;
            if (!m_BaseREOComponent.SendReadMsg(24,
                                                3, null, out outMessage, 0, new int[1] { -1 }))
                return false;

            status = ((byte[])outMessage)[0];

            return true;
        }

        /// <summary>
        /// Service function to set a continual speed value.
        /// Can be called externally and internally - no checks.
        /// </summary>
        /// <param name="speed">The speed value in AD units.</param>
        /// <param name="cmdMode">The command mode.</param>
        /// <returns>True if successfull.</returns>
        public bool SetContinualSpeedCmd(int speed,
                                         MTBCmdSetModes cmdMode)
        {
            // Only for axes
            if (m_Motorization != MTBMotorization.Axis) return false;
            // Only the low byte of the speed is sent, so values above 255 wrap; 300 goes out as
            // 44.
            byte[] dataSpeed = MTBTool.ConvertCan29Data(new object[1] { (byte)speed });

            // Writes sub 4 (speed); the caller's mode decides whether the call waits for the
            // device.
            if (!m_BaseREOComponent.SendMsg(cmdMode,
                                            25, // write
                                            4, // speed
                                            dataSpeed, null, new int[1]))
                return false;

            return true;
        }

        /// <summary>
        /// Method to read ZeroMove Distance. 
        /// </summary>
        private int ReadZeroMoveDistance()
        {
            // Returns 0 when the axis has no motor or the read fails, so calibration then moves to
            // position 0.
            int zeroMoveDistance = 0;
            if (m_Motorization == MTBMotorization.None)
                return 0;

            object outMessage;
            if (!m_BaseREOComponent.SendReadMsg(24,
                                                28, // measurement distance
                                                null, out outMessage, 0, new int[1] { -1 }))
                return 0;

            zeroMoveDistance = MTBTool.ConvertCan29Long(((byte[])outMessage), 0);

            // Same conversion as in AnalyseMessage: 28935 device units become 10000 AD units on
            // firmware below 3.0.
            if (m_Device.ApplicationVersion < 3.0)
            {
                zeroMoveDistance = (int)Math.Round(zeroMoveDistance / 2.8935);
            }

            return zeroMoveDistance;
        }

        /// <summary>
        /// Watchdog callback on a timer thread. StopCmd sets the abort flag of a running
        /// calibration and sends a stop, so the sequence ends at its next check.
        /// </summary>
        private void OnCalibrationTimeout(object state)
        {
            this.StopCmd();
        }

        /// <summary>
        /// Reference sequence; the object parameter matches WaitCallback for the thread pool.
        /// Steps: write sub 7, run to the upper end at full speed, verify the upper hardware limit,
        /// back off and return 2000 ticks at one tenth speed, write sub 7 again, move to the
        /// zero-move distance, and restore the user speed. Move results are not checked; only the
        /// abort flag ends the sequence early.
        /// </summary>
        private void CalibrateCmd(object data)
        {
            // The same single-zero payload is used for both sub 7 writes; each waits up to 60000
            // ms for a reply.
            byte[] dataHighSpeed1 = MTBTool.ConvertCan29Data(new object[1] { 0 });
            object outMessage;
            m_BaseREOComponent.SendReadMsg(25,
                                           7, dataHighSpeed1, out outMessage, 60000, new int[1]);

            if (IsCalibrationToStop())
                return;

            //move to high end of Reo Distance
            m_CalibrationContinualSpeed = this.m_MaxContinualSpeedADValue;
            // SetPositionCmd picks up m_CalibrationContinualSpeed, so assigning it before each
            // move selects that move's speed.
            this.SetPositionCmd(m_MaxPositionADValue, MTBCmdSetModes.Synchronous, 60000);

            //check high end
            int limitStatus;
            // A failed read leaves limitStatus 0, which fails the check below and aborts the
            // calibration.
            ReadLimitStatus(out limitStatus);
            // Bit 1 is the upper hardware limit; if the axis did not reach it, the calibration is
            // aborted.
            if ((limitStatus & 0x02) != 0x02)
                m_CalibrationIsToStop = true;

            if (IsCalibrationToStop())
                return;

            //move back to slowly get exact High Position
            m_CalibrationContinualSpeed = this.m_MaxContinualSpeedADValue / 10;
            // A relative move from the freshly read position, at one tenth of the maximum speed;
            // for example a maximum of 100 gives 10.
            SetPositionCmd(ReadPosition() - 2000, MTBCmdSetModes.Synchronous, 60000); //back 2000 ticks
            if (IsCalibrationToStop())
                return;

            // Returning the same 2000 ticks slowly approaches the upper end again at the finer
            // speed.
            SetPositionCmd(ReadPosition() + 2000, MTBCmdSetModes.Synchronous, 60000); //forth 2000 ticks
            if (IsCalibrationToStop())
                return;

            m_BaseREOComponent.SendReadMsg(25,
                                            7, dataHighSpeed1, out outMessage, 60000, new int[1]);


            //move to speed move position
            m_CalibrationContinualSpeed = this.m_MaxContinualSpeedADValue;
            // Full speed again for the final move to the distance read from sub 28; a failed read
            // sends the axis to 0.
            SetPositionCmd(ReadZeroMoveDistance(), MTBCmdSetModes.Synchronous, 60000);

            // Restores the device speed to the user's value before the override is cleared, so
            // later moves and reads agree.
            SetContinualSpeedCmd(m_ContinualSpeed, MTBCmdSetModes.Synchronous);

            m_CalibrationContinualSpeed = Int32.MinValue;
            // Cleared before the events below, so a new calibration can be claimed as soon as
            // listeners see Reference.
            Interlocked.Exchange(ref m_CalibrationRunning, 0);

            // signal that the calibration has ended
            this.OnCalibrationChanged(MTBCalibrationModes.Reference);
            m_CalibrationMode = MTBCalibrationModes.Reference;
            // Frees the axis that CalibrateCmd(MTBCalibrationModes, ...) marked Busy; status
            // messages could not do this during the run.
            m_Device.UpdateComponentIsBusy(m_ID, BusyState.Free);
        }

        /// <summary>
        /// When an abort was requested, performs the whole abort cleanup and returns true so the
        /// caller only has to return. The flag stays set, which makes the synchronous caller return
        /// false.
        /// </summary>
        private bool IsCalibrationToStop()
        {
            if (m_CalibrationIsToStop)
            {
                m_CalibrationContinualSpeed = Int32.MinValue;
                // Restores the user speed on the device, as in the normal ending of the sequence.
                SetContinualSpeedCmd(m_ContinualSpeed, MTBCmdSetModes.Synchronous);
                Interlocked.Exchange(ref m_CalibrationRunning, 0);

                // signal that the calibration process has been aborted
                this.OnCalibrationChanged(MTBCalibrationModes.Abort);
                m_CalibrationMode = MTBCalibrationModes.Abort;
                // Abort reports the axis as Free, just as a successful run does.
                m_Device.UpdateComponentIsBusy(m_ID, BusyState.Free);
                return true;
            }
            else
            {
                return false;
            }
        }

        #endregion

        #region internal methods

        /// <summary>
        /// Initializes the component from a node of the hardware configuration XML file.
        /// </summary>
        /// <param name="node">Node of the XML file.</param>
        /// <param name="toCompare">The component to compare to.</param>
        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            // Logs entry only when debug logging is on.
            if (log.IsDebugEnabled)
                log.Debug("InitFromXML");

            base.InitFromXML(node, toCompare);

            try
            {
                //READ SpeedScale
                XmlNode speed300 = node.SelectSingleNode("SpeedScales[@Version='300']");
                if (speed300 != null)
                {
                    m_SpeedScales300 = new MTBScales();
                    m_SpeedScales300.InitFromXML(speed300, ref m_SpeedDefaultUnit300);
                }
            }
            catch (Exception exc)
            {
                // Any parsing failure is rethrown as a configuration-file error naming this axis.
                throw new MTBException(MTBResource.Instance.GetResString("errConfigFile"),
                                       MTBExceptionCode.ConfigFileError,
                                       exc,
                                       new object[1] { "AxisREO \"" + this.Name + "\"" });
            }

            if (toCompare != null)
            {
                // The compare object is cast to this type; only the version-300 scales and their
                // default unit are compared here.
                MTBCtrlAxisREO axisToCompare = (MTBCtrlAxisREO)toCompare;
                if ((m_SpeedScales300 != axisToCompare.m_SpeedScales300) ||
                    (m_SpeedDefaultUnit300 != axisToCompare.m_SpeedDefaultUnit300))
                {
                    // Any difference marks the configuration as changed.
                    this.ConfigurationHasChanged = true;
                }
            }
        }

        /// <summary>
        /// Initializes the component after communication with the hardware has been established.
        /// </summary>
        /// <returns>True if successful.</returns>
        public override bool InitFromHardware()
        {
            if (!base.InitFromHardware())
                return false;

            try
            {
                // Compares version × 100 after rounding, so 3.0 gives 300 and 2.99 gives 299; the
                // other version checks in this class compare with 3.0 directly.
                if ((Math.Round(m_Device.ApplicationVersion * 100)) >= 300)
                {
                    if (m_SpeedScales300 != null)
                    {
                        // An empty scale set has no default unit to look up, so it is an error.
                        if (m_SpeedScales300.Count == 0)
                            throw new MTBException(MTBResource.Instance.GetResString("errDefaultScale"),
                                                   MTBExceptionCode.DefaultScaleError,
                                                   new object[1] { m_ID });

                        // REO
                        m_SpeedScales = m_SpeedScales300;
                        m_SpeedDefaultUnit = m_SpeedDefaultUnit300;
                        // The AD speed range comes from the default unit of the active scale set.
                        m_MinSpeedADValue = m_SpeedScales[m_SpeedDefaultUnit].MinADValue;
                        m_MaxSpeedADValue = m_SpeedScales[m_SpeedDefaultUnit].MaxADValue;
                    }
                }

                int nodeState;
                // A NodeStates value of -1 skips the availability checks and the monitoring
                // restart below.
                if ((nodeState = ((MTBCtrlDeviceREO)m_Device).NodeStates) != -1)
                {
                    // Bit 0 marks the device as present; without it initialisation fails with the
                    // configuration marked as changed.
                    if ((nodeState & 0x01) == 0)
                    {
                        this.ConfigurationHasChanged = true;
                        TraceConfigChanged("Device available", "false", "true");
                        return false;
                    }

                    // This component's own availability bit sits at StatusBitNr of the node state.
                    if (((nodeState >> m_BaseREOComponent.StatusBitNr) & 0x01) == 0)
                    {
                        this.ConfigurationHasChanged = true;
                        TraceConfigChanged("Component available", "false", "true");
                        return false;
                    }

                    // Resumes monitoring if the device reports it as already on.
                    if (m_BaseREOComponent.ReadMonitoringIsOn())
                        this.StartMonitoring("MainCtrl");
                }
            }
            catch (Exception exc)
            {
                // Every exception, including the empty-scale error above, is wrapped as an
                // InitFromHardware error.
                this.ConfigurationHasChanged = true;
                TraceConfigChanged("General failure", "", "");
                throw new MTBException(MTBResource.Instance.GetResString("errInitFromHW"),
                                       MTBExceptionCode.InitFromHardwareError,
                                       exc);
            }

            return true;
        }

        /// <summary>
        /// Event that implements the updating of the position (MTBCtrlAxis).
        /// </summary>
        /// <param name="position">The position in AD units.</param>
        public override void OnPositionChanged(int position)
        {
            // An unchanged position is ignored entirely, including the base update and its events.
            if (position == m_Position)
                return;

            // Example: origin 1500 and position 4000 give measurement position 2500.
            m_DeviceMeasurementPosition = position - m_DeviceMeasurementOrigin;
            OnMeasurementPositionChanged(m_DeviceMeasurementPosition);
            m_MeasurementPosition = m_DeviceMeasurementPosition;
            // The base update runs last, after the measurement values have been refreshed.
            base.OnPositionChanged(position);
        }

        #region ContinualBase implementation

        /// <summary>
        /// Set the lamp / shutter position (ContinualBase).
        /// </summary>
        /// <param name="position">The position in AD value.</param>
        /// <param name="mode">The command mode.</param>
        /// <param name="timeout">The command timeout.</param>
        public override bool SetPositionCmd(int position,
                                            MTBCmdSetModes mode,
                                            int timeout)
        {
            // Base checks run first; then an out-of-range target (inclusive bounds) is rejected
            // before anything is sent.
            if (!base.SetPositionCmd(position, mode, timeout))
                return false;

            if ((position < m_MinPositionADValue) ||
                (position > m_MaxPositionADValue))
                return false;

            //use the calibration speed while a calibration is running
            if (m_CalibrationContinualSpeed != Int32.MinValue) //not set to the default value "not applicable"
            {
                // Speed is always written before the target, because the device uses the current
                // speed for the move.
                if (!SetContinualSpeedCmd(m_CalibrationContinualSpeed, mode))
                    return false;
            }
            else
            {
                if (!SetContinualSpeedCmd(m_ContinualSpeed, mode)) return false;
            }

            // The target is recorded and announced before the move is sent, even if sending fails.
            this.m_TargetPosition = position;
            this.OnTargetPositionChanged(position);

            // The position goes out as a 4-byte int; the lamp component sends a short instead.
            byte[] dataPosition = MTBTool.ConvertCan29Data(new object[1]{ position});

            // Sub 9 write; SetSettledState is the completion callback that may settle the axis.
            if (!m_BaseREOComponent.SendMsg(mode,
                                            25,    // write
                                            9, // Position in units
                                            dataPosition, SetSettledState, new int[1]))
                return false;

            // Mode and timeout decide whether the call waits for the settle.
            return DoSynchronous(mode, timeout);
        }

        /// <summary>
        /// Read the lamp / shutter position (ContinualBase).
        /// </summary>
        public override int ReadPosition()
        {
            // Without a motor there is no device value to read, so the cached position is
            // returned.
            if (m_Motorization == MTBMotorization.None)
                return m_Position;

            object outMessage;
            // A failed read returns -1, which callers cannot tell from a real position of -1.
            if (!m_BaseREOComponent.SendReadMsg(24,
                                                6, // Position in units
                                                null, out outMessage, 0, new int[1] { -1 }))
                return -1;

            return MTBTool.ConvertCan29Long((byte[])outMessage, 0);
        }

        #endregion

        #region MTBCtrlAxis implementation

        /// <summary>
        /// Moves the axis at the specified speed.
        /// </summary>
        /// <param name="speed">The speed value in defined units (-100 .. 100 mm/s).</param>
        public override bool MoveCmd(int speed)
        {
            // After the base checks, the target is set to the end of travel in the chosen
            // direction; speed 0 counts as positive.
            if (!base.MoveCmd(speed))
                return false;

            m_TargetPosition = (speed >= 0) ? m_MaxPositionADValue : m_MinPositionADValue;
            m_Speed = speed;

            // Firmware below 3.0 takes a byte speed plus a false flag on sub 11, so -50 goes out
            // as 206; later firmware takes a signed short on sub 15.
            if (m_Device.ApplicationVersion < 3.0)
            {
                byte[] data = MTBTool.ConvertCan29Data(new object[2]{ (byte)speed, false });

                return m_BaseREOComponent.SendMsg(MTBCmdSetModes.NonSynchronous,
                                                  25,
                                                  11, // Move Positive
                                                  data, null, new int[2] { 0, 4 });
            }
            else
            {
                byte[] data = MTBTool.ConvertCan29Data(new object[1]{ (short)speed });

                return m_BaseREOComponent.SendMsg(MTBCmdSetModes.NonSynchronous,
                                                  25,
                                                  15, // Move
                                                  data, null, new int[2] { 0, 4 });
            }
        }

        /// <summary>
        /// Stops the movement of the axis.
        /// </summary>
        public override bool StopCmd()
        {
            // Only axes can stop. A running calibration is also flagged to abort, and its thread
            // ends at its next check.
            if (m_Motorization != MTBMotorization.Axis) return false;

            //stop a running calibration
            if (m_CalibrationRunning == 1)
                m_CalibrationIsToStop = true;

            // Int32.MinValue clears the target; speed 0 records that the axis is stopped.
            m_TargetPosition = Int32.MinValue;
            m_Speed = 0;

            // Sub 12 stop with no payload, not waiting for a response.
            return m_BaseREOComponent.SendMsg(MTBCmdSetModes.NonSynchronous,
                                              25,
                                              12, // Stop
                                              null, null, new int[1] { -1 });
        }

        /// <summary>
        /// Read the continual speed value (Axis only).
        /// </summary>
        /// <returns>The speed.</returns>
        public override int ReadContinualSpeed()
        {
            // During calibration the device holds the calibration speed, so the user's cached
            // value is returned instead of a device read.
            if (m_CalibrationContinualSpeed != Int32.MinValue)
                return m_ContinualSpeed;

            object outMessage;
            if (!m_BaseREOComponent.SendReadMsg(24,
                                                5,
                                                null, out outMessage, 0, new int[1] { -1 }))
                return m_MinContinualSpeedADValue;

            // The speed is one byte, 0 to 255; a failed read returns the minimum speed.
            return ((byte[])outMessage)[0];
        }

        /// <summary>
        /// Set the continual speed value (Axis only).
        /// </summary>
        /// <param name="speed">The speed value.</param>
        public override bool SetContinualSpeedCmd(int speed)
        {
            // The public setter always sends without waiting.
            return SetContinualSpeedCmd(speed, MTBCmdSetModes.NonSynchronous);
        }

        /// <summary>
        /// Calibrate the axis.
        /// </summary>
        /// <param name="calMode">The calibration mode.</param>
        /// <param name="cmdMode">The command mode.</param>
        /// <param name="timeout">The command timeout.</param>
        protected override bool CalibrateCmd(MTBCalibrationModes calMode,
                                             MTBCmdSetModes cmdMode,
                                             int timeout)
        {
            // Only Reference and Abort do anything; every other mode returns true without sending.
            switch (calMode)
            {
                case MTBCalibrationModes.Reference:
                    {
                        // Atomically claims the calibration; a second caller gets false while one
                        // is running.
                        if (Interlocked.Exchange(ref m_CalibrationRunning, 1) == 1)
                            return false;

                        // signal that the calibration process has started
                        this.OnCalibrationChanged(MTBCalibrationModes.Calibrating);
                        m_CalibrationMode = MTBCalibrationModes.Calibrating;
                        m_Device.UpdateComponentIsBusy(m_ID, BusyState.Busy);

                        // Clears any stale abort request before the sequence starts.
                        m_CalibrationIsToStop = false;

                        // Start the watchdog
                        if ((cmdMode & MTBCmdSetModes.Synchronous) == MTBCmdSetModes.Synchronous)
                        {
                            // One-shot timer (period -1); a negative timeout falls back to
                            // m_SyncTimeout, so -1 means m_SyncTimeout.
                            Timer calibWatchDog = new Timer(OnCalibrationTimeout);
                            calibWatchDog.Change((timeout >= 0) ? timeout : m_SyncTimeout, -1);
                            // Runs on the caller's thread; the watchdog can call StopCmd from a
                            // timer thread meanwhile.
                            CalibrateCmd(null);

                            calibWatchDog.Dispose();
                            // True here means the run was aborted by the watchdog, by StopCmd or
                            // by the limit check.
                            if (m_CalibrationIsToStop)
                                return false;
                        }
                        else
                        {
                            // Returns true at once; the end is reported through
                            // OnCalibrationChanged and the busy state.
                            ThreadPool.QueueUserWorkItem(CalibrateCmd);
                        }

                        break;
                    }
                case MTBCalibrationModes.Abort:
                    {
                        // Writes 0 to sub 7 without waiting. This branch only reports Abort; it
                        // leaves m_CalibrationRunning, m_CalibrationIsToStop and the busy state
                        // unchanged.
                        byte[] dataAbort = MTBTool.ConvertCan29Data(new object[1] { 0 });

                        m_BaseREOComponent.SendMsg(MTBCmdSetModes.NonSynchronous,
                                                   25,
                                                   7,
                                                   dataAbort, null, new int[1]);
                        // signal that the calibration process has been aborted
                        this.OnCalibrationChanged(MTBCalibrationModes.Abort);
                        m_CalibrationMode = MTBCalibrationModes.Abort;
                        break;
                    }
            }
            return true;
        }

        /// <summary>
        /// Set the lower or upper software limit (Axis only).
        /// </summary>
        /// <param name="upper">True for upper, false for lower limit.</param>
        /// <param name="limit">The limit value.</param>
        protected override bool SetSWLimitCmd(bool upper, int limit)
        {
            // Only the lower limit can be written; the upper limit returns false.
            if (upper)
                return false;

            if (m_Device.ApplicationVersion < 3.0)
            {
                // Converts AD units to device units on old firmware: 10000 becomes 28935.
                limit = (int)Math.Round(limit * 2.8935);
            }

            // Per the inline comments, the first message stores the limit and the second sets it;
            // both carry the same value and differ only in the leading byte.
            byte[] dataLimitTypeIN = MTBTool.ConvertCan29Data(new object[2]{ (byte)1, limit });

            if (!m_BaseREOComponent.SendMsg(MTBCmdSetModes.NonSynchronous,
                                            25,
                                            20, // Store limit, waiting for other data
                                            dataLimitTypeIN, null, new int[1]))
                return false;

            byte[] dataLimitTypeNoIN = MTBTool.ConvertCan29Data(new object[2]{ (byte)2, limit });

            return m_BaseREOComponent.SendMsg(MTBCmdSetModes.NonSynchronous,
                                              25,
                                              20, // Set limit
                                              dataLimitTypeNoIN, null, new int[1]);
        }

        /// <summary>
        /// Read the lower or upper software limit (Axis only).
        /// </summary>
        /// <param name="upper">True for upper, false for lower limit.</param>
        protected override int ReadSWLimit(bool upper)
        {
            // The upper limit is the maximum position; only the lower limit is read from the
            // device.
            if (upper)
                return m_MaxPositionADValue;

            object outMessage;
            if (!m_BaseREOComponent.SendReadMsg(24,
                                                21,    // Get limit sub-class
                                                null, out outMessage, 0, new int[1] { -1 }))
                return m_MinPositionADValue;

            // The limit sits at offset 1 after the one-byte enable state; a failed read returns
            // the minimum position.
            int limit = MTBTool.ConvertCan29Long((byte[])outMessage, 1);
            if (m_Device.ApplicationVersion < 3.0)
            {
                limit = (int)Math.Round(limit / 2.8935);
            }

            return limit;
        }

        /// <summary>
        /// Enable / disable the lower or upper software limit (Axis only).
        /// </summary>
        /// <param name="upper">True for upper, false for lower limit.</param>
        /// <param name="enable">True to enable, false to disable.</param>
        protected override bool EnableSWLimitCmd(bool upper, bool enable)
        {
            if (upper)
                return false;

            // A single enable byte written to the same sub 20 the limit writes use.
            byte[] dataEnable = MTBTool.ConvertCan29Data(new object[1] { (byte)(enable ? 1 : 0) });

            if (!m_BaseREOComponent.SendMsg(MTBCmdSetModes.NonSynchronous,
                                            25,
                                            20, // Store limit, waiting for other data
                                            dataEnable, null, new int[1]))
                return false;

            return true;
        }

        /// <summary>
        /// Read whether the lower or upper software limit is enabled (Axis only).
        /// </summary>
        /// <param name="upper">True for upper, false for lower limit.</param>
        protected override bool ReadEnableSWLimit(bool upper)
        {
            if (upper)
                return false;

            object outMessage;
            if (!m_BaseREOComponent.SendReadMsg(24,
                                                21, // Get limit sub-class
                                                null, out outMessage, 0, new int[1] { -1 }))
                return false;

            // Byte 0 values 1 and 2, the leading bytes that SetSWLimitCmd sends, both mean
            // enabled; any other value means disabled.
            byte enable = ((byte[])outMessage)[0];
            if (enable == 2)
                return true;
            else if (enable == 1)
                return true;

            return false;
        }

        /// <summary>
        /// Sets the current measurement position (Axis only).
        /// </summary>
        /// <param name="position">The measurement position.</param>
        protected override bool SetMeasurementPositionCmd(int position)
        {
            int currPosition;
            // While monitoring, m_Position is kept current by pushed updates; otherwise the device
            // is read.
            if (!IsMonitoring)
                currPosition = this.ReadPosition();
            else
                currPosition = m_Position;

            // Example: current position 4000 and requested 1000 give origin 3000.
            m_DeviceMeasurementOrigin = currPosition - position;
            m_DeviceMeasurementPosition = position;

            // Each change event is raised before its cached field is assigned.
            OnMeasurementOriginChanged(m_DeviceMeasurementOrigin);
            m_MeasurementOrigin = m_DeviceMeasurementOrigin;
            OnMeasurementPositionChanged(m_DeviceMeasurementPosition);
            m_MeasurementPosition = m_DeviceMeasurementPosition;
            return true;
        }

        /// <summary>
        /// Gets the current measurement position (Axis only).
        /// </summary>
        protected override int ReadMeasurementPosition()
        {
            if (!IsMonitoring)
            {
                int currPosition = this.ReadPosition();
                // Uses the base m_MeasurementOrigin, which the setters always keep equal to
                // m_DeviceMeasurementOrigin.
                m_DeviceMeasurementPosition = currPosition - m_MeasurementOrigin;
            }

            return m_DeviceMeasurementPosition;
        }

        /// <summary>
        /// Sets the fixed position of the zero measurement position (Axis only).
        /// </summary>
        /// <param name="origin">The origin position.</param>
        protected override bool SetMeasurementOriginCmd(int origin)
        {
            int currPosition;
            if (!IsMonitoring)
                currPosition = this.ReadPosition();
            else
                currPosition = m_Position;

            // Example: current position 4000 and origin 1500 give measurement position 2500.
            int measurePosition = currPosition - origin;

            m_DeviceMeasurementOrigin = origin;
            m_DeviceMeasurementPosition = measurePosition;

            OnMeasurementOriginChanged(m_DeviceMeasurementOrigin);
            m_MeasurementOrigin = m_DeviceMeasurementOrigin;
            OnMeasurementPositionChanged(m_DeviceMeasurementPosition);
            m_MeasurementPosition = m_DeviceMeasurementPosition;
            return true;
        }

        /// <summary>
        /// Gets the fixed position of the origin of the current measurement position (Axis only).
        /// </summary>
        protected override int ReadMeasurementOrigin()
        {
            // The origin exists only in this object; nothing is read from the device.
            return (m_DeviceMeasurementOrigin);
        }

        #endregion

        #region MTBCtrlMonitor implementation

        /// <summary>
        /// Starts the monitoring of an MTB component (MTBCtrlMonitor).
        /// </summary>
        /// <param name="clientID">The client ID.</param>
        public override bool StartMonitoring(string clientID)
        {
            // Starts the base monitor, then the device component; if either fails, nothing is
            // read.
            if (!base.StartMonitoring(clientID))
                return false;
            if (!m_BaseREOComponent.StartMonitoring(clientID))
                return false;

            // Once monitoring runs, each cached value is read from the device and announced, so
            // clients start from the current state.
            UpdatePosition(ReadPosition());
            int value = ReadSWLimit(false);
            this.OnSWLimitChanged(false, value);
            m_LowerSWLimit = value;
            value = ReadMeasurementOrigin();
            OnMeasurementOriginChanged(value);
            m_MeasurementOrigin = value;
            value = ReadMeasurementPosition();
            OnMeasurementPositionChanged(value);
            m_MeasurementPosition = value;
            value = ReadContinualSpeed();
            this.OnContinualSpeedChanged(value);
            m_ContinualSpeed = value;

            int limitStatus;
            // A failed read leaves status 0, which clears any reported limit.
            ReadLimitStatus(out limitStatus);
            ProcessLimitStatus(limitStatus);

            return true;
        }

        /// <summary>
        /// Stops the monitoring of an MTB component (MTBCtrlMonitor).
        /// </summary>
        /// <param name="clientID">The client ID.</param>
        public override bool StopMonitoring(string clientID)
        {
            // Stops the base monitor, then the device component, in the reverse order of
            // StartMonitoring.
            if (!base.StopMonitoring(clientID))
                return false;
            if (!m_BaseREOComponent.StopMonitoring(clientID))
                return false;

            return true;
        }
        #endregion

        #endregion  // Internal
    }
}
