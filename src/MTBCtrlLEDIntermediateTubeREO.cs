/*
 * Drives an LED unit over CAN: set commands go out with class 0x19 and reads with class 0x18, with
 * sub-number 0x02 for the intensity position and 0x03 for on/off, all addressed with the command
 * number of the helper component built in the constructor. Replies arrive separately in
 * AnalyseMessage, which keeps only normal replies from this device's node with that command
 * number. Class 7 replies update the cached position or on/off state and raise change events.
 * Class 9 replies end a set command: they report an error when the first byte is nonzero, signal
 * m_SettledEvent and clear the busy state. StartMonitoring reads both values at once so listeners
 * start with the current state.
 */
namespace ZENLELIO.MTB.MicControl
{
  using ZENLELIO.MTB.Api;
  using CZCANSRVLib;
  using System;
  using System.Xml;
  using log4net;
  using System.Reflection;

  /// <summary>
  /// REO LED intermediate tube
  /// </summary>
  public class MTBCtrlLEDIntermediateTubeREO : MTBCtrlCan29Lamp
  {
    /// <summary> REO base component </summary>
    public MTBCtrlComponentREO m_BaseREOComponent;

    /// <summary> Logger </summary>
    private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// target values
    /// </summary>
    private MTBOnOff m_TargetOnOff;

    /// <summary>
    /// Constructor
    /// </summary>
    public MTBCtrlLEDIntermediateTubeREO(MTBCtrlDevice device)
      : base(device)
    {
      // The helper component supplies the command number used to send every command and to filter
      // replies, and handles monitoring start and stop.
      this.m_BaseREOComponent = new MTBCtrlComponentREO(this, 195);

      // not supported
      this.m_HasRemote = false;
      // On/off switching is enabled, which is the path through SetOnOffCmd and sub-number 3 in
      // AnalyseMessage.
      this.m_Has3200K = false;
      this.m_HasOnOff = true;

      // lamp type
      this.m_LampType = MTBLampType.MTBLampTypeLed;

      // always active
      this.m_IsActive = true;

      // set modes
      this.m_AvailableCmdSetModes["SETONOFF"] = MTBCmdSetModes.MTBCmdSetSynchron;
    }

