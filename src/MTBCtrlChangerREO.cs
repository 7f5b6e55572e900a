/*
 * Implements position changers for one CAN-attached device, built on a shared base class that
 * moves a changer, reads its position and interprets the device's answers. SetPositionCmd works
 * out and checks a target and encodes it with BuildSetPositionCmd. It sends the target through the
 * component object and registers PositionMoveCompleted as the completion callback. Position
 * answers arrive in AnalyseMessage, which updates the position, the settle signal and the busy
 * state. Subclasses mostly just set command numbers, a presence bit, sub-commands and an offset in
 * their constructors; two of them decode one shared raw position through lookup tables and start
 * or stop monitoring together. The objective and zoom changers update shared magnification
 * parameters under a lock, and the shutter adds timed exposures.
 */
using System;
using System.Threading;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl.Can29;
using ErrorCode = ZENLELIO.MTB.Api.MTBExceptionCode;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Common base for every changer here. The constructor sets defaults (component command number
    /// 0x00, set sub-command 0x09, read sub-command 0x06, offset 0), and most subclass constructors
    /// overwrite them, since the position logic below reads these fields.
    /// </summary>
    public class MTBCtrlChangerREO : MTBCtrlCan29Changer
    {
        /// <summary>
        /// Sends every command of this changer and supplies the CmdNr that AnalyseMessage uses to
        /// filter answers; subclass constructors, which run after this one, retarget it with
        /// SetCmdNumbers and StatusBitNr.
        /// </summary>
        public MTBCtrlComponentREO m_BaseREOComponent;
        protected byte m_SetPositionCmd;
        /// <summary>
        /// Used both to request the position in ReadPosition and to recognise position answers in
        /// AnalyseMessage, so one value serves both directions.
        /// </summary>
        protected byte m_ReadPositionCmd;
        /// <summary>
        /// Added to the raw device byte on reading and subtracted when encoding a target; with
        /// offset 1, raw 0 reads as position 1 and target 2 is sent as 1.
        /// </summary>
        protected int m_PositionOffset;

        public MTBCtrlChangerREO(MTBCtrlDevice device)
            : base(device)
        {
            m_BaseREOComponent = new MTBCtrlComponentREO(this, 0x00);
            m_SetPositionCmd = 0x09;
            m_ReadPositionCmd = 0x06;
            m_PositionOffset = 0;
        }

        /// <summary>
        /// Anything other than an answer from this device's CAN node carrying this component's
        /// command number is ignored, so each changer reacts only to its own component's answers.
        /// </summary>
        protected override void AnalyseMessage(CZCANSRVLib.CZCom_MessageType msgType, short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
        {
            // A DBNull message leaves data null; the position and status branches read data[0], so
            // they rely on those answers carrying a payload.
            byte[] data = null;
            if (message != DBNull.Value)
                data = (byte[])message;

            bool isAnswer = msgType == CZCANSRVLib.CZCom_MessageType.CZCom_MT_ANSWER; 

            if (!isAnswer || sourceAddr != ((MTBCtrlCanPortDevice)m_Device).CanNodeAddress ||
                cmdNr != m_BaseREOComponent.CmdNr)
                return;

            switch (cmdClass)
            {
                case 0x07:		// Diagnostics
                    switch (cmdSubNr)
                    {
                        // Sub-numbers 0x03, 0x04 and 0x06 cover the read sub-commands of the
                        // subclasses (shutter 0x03, LED tube 0x04, the others 0x06); only the one
                        // equal to this changer's m_ReadPositionCmd is treated as a position.
                        case 0x03:
                        case 0x04:
                        case 0x06:
                            if (cmdSubNr == m_ReadPositionCmd)
                            {
                                int oldPos = (int)m_Position;
                                int position = data[0] + m_PositionOffset;

                                // Position 0 means the changer is between positions, so it is
                                // flagged busy.
                                if (position == 0)
                                    m_Device.UpdateComponentIsBusy(m_ID, BusyState.Busy);

                                UpdatePosition(position);
                                
                                // Settling is signalled only on the edge from 0 to a real
                                // position: reports 3, 0, 0, 5 set busy at the first 0 and settle
                                // once at 5, while a repeated non-zero report signals nothing.
                                if (oldPos == 0 && position != 0)
                                {
                                    m_SettledEvent.Set();
                                    UpdateSettled(position);
                                    m_Device.UpdateComponentIsBusy(m_ID, BusyState.Idle);
                                }
                            }
                            break;

                        case (short)REOSubClasses.ANS:      // running state: the status word
                            m_BaseREOComponent.ProcessStatus(data[0], true);
                            break;

                        default:
                            break;
                    }
                    break;

                // Command-service answers are ignored here; a move's outcome is handled by
                // PositionMoveCompleted, the callback passed with the set command.
                case 0x08:      // Command service
                case 0x09:
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Encodes the target as a single payload byte with the offset removed; SetPositionCmd only
        /// passes targets in 1..MaxPosition. The reflector changer overrides this to add a second
        /// byte.
        /// </summary>
        protected virtual byte[] BuildSetPositionCmd(int targetPosition)
        {
            byte[] tmp = new byte[1];
            tmp[0] = (byte)(targetPosition - m_PositionOffset);
            return tmp;
        }

        /// <summary>
        /// After the base initialisation, checks the device's node-state mask, where bit
        /// StatusBitNr set means the component is present; a value of -1 skips the check. With
        /// StatusBitNr 4, states 0x10 passes, and 0x0F fails and marks the configuration as
        /// changed.
        /// </summary>
        public override bool InitFromHardware()
        {
            if (!base.InitFromHardware())
                return false;

            try
            {
                int states;
                if ((states = ((MTBCtrlDeviceREO)m_Device).NodeStates) != -1)
                {
                    if (((states >> m_BaseREOComponent.StatusBitNr) & 0x01) == 0)
                    {
                        ConfigurationHasChanged = true;
                        TraceConfigChanged("Component available", "false", "true");
                        return false;
                    }

                    // If the component reports monitoring as on, monitoring is resumed under the
                    // fixed client ID "MainCtrl".
                    if (m_BaseREOComponent.ReadMonitoringIsOn())
                        StartMonitoring("MainCtrl");
                }
            }
            catch (Exception exc)
            {
                // Any exception, including a failed cast of the device, is wrapped as a
                // component-not-operational error after the configuration is flagged as changed.
                ConfigurationHasChanged = true;
                TraceConfigChanged("General failure", "", "");
                throw new MTBException(MTBResource.Instance.GetResString("errInitFromHW"), ErrorCode.MTBComponentNotOperational, exc);
            }

            return true;
        }

        /// <summary>
        /// Completion callback for the set command. A non-zero first answer byte means the move
        /// failed, and the error uses code MTBComponentNotOperational + 21 with the sent position
        /// byte in its text. In that case m_SettledEvent is still set and the changer is marked
        /// idle, so waiters are released even though the target was not reached. An empty answer
        /// takes the success path.
        /// </summary>
        public virtual void PositionMoveCompleted(MsgParams parms)
        {
            byte[] answer = (byte[])parms.Answer;
            if ((answer.Length >= 1) && (answer[0] != 0))
            {
                string errDescr = string.Format(MTBResource.Instance.GetResString("errPositionNotReached"), ((byte[])parms.Data)[0]);
                ErrorCode errCode = (ErrorCode)((int)ErrorCode.MTBComponentNotOperational + 21);

                OnMTBError(errCode, errDescr);

                m_SettledEvent.Set();
                m_Device.UpdateComponentIsBusy(m_ID, BusyState.Idle);
            }
            else
            {
                // On success, settling is reported here only when the cached position is already
                // non-zero; while it is 0, AnalyseMessage reports it on the transition to the new
                // position.
                if (m_Position != 0)
                {
                    UpdatePosition(m_Position);
                    UpdateSettled(m_Position);

                    m_SettledEvent.Set();
                    m_Device.UpdateComponentIsBusy(m_ID, BusyState.Idle);
                }
            }
        }

        /// <summary>
        /// Works out and validates the target, then sends the move. A target out of range and a
        /// target equal to the current position both return false without sending anything.
        /// </summary>
        protected override bool SetPositionCmd(int position, MTBCmdSetModes mode, int timeout)
        {
            if (!base.SetPositionCmd(position, mode, timeout))
                return false;

            int curPosition;
            // The cached position is used only while monitoring keeps it current; otherwise the
            // device is queried, and a failed read yields -1.
            if (IsMonitoring)
                curPosition = m_Position;
            else curPosition = ReadPosition();

            int targetPosition = position;
            // Relative steps chain from a pending target (m_TargetPosition not Int32.MinValue),
            // otherwise from the current position, and wrap into 1..m_MaxPosition.
            if ((mode & MTBCmdSetModes.Relative) == MTBCmdSetModes.Relative)
            {
                if (m_TargetPosition != Int32.MinValue)
                    targetPosition = m_TargetPosition + position;
                else targetPosition = curPosition + position;
                // With 6 positions: 5 + 3 = 8 gives 8 % 6 = 2; 2 - 5 = -3 gives -3 + 6 = 3; 6 + 6
                // = 12 gives 0 + 6 = 6.
                targetPosition = targetPosition % m_MaxPosition;
                if (targetPosition <= 0)
                    targetPosition += m_MaxPosition;
            }

            // Absolute targets are only range-checked, not wrapped; 0 is never a valid target.
            if ((targetPosition <= 0) || (targetPosition > MaxPosition))
                return false;

            // When already at the target nothing is sent, so no completion callback or settle
            // follows.
            if (targetPosition == curPosition)
                return false;

            // Stored before sending so that a following relative command chains from this target.
            m_TargetPosition = targetPosition;

            this.OnTargetPositionChanged((short)m_TargetPosition);

            byte[] tData = BuildSetPositionCmd((int)m_TargetPosition);
            if (!m_BaseREOComponent.SendMsg(mode, 0x19/*PRIO_1 | OBJECTCLASS_4*/, m_SetPositionCmd, tData, new CompletionFuncDelegate(PositionMoveCompleted), new int[1]))
                return false;

            // DoSynchronous decides from the mode and timeout whether the call succeeds; a false
            // result fails the call even though the move was already sent.
            if (!DoSynchronous(mode, timeout))
                return false;

            return true;
        }

        /// <summary>
        /// Unmotorised changers are not queried and return the cached position. Otherwise a read
        /// with class byte 0x18 is sent; failure returns -1, success returns the reply's first byte
        /// plus the offset.
        /// </summary>
        public override int ReadPosition()
        {
            if (m_Motorization == MTBMotorization.WithoutMotor)
                return (int)m_Position;
            else
            {
                object data;
                if (!m_BaseREOComponent.SendReadMsg(0x18, m_ReadPositionCmd, null, out data, 0, new int[] { -1 }))
                    return -1;

                return ((byte[])data)[0] + m_PositionOffset;
            }
        }

        /// <summary>
        /// Registers with the base first, then with the component, and only then reads the position
        /// so the cache is current once monitoring relies on it; if either step fails, false is
        /// returned without undoing the earlier one.
        /// </summary>
        public override bool StartMonitoring(string clientID)
        {
            if (!base.StartMonitoring(clientID))
                return false;

            if (!m_BaseREOComponent.StartMonitoring(clientID))
                return false;

            UpdatePosition(ReadPosition());

            return true;
        }

        /// <summary>
        /// Stops in the same order as StartMonitoring; a base failure returns before the component
        /// is touched.
        /// </summary>
        public override bool StopMonitoring(string clientID)
        {
            if (!base.StopMonitoring(clientID))
                return false;

            if (!m_BaseREOComponent.StopMonitoring(clientID))
                return false;

            return true;
        }

    }

    /// <summary>
    /// Objective changer on command number 0xE0 with presence bit 0 and set sub-command 0x00. It
    /// keeps the shared magnification parameters in step with the objective at the current
    /// position. Positions are one-based and element indices zero-based, so position p uses
    /// m_Elements[p - 1].
    /// </summary>
    public class MTBCtrlObjectiveChangerREO : MTBCtrlChangerREO, IMTBObjectiveChanger
    {
        private IMicroscopeManagerREO m_MicroscopeManager;
        /// <summary>
        /// Passed as enableEvents for elements rebuilt from objective data; InitFromHardware clears
        /// it during the bulk read and restores it on every exit path.
        /// </summary>
        private bool m_EnableObjectiveChangedEvents;

        public MTBCtrlObjectiveChangerREO(MTBCtrlDevice device)
            : base(device)
        {
            m_BaseREOComponent.SetCmdNumbers(0xE0, 0xE0);
            m_BaseREOComponent.StatusBitNr = 0x00;
            m_SetPositionCmd = 0x00;
            m_ReadPositionCmd = 0x06;

            m_EnableObjectiveChangedEvents = true;
        }
        #region MTBObjectiveChanger - Interface
        public event MTBObjectiveChangerOilStopChangedHandler MTBOilStopChangedEvent;

        /// <summary>
        /// Dispatches to each subscriber separately through AsyncHelper.FireAndForget. A subscriber
        /// whose dispatch throws is unsubscribed and the exception traced, and the loop goes on
        /// with the rest.
        /// </summary>
        public void OnOilStopChanged(bool state)
        {
            if (this.MTBOilStopChangedEvent != null) 
            { 
                // Delegates are immutable, so the invocation list is taken from a fixed snapshot
                // even if the removal below changes the event.
                MTBObjectiveChangerOilStopChangedHandler eventDelegateList = this.MTBOilStopChangedEvent;

                foreach (MTBObjectiveChangerOilStopChangedHandler eventDelegate in eventDelegateList.GetInvocationList())
                {
                    try
                    {
                        AsyncHelper.FireAndForget(m_UniqueName, eventDelegate, new object[] { state });
                    }
                    catch (Exception exc)
                    {
                        MTBOilStopChangedEvent -= eventDelegate;
                        AsyncHelper.TraceEventException(exc, MTBOilStopChangedEvent);
                    }
                }
            }
        }
        #endregion MTBObjectiveChanger - Interface

        /// <summary>
        /// Handler subscribed in Init: rebuilds the element for the given index from its XML data
        /// and applies it, raising events or not per m_EnableObjectiveChangedEvents.
        /// </summary>
        private void OnREOObjectiveDataChangedEvent(int objectiveIx, System.Xml.XmlNode objectiveData)
        {
            MTBCtrlChangerElement elem = CreateElementFromXML(objectiveIx, objectiveData);
            OnElementChanged(elem, m_EnableObjectiveChangedEvents);
        }


        public override void Init()
        {
            base.Init();

            // The manager is looked up on the device root; without one no objective data events
            // are wired, and InitFromHardware on real hardware returns false.
            if ((m_MicroscopeManager = (IMicroscopeManagerREO)m_Device.Root.GetComponentFullConfig("MTBMicroscopeManager")) != null)
                m_MicroscopeManager.REOObjectiveDataChangedEvent += new REOObjectiveDataChangedDelegate(OnREOObjectiveDataChangedEvent);
        }

        /// <summary>
        /// A base failure is kept in result, but the objectives are still read and false is
        /// returned afterwards.
        /// </summary>
        public override bool InitFromHardware()
        {
            bool result = false;

            if (!base.InitFromHardware())
                result = true;

            try
            {
                if (!m_Device.Simulated)	// we read the objectives in the base simulator in InitFromHardware of the switchers by last!
                {                           // Reason: For the slave device InitFromHardware is first called by the master device!
                    if (m_MicroscopeManager == null)
                        return false;

                    m_EnableObjectiveChangedEvents = false;
                    // m_MaxPosition is passed as the number of objectives to read.
                    if (!m_MicroscopeManager.StartReadObjectives(m_MaxPosition))
                    {
                        m_EnableObjectiveChangedEvents = true;
                        this.ConfigurationHasChanged = true;
                        TraceConfigChanged("Failed reading REO objectives", "", "");
                        return false;
                    }
                    m_EnableObjectiveChangedEvents = true;
                }
            }
            catch (Exception exc)
            {
                m_EnableObjectiveChangedEvents = true;
                ConfigurationHasChanged = true;
                TraceConfigChanged("General failure", "", "");
                throw new MTBException(MTBResource.Instance.GetResString("errInitFromHW"), ErrorCode.MTBComponentNotOperational, exc);
            }

            if (result == true)
                return false;

            return true;
        }

        /// <summary>
        /// pos converts the zero-based element position to the changer position, and the
        /// magnification is recomputed only when that element is at the current position. For total
        /// 100 with a 10x objective replaced by 20x: 100 / 10 * 20 = 200. A non-objective element
        /// counts as 1.0 with aperture -1.
        /// </summary>
        public override void OnElementChanged(MTBCtrlChangerElement elem, bool enableEvents)
        {
            if (elem != null)
            {
                int pos = elem.Position + 1;
                if ((pos > 0) && (pos == m_Position))
                {
                    //UpdateMagnification
                    double objMagn = 1.0d;
                    double newObjMagn = 1.0d;
                    double newAperture = -1.0d;

                    // The same lock object guards every read-modify-write of the shared parameters
                    // in OnElementChanged, OnPositionChanged and UpdateTotalMagnification.
                    lock (MagnificationParametersSynchronizer)
                    {
                        objMagn = m_MagnificationParameters.ObjectiveMagnification;
                        if (elem is MTBCtrlObjective)
                        {
                            newObjMagn = ((MTBCtrlObjective)elem).Magnification;
                            newAperture = ((MTBCtrlObjective)elem).Aperture;
                        }

                        // Dividing by the old objective factor before multiplying by the new one
                        // leaves the other factors in the total unchanged.
                        double totalMagn = (m_MagnificationParameters.TotalMagnification / objMagn) * newObjMagn;
                        m_MagnificationParameters.TotalMagnification = totalMagn;
                        m_MagnificationParameters.ObjectiveNumericalAperture = newAperture;
                        m_MagnificationParameters.ObjectiveMagnification = newObjMagn;
                        m_MagnificationParameters.TotalAperture = newAperture;

                        base.UpdateTotalMagnification(m_MagnificationParameters);
                    }
                }
            }
            base.OnElementChanged(elem, enableEvents);
        }

        /// <summary>
        /// Reports of the current position are ignored. After the base handles the change, the
        /// objective factor is replaced; position 0 gives factor 1.0 and aperture -1. For total 200
        /// at 20x, moving to 0 gives 200 / 20 * 1 = 10, and moving on to 40x gives 10 * 40 = 400.
        /// </summary>
        public override void OnPositionChanged(int nPosition)
        {
            if (nPosition == m_Position)
                return;

            base.OnPositionChanged(nPosition);

            if (nPosition >= 0)
            {
                //UpdateMagnification
                double objMagn = 1.0d;
                double newObjMagn = 1.0d;
                double newAperture = -1.0d;

                lock (MagnificationParametersSynchronizer)
                {
                    objMagn = m_MagnificationParameters.ObjectiveMagnification;
                    if (nPosition > 0)
                        if (m_Elements[nPosition - 1] is MTBCtrlObjective)
                        {
                            newObjMagn = ((MTBCtrlObjective)m_Elements[nPosition - 1]).Magnification;
                            newAperture = ((MTBCtrlObjective)m_Elements[nPosition - 1]).Aperture;
                        }

                    double totalMagn = (m_MagnificationParameters.TotalMagnification / objMagn) * newObjMagn;
                    m_MagnificationParameters.TotalMagnification = totalMagn;
                    m_MagnificationParameters.ObjectiveNumericalAperture = newAperture;
                    m_MagnificationParameters.ObjectiveMagnification = newObjMagn;
                    m_MagnificationParameters.TotalAperture = newAperture;

                    base.UpdateTotalMagnification(m_MagnificationParameters);
                }
            }
        }

        /// <summary>
        /// Nothing is divided out here: the incoming total is multiplied by the current objective
        /// factor, so a total of 10 with a 40x objective becomes 400. With position 0 or a
        /// non-objective element, the factor is 1.0 and the aperture -1.
        /// </summary>
        public override void UpdateTotalMagnification(MagnificationParameters magnParams)
        {
            double newObjMagn = 1.0d;
            double newAperture = -1.0d;

            lock (MagnificationParametersSynchronizer)
            {
                if (m_Position > 0)
                    if (m_Elements[m_Position - 1] is MTBCtrlObjective)
                    {
                        newObjMagn = ((MTBCtrlObjective)m_Elements[m_Position - 1]).Magnification;
                        newAperture = ((MTBCtrlObjective)m_Elements[m_Position - 1]).Aperture;
                    }

                magnParams.TotalMagnification *= newObjMagn;
                magnParams.ObjectiveNumericalAperture = newAperture;
                magnParams.ObjectiveMagnification = newObjMagn;
                magnParams.TotalAperture = newAperture;
                base.UpdateTotalMagnification(magnParams);
            }
        }

        /// <summary>
        /// No oil stop is supported; both properties are constant false.
        /// </summary>
        public bool HasOilStop
        {
            get { return false; }
        }

        public bool OilStopActive
        {
            get { return false; }
        }
    }

    /// <summary>
    /// One raw device position encodes both objective and observation mode. ObjectivePositions maps
    /// raw 0–6 to 0,1,2,3,1,2,3, while the observation mode changer maps the same raw value to
    /// 0,1,1,1,2,2,2, so raw 5 is objective 2 in mode 2.
    /// </summary>
    public class MTBCtrlObjectiveChangerSDocREO : MTBCtrlObjectiveChangerREO
    {
        /// <summary>
        /// Partner changer looked up in Init; while it is null, monitoring is not paired.
        /// </summary>
        private MTBCtrlObservationModeChangerREO m_ObservationModeChanger;

        private int[] ObjectivePositions = new int[] { 0, 1, 2, 3, 1, 2, 3 };

        public MTBCtrlObjectiveChangerSDocREO(MTBCtrlDevice device)
            : base(device)
        { }

        public override void Init()
        {
            base.Init();

            // Looked up on the device rather than on the root; a component of another type makes
            // the cast throw.
            m_ObservationModeChanger = (MTBCtrlObservationModeChangerREO)m_Device.GetComponentFullConfig("MTBObservationModeChanger");
        }

        public override bool StartMonitoring(string clientID)
        {
            if (!base.StartMonitoring(clientID))
                return false;

            // The partner's StartMonitoring calls back into this changer, and the
            // IsMonitoringForClient check keeps an already-monitoring partner from being started
            // again.
            if (m_ObservationModeChanger != null)
                if (!m_ObservationModeChanger.IsMonitoringForClient(clientID))
                    m_ObservationModeChanger.StartMonitoring(clientID);

            return true;
        }

        public override bool StopMonitoring(string clientID)
        {
            if (!base.StopMonitoring(clientID))
                return false;

            if (m_ObservationModeChanger != null)
                if (m_ObservationModeChanger.IsMonitoringForClient(clientID))
                    m_ObservationModeChanger.StopMonitoring(clientID);

            return true;
        }

        /// <summary>
        /// Replaces the base handler: it considers only sub-numbers 0x03 and 0x06 and skips status
        /// answers. It decodes the raw value through ObjectivePositions, and every non-zero decoded
        /// report settles, not only the first one after 0.
        /// </summary>
        protected override void AnalyseMessage(CZCANSRVLib.CZCom_MessageType msgType, short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
        {
            byte[] data = null;
            if (message != DBNull.Value)
                data = (byte[])message;

            bool isAnswer = msgType == CZCANSRVLib.CZCom_MessageType.CZCom_MT_ANSWER;

            if (!isAnswer || sourceAddr != ((MTBCtrlCanPortDevice)m_Device).CanNodeAddress ||
                cmdNr != m_BaseREOComponent.CmdNr)
                return;

            switch (cmdClass)
            {
                case 0x07:		// Diagnostics
                    switch (cmdSubNr)
                    {
                        case 0x03:
                        case 0x06:
                            if (cmdSubNr == m_ReadPositionCmd)
                            {
                                int position = data[0] + m_PositionOffset;
                                // Raw value plus offset indexes the 7-entry table, e.g. raw 6
                                // gives objective 3; values above 6 throw
                                // IndexOutOfRangeException.
                                position = ObjectivePositions[position];

                                if (position == 0)
                                    m_Device.UpdateComponentIsBusy(m_ID, BusyState.Busy);

                                UpdatePosition(position);

                                if (position != 0)
                                {
                                    m_SettledEvent.Set();
                                    UpdateSettled(position);
                                    m_Device.UpdateComponentIsBusy(m_ID, BusyState.Idle);
                                }
                            }
                            break;

                        default:
                            break;
                    }
                    break;

                case 0x08:      // Command service
                case 0x09:
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Decodes the base reading through the same table; -1 from a failed read is passed on
        /// unchanged.
        /// </summary>
        public override int ReadPosition()
        {
            int position = base.ReadPosition();
            if (position < 0)
                return position;

            return ObjectivePositions[position];
        }
    }

    /// <summary>
    /// Uses the same command number 0xE0, presence bit and read sub-command as the objective
    /// variant, so both receive the same position answer and each decodes it with its own table.
    /// </summary>
    public class MTBCtrlObservationModeChangerREO : MTBCtrlChangerREO, IMTBObservationModeChanger
    {
        private MTBCtrlObjectiveChangerSDocREO m_ObjectiveChanger;

        /// <summary>
        /// Raw 0 is between positions, raw 1–3 decode to mode 1 and raw 4–6 to mode 2.
        /// </summary>
        private int[] ObservationModePositions = new int[] { 0, 1, 1, 1, 2, 2, 2 };

        public MTBCtrlObservationModeChangerREO(MTBCtrlDevice device)
            : base(device)
        {
            m_BaseREOComponent.SetCmdNumbers(0xE0, 0xE0);
            m_BaseREOComponent.StatusBitNr = 0x00;
            m_SetPositionCmd = 0x00;
            m_ReadPositionCmd = 0x06;
        }

        public override void Init()
        {
            base.Init();

            m_ObjectiveChanger = (MTBCtrlObjectiveChangerSDocREO)m_Device.GetComponentFullConfig("MTBObjectiveChanger");
        }

        public override bool StartMonitoring(string clientID)
        {
            if (!base.StartMonitoring(clientID))
                return false;

            // Starts the objective partner for the same client; see the partner's StartMonitoring
            // for how the check ends the mutual calls.
            if (m_ObjectiveChanger != null)
                if (!m_ObjectiveChanger.IsMonitoringForClient(clientID))
                    m_ObjectiveChanger.StartMonitoring(clientID);

            return true;
        }

        public override bool StopMonitoring(string clientID)
        {
            if (!base.StopMonitoring(clientID))
                return false;

            if (m_ObjectiveChanger != null)
                if (m_ObjectiveChanger.IsMonitoringForClient(clientID))
                    m_ObjectiveChanger.StopMonitoring(clientID);

            return true;
        }

        /// <summary>
        /// Same filtering and settle rules as the objective variant, decoded to an observation
        /// mode; raw 2 and raw 3 both report mode 1, and each report settles again.
        /// </summary>
        protected override void AnalyseMessage(CZCANSRVLib.CZCom_MessageType msgType, short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
        {
            byte[] data = null;
            if (message != DBNull.Value)
                data = (byte[])message;

            bool isAnswer = msgType == CZCANSRVLib.CZCom_MessageType.CZCom_MT_ANSWER;

            if (!isAnswer || sourceAddr != ((MTBCtrlCanPortDevice)m_Device).CanNodeAddress ||
                cmdNr != m_BaseREOComponent.CmdNr)
                return;

            switch (cmdClass)
            {
                case 0x07:		// Diagnostics
                    switch (cmdSubNr)
                    {
                        case 0x03:
                        case 0x06:
                            if (cmdSubNr == m_ReadPositionCmd)
                            {
                                int position = data[0] + m_PositionOffset;
                                position = ObservationModePositions[position];

                                if (position == 0)
                                    m_Device.UpdateComponentIsBusy(m_ID, BusyState.Busy);

                                UpdatePosition(position);

                                if (position != 0)
                                {
                                    m_SettledEvent.Set();
                                    UpdateSettled(position);
                                    m_Device.UpdateComponentIsBusy(m_ID, BusyState.Idle);
                                }
                            }
                            break;

                        default:
                            break;
                    }
                    break;

                case 0x08:      // Command service
                case 0x09:
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Unmotorised changers get the cached, already decoded position from the base, so it is
        /// not mapped a second time.
        /// </summary>
        public override int ReadPosition()
        {
            int position = base.ReadPosition();
            if (position < 0 || m_Motorization == MTBMotorization.WithoutMotor)
                return position;

            return ObservationModePositions[position];
        }
    }


    /// <summary>
    /// Reflector changer on command number 0xA1 with presence bit 4. It also reloads its filter
    /// elements when the device reports changed filter data.
    /// </summary>
    public class MTBCtrlReflectorChangerREO : MTBCtrlChangerREO, IMTBReflectorChanger
    {
        private IMicroscopeManagerREO m_MicroscopeManager;
        /// <summary>
        /// Muted by InitFromHardware during its filter read, like the objective flag.
        /// </summary>
        private bool m_EnableFilterChangedEvents;

        public MTBCtrlReflectorChangerREO(MTBCtrlDevice device)
            : base(device)
        {
            m_BaseREOComponent.SetCmdNumbers(0xA1, 0xA1);
            m_BaseREOComponent.StatusBitNr = 0x04;
            m_SetPositionCmd = 0x09;
            m_ReadPositionCmd = 0x06;

            m_EnableFilterChangedEvents = true;
        }

        private void OnREOFilterDataChangedEvent(int filterIx, System.Xml.XmlNode filterData)
        {
            MTBCtrlChangerElement elem = CreateElementFromXML(filterIx, filterData);
            OnElementChanged(elem, m_EnableFilterChangedEvents);
        }

        /// <summary>
        /// Runs the base position and status handling first, then filters again. This second filter
        /// adds a check that PID equals the device's CanProcID, so the filter branch reacts only to
        /// such answers.
        /// </summary>
        protected override void AnalyseMessage(CZCANSRVLib.CZCom_MessageType msgType, short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
        {
            byte[] data = null;

            base.AnalyseMessage(msgType, destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, message);

            if (message != DBNull.Value)
                data = (byte[])message;

            bool isAnswer = msgType == CZCANSRVLib.CZCom_MessageType.CZCom_MT_ANSWER;
            if (!isAnswer || sourceAddr != ((MTBCtrlCanPortDevice)m_Device).CanNodeAddress ||
                cmdNr != m_BaseREOComponent.CmdNr ||
                PID != ((MTBCtrlCanPortDevice)m_Device).CanProcID)
                return;

            switch (cmdClass)
            {
                case 0x07:		// Diagnostics
                    // Sub-number 0x07 with a payload triggers a full filter reread. Without a
                    // payload, every position gets the same default reflector data from the XML
                    // file.
                    if (cmdSubNr == 0x07)
                    {
                        if (data != null) // every filter is added in the if below;
                        {                 // we need to trigger reading the new Reflector when the last filter is added, but after the last filter was completely read 
                            if (m_MicroscopeManager == null)
                                return;

                            // read all filters to create new Reflector element,
                            // wait for filter changer to read the current filters until reflector is reread
                            Thread.Sleep(200);
                            // Unlike in InitFromHardware, m_EnableFilterChangedEvents is not
                            // cleared around this reread.
                            m_MicroscopeManager.StartReadFilters(m_MaxPosition);
                        }
                        else
                        {   // stored Reflector is deleted -> retreive all filters to create new Reflector element
                            System.Xml.XmlNode objData = m_Device.Root.Configuration.ReadXMLComponentsNode("MTBComponents_REO.xml", "REO_Reflector", "");

                            // If the REO_Reflector node is missing, no element is reset.
                            if (objData != null)
                            {
                                // The same XML node is applied to each index 0 to m_MaxPosition -
                                // 1.
                                for (int i = 0; i < m_MaxPosition; i++)
                                    OnREOFilterDataChangedEvent(i, objData);
                            }
                        }
                    }
                    break;

                default:
                    break;
            }
        }


        public override void Init()
        {
            base.Init();

            if ((m_MicroscopeManager = (IMicroscopeManagerREO)m_Device.Root.GetComponentFullConfig("MTBMicroscopeManager")) != null)
                m_MicroscopeManager.REOFilterDataChangedEvent += new REOFilterDataChangedDelegate(OnREOFilterDataChangedEvent);
        }

        /// <summary>
        /// Same pattern as the objective changer: a base failure still lets the filter read run and
        /// then returns false, and events are muted during the read and restored on every path.
        /// </summary>
        public override bool InitFromHardware()
        {
            bool result = false;

            if (!base.InitFromHardware())
                result = true;

            try
            {
                if (!m_Device.Simulated)				// we read the filters in the base simulator in InitFromHardware of the switchers by last!
                {                                       // Reason: For the slave device InitFromHardware is first called by the master device!
                    if (m_MicroscopeManager == null)
                        return false;

                    m_EnableFilterChangedEvents = false;
                    if (!m_MicroscopeManager.StartReadFilters(m_MaxPosition))
                    {
                        m_EnableFilterChangedEvents = true;
                        this.ConfigurationHasChanged = true;
                        TraceConfigChanged("Failed reading REO filters", "", "");
                        return false;
                    }
                    m_EnableFilterChangedEvents = true;
                }
            }
            catch (Exception exc)
            {
                m_EnableFilterChangedEvents = true;
                ConfigurationHasChanged = true;
                TraceConfigChanged("General failure", "", "");
                throw new MTBException(MTBResource.Instance.GetResString("errInitFromHW"), ErrorCode.MTBComponentNotOperational, exc);
            }

            if (result == true)
                return false;

            return true;
        }

        /// <summary>
        /// The second byte follows the position byte; target 3 sends {3, 0x01}.
        /// </summary>
        protected override byte[] BuildSetPositionCmd(int targetPosition)
        {
            byte[] tData = new byte[2];
            tData[0] = (byte)(targetPosition - m_PositionOffset);
            tData[1] = 0x01;	// 1: SingleSlider
            return tData;
        }
    }

    /// <summary>
    /// Shutter with set sub-command 0x02, read sub-command 0x03 and offset 1, so raw values 0 and 1
    /// read as positions 1 and 2. Exposures open it, wait, and close it again.
    /// </summary>
    public class MTBCtrlShutterREO : MTBCtrlChangerREO, IMTBShutter
    {
        #region private Fields

        /// <summary>
        /// Which of positions 1 and 2 is open; -1 until the first exposure works it out from
        /// element 0.
        /// </summary>
        private short m_OpenPos;

        #endregion

        public MTBCtrlShutterREO(MTBCtrlDevice device)
            : base(device)
        {
            m_BaseREOComponent.SetCmdNumbers(0xA1, 0xA1);
            m_BaseREOComponent.StatusBitNr = 0x04;
            m_SetPositionCmd = 0x02;
            m_ReadPositionCmd = 0x03;
            m_PositionOffset = 1;

            m_OpenPos = -1;

            // Synchronous is registered as the available mode for the EXPOSE command.
            m_AvailableCmdSetModes["EXPOSE"] = MTBCmdSetModes.Synchronous;
        }

        #region MTBShutter interface

        public bool ExposeCmd(int exposeTime, MTBCmdSetModes mode, int timeout)
        {
            // If element 0 (position 1) is the open state, position 1 is open, otherwise position
            // 2; this requires m_Elements[0] to be an MTBCtrlShutterState.
            if (m_OpenPos == -1)
            {
                if (((MTBCtrlShutterState)m_Elements[0]).Open == true)
                    m_OpenPos = 1;
                else
                    m_OpenPos = 2;
            }

            // Clears an earlier settle signal before the opening move.
            m_SettledEvent.Reset();

            int curPos;
            if (IsMonitoring)
                curPos = m_Position;
            else
                curPos = ReadPosition();

            // The check is needed because SetPositionCmd returns false for a target equal to the
            // current position, which would abort an exposure of a shutter that is already open.
            if (curPos != m_OpenPos)
                if (!SetPositionCmd(m_OpenPos, mode, timeout))
                    return false;

            // Blocks the caller, polling every 10 ms. A tick is 100 ns, so exposeTime is in
            // milliseconds and 250 ms is 2,500,000 ticks. The closing move's result is ignored and
            // true is returned.
            if ((mode & MTBCmdSetModes.Synchronous) == MTBCmdSetModes.Synchronous)
            {
                long exposeTicks = exposeTime * 10000L;
                DateTime start = DateTime.UtcNow;

                while (((DateTime.UtcNow - start).Ticks) < exposeTicks)
                    System.Threading.Thread.Sleep(10);

                // Closes by moving to the other position: 2 when the open position is 1, otherwise
                // 1.
                SetPositionCmd((m_OpenPos == 1 ? 2 : 1), mode, timeout);
            }
            else    // MTBCmdModes.Asynchronous:
            {
                // The order must match the unpacking in CloseShutter.
                object[] args = { exposeTime, mode, timeout };
                ThreadPool.QueueUserWorkItem(new WaitCallback(CloseShutter), args);
            }

            return true;
        }

        /// <summary>
        /// Thread-pool worker for asynchronous exposures. It waits until IsBusy clears, so the
        /// exposure time counts from the end of the opening move, then waits exposeTime
        /// milliseconds and closes with the original mode and timeout.
        /// </summary>
        public void CloseShutter(object param)
        {
            int exposeTime = (int)((object[])param)[0];
            MTBCmdSetModes mode = (MTBCmdSetModes)((object[])param)[1];
            int timeout = (int)((object[])param)[2];

            while (IsBusy)
                Thread.Sleep(10);

            long exposeTicks = exposeTime * 10000L;
            DateTime start = DateTime.UtcNow;

            while (((DateTime.UtcNow - start).Ticks) < exposeTicks)
                System.Threading.Thread.Sleep(10);

            SetPositionCmd((m_OpenPos == 1 ? 2 : 1), mode, timeout);
        }

        /// <summary>
        /// Refused unless Global or Local accessibility is granted and no lock is held; the timeout
        /// passed on is -1.
        /// </summary>
        public bool Expose(int exposeTime, MTBCmdSetModes mode)
        {
            if (((m_Accessibility & MTBCmdAccessibilities.Global) != MTBCmdAccessibilities.Global) &&
                ((m_Accessibility & MTBCmdAccessibilities.Local) != MTBCmdAccessibilities.Local))
                    throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"), ErrorCode.MTBCommandNotAvailable);

            if (this.IsLocked)
                throw new MTBException(MTBResource.Instance.GetResString("errLocked"), ErrorCode.MTBNotAllowed);

            return ExposeCmd(exposeTime, mode, -1);
        }

        public bool Expose(int exposeTime, MTBCmdSetModes mode, int timeout)
        {
            if (((m_Accessibility & MTBCmdAccessibilities.Global) != MTBCmdAccessibilities.Global) &&
                ((m_Accessibility & MTBCmdAccessibilities.Local) != MTBCmdAccessibilities.Local))
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"), ErrorCode.MTBCommandNotAvailable);

            if (this.IsLocked)
                throw new MTBException(MTBResource.Instance.GetResString("errLocked"), ErrorCode.MTBNotAllowed);

            return ExposeCmd(exposeTime, mode, timeout);
        }


        /// <summary>
        /// Client overloads refuse only a lock held by another client, so the locking client may
        /// expose.
        /// </summary>
        public bool Expose(string clientID, int exposeTime, MTBCmdSetModes mode)
        {
            if (((m_Accessibility & MTBCmdAccessibilities.Global) != MTBCmdAccessibilities.Global) &&
                ((m_Accessibility & MTBCmdAccessibilities.Local) != MTBCmdAccessibilities.Local))
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"), ErrorCode.MTBCommandNotAvailable);

            if (this.IsLockedForOtherClient(clientID))
                throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), ErrorCode.MTBWrongLockingID);

            return ExposeCmd(exposeTime, mode, -1);
        }

        public bool Expose(string clientID, int exposeTime, MTBCmdSetModes mode, int timeout)
        {
            if (((m_Accessibility & MTBCmdAccessibilities.Global) != MTBCmdAccessibilities.Global) &&
                ((m_Accessibility & MTBCmdAccessibilities.Local) != MTBCmdAccessibilities.Local))
                throw new MTBException(MTBResource.Instance.GetResString("errNotControllable"), ErrorCode.MTBCommandNotAvailable);

            if (this.IsLockedForOtherClient(clientID))
                throw new MTBException(MTBResource.Instance.GetResString("errWrongLockingID"), ErrorCode.MTBWrongLockingID);

            return ExposeCmd(exposeTime, mode, timeout);
        }

        #endregion MTBShutter interface

    }

    /// <summary>
    /// Command number 0xA1, presence bit 5, set sub-command 0x09, read sub-command 0x06.
    /// </summary>
    public class MTBCtrlPhotoIntermediateTubeChangerREO : MTBCtrlChangerREO, IMTBSideportChanger
    {
        public MTBCtrlPhotoIntermediateTubeChangerREO(MTBCtrlDevice device)
            : base(device)
        {
            m_BaseREOComponent.SetCmdNumbers(0xA1, 0xA1);
            m_BaseREOComponent.StatusBitNr = 0x05;
            m_SetPositionCmd = 0x09;
            m_ReadPositionCmd = 0x06;
        }
    }

    /// <summary>
    /// Same settings as the photo tube changer, including presence bit 5, so InitFromHardware finds
    /// both present or both absent.
    /// </summary>
    public class MTBCtrlAnalyzerIntermediateTubeChangerREO : MTBCtrlChangerREO, IMTBContrastChanger
    {
        public MTBCtrlAnalyzerIntermediateTubeChangerREO(MTBCtrlDevice device)
            : base(device)
        {
            m_BaseREOComponent.SetCmdNumbers(0xA1, 0xA1);
            m_BaseREOComponent.StatusBitNr = 0x05;
            m_SetPositionCmd = 0x09;
            m_ReadPositionCmd = 0x06;
        }
    }

    /// <summary>
    /// Keeps the base defaults for command numbers and offset and maintains the zoom factor in the
    /// shared magnification parameters.
    /// </summary>
    public class MTBCtrlZoomChangerREO : MTBCtrlChangerREO, IMTBOptovarChanger
    {
        /// <summary>
        /// Fixed coefficients passed with every magnification update.
        /// </summary>
        double[] m_ZoomCoefficients;
        public MTBCtrlZoomChangerREO(MTBCtrlDevice device)
            : base(device)
        {
            m_ZoomCoefficients = new double[] { 0.3031d, 1.5889d, 0.1032d, 0.0056d };
        }

        /// <summary>
        /// Same scheme as the objective changer, for the zoom factor: the old factor is divided out
        /// and the new one multiplied in, and position 0 or a non-optovar element counts as 1.0.
        /// For total 50 at 1.0 moving to a 2.5 optovar: 50 / 1 * 2.5 = 125.
        /// </summary>
        public override void OnPositionChanged(int nPosition)
        {
            if (nPosition == m_Position)
                return;

            base.OnPositionChanged(nPosition);

            if (nPosition >= 0)
            {
                //UpdateMagnification
                double zoomMagn = 1.0d;
                double newZoomMagn = 1.0d;

                lock (MagnificationParametersSynchronizer)
                {
                    zoomMagn = m_MagnificationParameters.ZoomMagnification;
                    if (nPosition > 0)
                        if (m_Elements[nPosition - 1] is MTBCtrlOptovar)
                            newZoomMagn = ((MTBCtrlOptovar)m_Elements[nPosition - 1]).Magnification;

                    double totalMagn = (m_MagnificationParameters.TotalMagnification / zoomMagn) * newZoomMagn;
                    m_MagnificationParameters.TotalMagnification = totalMagn;
                    m_MagnificationParameters.ZoomMagnification = newZoomMagn;
                    m_MagnificationParameters.ZoomCoefficients = m_ZoomCoefficients;

                    base.UpdateTotalMagnification(m_MagnificationParameters);
                }
            }
        }

        /// <summary>
        /// Multiplies the incoming total by the current zoom factor without dividing anything out,
        /// then sets the coefficients and passes the parameters on.
        /// </summary>
        public override void UpdateTotalMagnification(MagnificationParameters magnParams)
        {
            double newZoomMagn = 1.0d;
            lock (MagnificationParametersSynchronizer)
            {
                if (m_Position > 0)
                    if (m_Elements[m_Position - 1] is MTBCtrlOptovar)
                        newZoomMagn = ((MTBCtrlOptovar)m_Elements[m_Position - 1]).Magnification;

                magnParams.TotalMagnification *= newZoomMagn;
                magnParams.ZoomMagnification = newZoomMagn;
                magnParams.ZoomCoefficients = m_ZoomCoefficients;
                base.UpdateTotalMagnification(magnParams);
            }
        }
    }

    /// <summary>
    /// Command number 0xC3, presence bit 0, set sub-command 0x00 and read sub-command 0x04; the
    /// base AnalyseMessage lists sub-number 0x04, so this changer's position answers are
    /// recognised.
    /// </summary>
    public class MTBCtrlLEDIntermediateTubeChangerREO : MTBCtrlChangerREO, IMTBReflectorChanger
    {
        public MTBCtrlLEDIntermediateTubeChangerREO(MTBCtrlDevice device)
            : base(device)
        {
            m_BaseREOComponent.SetCmdNumbers(0xC3, 0xC3);
            m_BaseREOComponent.StatusBitNr = 0x00;
            m_SetPositionCmd = 0x00;
            m_ReadPositionCmd = 0x04;
        }
    }
}
