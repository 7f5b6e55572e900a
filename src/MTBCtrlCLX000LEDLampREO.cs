using System;
using System.Reflection;
using System.Xml;
using log4net;
using CZCANSRVLib;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.COMStructs;

namespace ZENLELIO.MTB.MicControl
{
  /// <summary>
  /// Class MTBCtrlCLX000LEDLampREO
  /// </summary>
  public class MTBCtrlCLX000LEDLampREO : MTBCtrlCan29Lamp
  {
    private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// The base REO component
    /// </summary>
    public MTBCtrlComponentREO m_BaseREOComponent;

    #region class constructor and destructor

    /// <summary>
    /// Constructor of the CLX000LEDLampREO class.
    /// </summary>
    /// <param name="device">The device object that contains this instance.</param>
    public MTBCtrlCLX000LEDLampREO(MTBCtrlDevice device)
      : base(device)
    {
      // Every CAN exchange of this lamp goes through this component, and its CmdNr is what
      // AnalyseMessage matches incoming responses against.
      m_BaseREOComponent = new MTBCtrlComponentREO(this, 196);
      m_BaseREOComponent.UseMultipleClientMonitoring = true;

      m_LampType = MTBLampType.IL;
      m_HasRemote = false;
      m_Has3200K = false;
      m_HasOnOff = true;
      m_IsActive = true;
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
      byte[] msgBytes = null;
      // msgBytes stays null when the message arrives as DBNull instead of a byte array.
      if (message != DBNull.Value)
      {
        msgBytes = (byte[])message;
      }

      // Only responses from this device's own node address with this component's command number
      // are handled. Any other traffic on the bus is ignored.
      if ((msgType != CZCom_MessageType.CZCom_MsgType_Response) ||
          (sourceAddr != ((MTBCtrlCanPortDevice)m_Device).CanNodeAddress) ||
          (cmdNr != m_BaseREOComponent.CmdNr))
      {
        return;
      }

      switch (cmdClass)
      {
        case 7:
          {
            switch (cmdSubNr)
            {
              // Sub-number 2 is the same position sub-number that SetPositionCmd writes and
              // ReadPosition reads.
              case 2:
                // 2 data bytes - absolute axis position
                short newPos = MTBTool.ConvertCan29Short(msgBytes, 0);

                this.UpdatePosition(newPos);

                // The position response ends a pending position command: the settled event is set,
                // the settled state is reported and the component is freed.
                m_SettledEvent.Set();
                UpdateSettled(m_Position);
                m_Device.UpdateComponentIsBusy(m_ID, BusyState.Free);
                break;

              // Sub-number 3 is on/off. Byte value 2 is on, and any other value, including the 1
              // sent for off, counts as off, the same rule ReadOnOff uses.
              case 3:
                // 1 data byte (2: on)
                bool onOffOn = msgBytes[0] == 2;

                this.OnOnOffChanged(onOffOn ? MTBOnOff.On : MTBOnOff.Off);
                base.OnOff = (onOffOn) ? MTBOnOff.On : MTBOnOff.Off;

                // This pairs with the Reset and Busy marking in SetOnOffCmd, because the response
                // is what releases that command. UpdateSettled receives the unchanged m_Position
                // here.
                m_SettledEvent.Set();
                UpdateSettled(m_Position);
                m_Device.UpdateComponentIsBusy(m_ID, BusyState.Free);
                break;
            }
            break;
          }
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
      if (log.IsDebugEnabled)
        log.Debug("InitFromXML");

      base.InitFromXML(node, toCompare);

      try
      {
        // Failures while setting up the simulation are rethrown as config-file errors that name
        // this component, so the faulty XML entry can be traced.
        base.InitSimulationComponent(node, new object[1] { m_Device.SimulationDevice });
      }
      catch (Exception exc)
      {
        throw new MTBException(MTBResource.Instance.GetResString("errConfigFile"),
                               MTBExceptionCode.ConfigFileError,
                               exc,
                               new object[1] { "CLX000LEDLampREO \"" + this.Name + "\"" });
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
        int nodeState;
        // A NodeStates value of -1 skips both the availability check and the monitoring restore,
        // and initialisation then still reports success.
        if ((nodeState = ((MTBCtrlDeviceREO)m_Device).NodeStates) != -1)
        {
          // Bit 0 of the node states must be set for the lamp to count as present. If it is clear,
          // the configuration is flagged as changed and initialisation fails.
          if ((nodeState & 1) == 0)
          {
            this.ConfigurationHasChanged = true;
            TraceConfigChanged("Device available", "false", "true");
            return false;
          }

          // When the hardware reports that monitoring is already on, monitoring is re-attached
          // under the "MainCtrl" client.
          if (m_BaseREOComponent.ReadMonitoringIsOn())
            this.StartMonitoring("MainCtrl");
        }
      }
      catch (Exception exc)
      {
        // Any exception marks the configuration as changed before it is rethrown as an
        // init-from-hardware error.
        this.ConfigurationHasChanged = true;
        TraceConfigChanged("General failure", "", "");
        throw new MTBException(MTBResource.Instance.GetResString("errInitFromHW"),
                               MTBExceptionCode.InitFromHardwareError,
                               exc);
      }

      return true;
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
      if (!base.SetPositionCmd(position, mode, timeout))
        return false;

      // Out-of-range AD values are rejected before the target is stored or anything is sent.
      if ((position < this.m_MinPositionADValue) ||
          (position > this.m_MaxPositionADValue))
        return false;

      this.m_TargetPosition = position;
      this.OnTargetPositionChanged(position);

      // The position goes out as a short, so only AD values within short range reach the device
      // unchanged.
      byte[] dataPosition = MTBTool.ConvertCan29Data(new object[1]{ (short)position});

      // Sets use class 25 and reads (in ReadPosition) use class 24, and both use the same
      // sub-number.
      if (!m_BaseREOComponent.SendMsg(mode, 25,
                                            2, // Position in units
                                            dataPosition, null, new int[1]{-1}))
        return false;

      return DoSynchronous(mode, timeout);
    }

    /// <summary>
    /// Read the lamp / shutter position (ContinualBase).
    /// </summary>
    /// <returns>The position in AD value.</returns>
    public override int ReadPosition()
    {
      // Without motorization there is nothing to query, so the cached position is returned.
      if (m_Motorization == MTBMotorization.None)
        return m_Position;

      object outMessage;
      // -1 tells the caller that the read failed.
      if (!m_BaseREOComponent.SendReadMsg(24,
                                          2, // Position in units
                                          null, out outMessage, 0, new int[1]{-1}))
        return -1;

      // The reply carries the position as a short starting at byte 0.
      return MTBTool.ConvertCan29Short((byte[])outMessage, 0);
    }

    #endregion

    #region MTBCtrlLamp implementation

    /// <summary>
    /// Set the light on / off (MTBCtrlLamp).
    /// </summary>
    /// <param name="onOff">Onn or off.</param>
    /// <param name="mode">The command mode.</param>
    /// <param name="timeout">The command timeout.</param>
    protected override bool SetOnOffCmd(MTBOnOff onOff,
                                        MTBCmdSetModes mode,
                                        int timeout)
    {
      // Resetting before the send means that only the Set from AnalyseMessage after this command's
      // response marks the change as settled.
      m_SettledEvent.Reset();
      m_Device.UpdateComponentIsBusy(m_ID, BusyState.Busy);

      byte[] dataTurnOn = new byte[1]{ (onOff == MTBOnOff.On) ?
                                            (byte)2 : // enable (2) / disable (1) lamp
                                            (byte)1   
                                          };

      if (!m_BaseREOComponent.SendMsg(mode, 25,
                                            3, // on off
                                            dataTurnOn, null, new int[1]{-1}))
      {
        // When the send fails, no response will arrive to free the component, so it is freed here.
        m_Device.UpdateComponentIsBusy(m_ID, BusyState.Free);
        return false;
      }

      return DoSynchronous(mode, timeout);
    }

    /// <summary>
    /// Read the light on / off status (MTBCtrlLamp).
    /// </summary>
    protected override MTBOnOff ReadOnOff()
    {
      object outMessage;
      if (!m_BaseREOComponent.SendReadMsg(24,
                                          3, // on off
                                          null, out outMessage, 0, new int[1]{-1}))
        return MTBOnOff.Off;

      // Any byte other than 2 reads as off. A failed read also returns Off, so Off alone does not
      // mean the read succeeded.
      if (((byte[])outMessage)[0] != 2)
        return MTBOnOff.Off;

      return MTBOnOff.On;
    }

    #endregion

    #region MTBCtrlMonitor implementation

    /// <summary>
    /// Starts the monitoring of an MTB component (MTBCtrlMonitor).
    /// </summary>
    /// <param name="clientID">The client ID.</param>
    public override bool StartMonitoring(string clientID)
    {
      if (!base.StartMonitoring(clientID))
        return false;
      if (!m_BaseREOComponent.StartMonitoring(clientID))
        return false;

      // Position and on/off state are read once after subscribing, so listeners start from the
      // current device state instead of waiting for the next change.
      UpdatePosition(ReadPosition());
      MTBOnOff value = ReadOnOff();
      this.OnOnOffChanged(value);
      m_OnOff = value;

      return true;
    }

    /// <summary>
    /// Stops the monitoring of an MTB component (MTBCtrlMonitor).
    /// </summary>
    /// <param name="clientID">The client ID.</param>
    public override bool StopMonitoring(string clientID)
    {
      if (!base.StopMonitoring(clientID))
        return false;
      if (!m_BaseREOComponent.StopMonitoring(clientID))
        return false;

      return true;
    }
    #endregion

    #endregion
  }
}