    protected override void AnalyseMessage(CZCom_MessageType msgType, short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
    {
      // A reply without data arrives as DBNull, so response stays null in that case.
      byte[] response = null;
      if (message != System.DBNull.Value)
      {
        response = (byte[])message;
      }

      // determine if the message is for this component
      if (msgType == CZCom_MessageType.CzcomMsgNormalReply
        && sourceAddr == ((MTBCtrlCanPortDevice)this.m_Device).CanNodeAddress
        && cmdNr == m_BaseREOComponent.CmdNr)
      {
        switch (cmdClass)
        {
          case 7:
            switch (cmdSubNr)
            {
              case 2:
                this.UpdatePosition(MTBTool.ConvertCan29Short(response, 0));
                break;
              case 3:
                // several ways to switch on/off
                MTBOnOff onOff;
                // The device reports 2 for on; every other value, including the 1 that SetOnOffCmd
                // sends for off, counts as off.
                if (response[0] == 2)
                {
                  onOff = MTBOnOff.MTBOn;
                }
                else
                {
                  onOff = MTBOnOff.MTBOff;
                }
                // The event is raised before m_OnOff is overwritten, so the previous state is
                // still cached while it runs.
                OnOnOffChanged(onOff);
                this.m_OnOff = onOff;
                break;
            }
            break;
          case 9:
            switch (cmdSubNr)
            {
              case 2:
                // A nonzero first byte means the target was not reached; the message reports the
                // m_TargetPosition stored by SetPositionCmd.
                if (response.Length >= 1 && response[0] != 0)
                {
                  string errStr = string.Format(MTBResource.Instance.GetResString("errPositionNotReached"), this.m_TargetPosition);
                  MTBExceptionCode exCode = unchecked((MTBExceptionCode)0x80041035);
                  OnMTBError(exCode, errStr);
                }
                else
                {
                  // On success the cached position is confirmed as settled.
                  this.UpdateSettled(this.m_Position);
                }
                // The settled event and busy state are released on both the error and the success
                // path.
                this.m_SettledEvent.Set();
                this.m_Device.UpdateComponentIsBusy(this.m_ID, BusyState.BusyNo);
                break;
              case 3:
                if (response.Length >= 1 && response[0] != 0)
                {
                  // The error text uses the on/off target stored by SetOnOffCmd.
                  string errStr = string.Format(MTBResource.Instance.GetResString("errPositionNotReached"), this.m_TargetOnOff);
                  MTBExceptionCode exCode = unchecked((MTBExceptionCode)0x80041035);
                  OnMTBError(exCode, errStr);
                }
                this.m_SettledEvent.Set();
                this.m_Device.UpdateComponentIsBusy(this.m_ID, BusyState.BusyNo);
                break;
            }
            break;
        }
      }
    }

    /// <summary>
    /// Base initialisation runs first; any failure while setting up the simulation component
    /// becomes a configuration error naming this component.
    /// </summary>
    public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
    {
      if (log.IsDebugEnabled)
      {
        log.Debug("InitFromXML");
      }

      base.InitFromXML(node, toCompare);
      try
      {
        this.InitSimulationComponent(node, this.m_Device.SimulationDevice);
      }
      catch (Exception ex)
      {
        string detail = "LEDIntermediateTubeREO \"" + this.Name + "\"";
        throw new MTBException(MTBResource.Instance.GetResString("errConfigFile"), MTBExceptionCode.ConfigFileError, ex, detail);
      }
    }

    public override bool InitFromHardware()
    {
      if (!base.InitFromHardware())
      {
        return false;
      }

      try
      {
        // checking if node is available
        int nodeStates;
        // A NodeStates value of -1 skips the check; otherwise a clear bit 0 means the node is
        // absent, which marks the configuration as changed and returns false without throwing.
        if ((nodeStates = ((MTBCtrlDeviceREO)this.m_Device).NodeStates) != -1 && (nodeStates & 0x00000001) == 0)
        {
          this.ConfigurationHasChanged = true;
          this.TraceConfigChanged("Device available", "false", "true");
          return false;
        }

        // Monitoring is started under the fixed client id "MainCtrl", and only when the controller
        // reports that monitoring is on.
        if (this.m_BaseREOComponent.ReadMonitoringIsOn())
        {
          this.StartMonitoring("MainCtrl");
        }
      }
      catch (Exception ex)
      {
        // Any exception marks the configuration as changed and is rethrown wrapped as an
        // init-from-hardware error.
        this.ConfigurationHasChanged = true;
        this.TraceConfigChanged("General failure", "", "");

        throw new MTBException(MTBResource.Instance.GetResString("errInitFromHW"), MTBExceptionCode.InitFromHardwareError, ex);
      }

      return true;
    }

    /// <summary>
    /// Sets the given position.
    /// </summary>
    /// <param name="position"></param>
    /// <param name="mode">Return if set command is already finished</param>
    /// <param name="timeout"></param>
    /// <returns></returns>
    public override bool SetPositionCmd(int position, MTBCmdSetModes mode, int timeout)
    {
      // call base function
      if (!base.SetPositionCmd(position, mode, timeout))
        return false;

      // check for a valid position
      if ((position < m_MinPositionADValue) || (position > m_MaxPositionADValue))
        return false;

      // save target position
      this.m_TargetPosition = position;
      // The target is stored and announced before the command is sent, so it stays set even if
      // sending fails.
      this.OnTargetPositionChanged(position);

      // The range check above runs after the base call, so only positions from
      // m_MinPositionADValue to m_MaxPositionADValue reach this conversion.
      byte[] byteData = MTBTool.ConvertCan29Data((short)position);
      // send command synchron -> only if result is ok command is executed
      if (!this.SendMessage(0x19, this.m_BaseREOComponent.CmdNr, 0x02, byteData))
        return false;

      return this.DoSynchronous(mode, timeout);
    }

    /// <summary>
    /// Reads the current position from the controller.
    /// </summary>
    public override int ReadPosition()
    {
      // manual component: return the cached position
      if (this.m_Motorization == MTBMotorization.MTBManual)
        return this.m_Position;

      // A failed read returns -1 instead of a position.
      object response;
      if (!this.SendReadMessage(0x18, this.m_BaseREOComponent.CmdNr, 0x02, null, out response, 0))
        return -1;
      return MTBTool.ConvertCan29Short((byte[])response, 0);
    }

    /// <summary>
    /// Switches the LED on or off
    /// </summary>
    protected override bool SetOnOffCmd(MTBOnOff onOff, MTBCmdSetModes mode, int timeout)
    {
      // Settled is reset and busy set before sending, so the class 9, sub-number 3 reply can
      // release both.
      this.m_SettledEvent.Reset();
      this.m_Device.UpdateComponentIsBusy(this.m_ID, BusyState.Busy);
      this.m_TargetOnOff = onOff;
      // The payload is 2 for on and 1 for off, the same coding that AnalyseMessage and ReadOnOff
      // decode.
      byte[] byteData = MTBTool.ConvertCan29Data((byte)(onOff == MTBOnOff.MTBOn ? 2 : 1));
      // send command synchron -> only if result is ok command is executed
      if (!this.SendMessage(0x19, this.m_BaseREOComponent.CmdNr, 0x03, byteData))
        return false;

      return this.DoSynchronous(mode, timeout);
    }

    /// <summary>
    /// Reads the current on/off state of the LED
    /// </summary>
    protected override MTBOnOff ReadOnOff()
    {
      // manual component: the state cannot be read
      if (this.m_Motorization == MTBMotorization.MTBManual)
        return MTBOnOff.MTBOff;

      object response;
      // A failed read is reported as off.
      if (!this.SendReadMessage(0x18, this.m_BaseREOComponent.CmdNr, 0x03, null, out response, 0))
        return MTBOnOff.MTBOff;

      if (((byte[])response)[0] != 0x2)
      {
        return MTBOnOff.MTBOff;
      }
      else
      {
        return MTBOnOff.MTBOn;
      }
    }

    /// <summary>
    /// Start monitoring
    /// </summary>
    /// <returns></returns>
    public override bool StartMonitoring(string clientID)
    {
      // call base class
      if (!base.StartMonitoring(clientID))
        return false;

      if (!m_BaseREOComponent.StartMonitoring(clientID))
        return false;

      // Fire event
      this.UpdatePosition(this.ReadPosition());
      // The event is raised before the field is updated, the same order AnalyseMessage uses.
      MTBOnOff onOff = this.ReadOnOff();
      OnOnOffChanged(onOff);
      this.m_OnOff = onOff;

      return true;
    }

    /// <summary>
    /// Stop monitoring
    /// </summary>
    /// <returns></returns>
    public override bool StopMonitoring(string clientID)
    {
      // call base class
      if (!base.StopMonitoring(clientID))
        return false;

      if (!m_BaseREOComponent.StopMonitoring(clientID))
        return false;

      return true;
    }
  }
}
