/*
 * Manages a SYCOP 3 microscope over CAN29, keeping cached on/off states in step with the hardware.
 * It turns incoming status messages into events and cached state, and sends read and write
 * commands for parfocal and parcentral correction, the temporary light manager and vignetting-free
 * off bits, the single key label and the stage axis correction offsets. Init picks up stand-alone
 * X/Y stage axes, InitFromHardware enables the parcentral features by application version, and
 * FinishInitialization reads the axis offsets or switches those features off again.
 * StartMonitoring enables status messages and publishes the starting values, after which
 * AnalyseMessage keeps them current; m_OffStatus is shared by the setters, the reads and the
 * status messages.
 */
using System;
using System.Xml;
using ZENLELIO.MTB.Api;
using CZCANSRVLib;

namespace ZENLELIO.MTB.MicControl
{

  /// <summary>
  /// Microscope management class for SYSCOP 3 microscopes with Can29 connection.
  /// </summary>
  /// <remarks>
  /// This class implements additional access to the requirements of the REO devices
  /// </remarks>
  public class MTBCtrlMicroscopeManagerSycop3 : MTBCtrlCan29MicroscopeManager, IMicroscopeManagerREO
  {
    /// <summary>
    /// Current temporary off status, values each for a bit
    /// Bit 0, Lampholder or Lighthub
    /// Bit 1, VignettingFree
    /// </summary>
    private int m_OffStatus;

    /// <summary>
    /// Taken from the stage in Init only when both stage axes are stand-alone CAN29 axes; otherwise
    /// it stays null, which AnalyseMessage and FinishInitialization both check before use.
    /// </summary>
    private MTBCtrlCan29StandAloneAxis m_XAxis;

    private MTBCtrlCan29StandAloneAxis m_YAxis;

    /// <summary>
    /// Last correction offset for axis id 38 (0x26), set by FinishInitialization or by a
    /// corrections message.
    /// </summary>
    private int m_XAxisCorrectionOffset;

    private int m_YAxisCorrectionOffset;


    /// <summary>
    /// Constructs a new MTBMicroscopeManagerSycop3 instance
    /// </summary>
    /// <param name="device">Controls the component access</param>
    public MTBCtrlMicroscopeManagerSycop3(MTBCtrlDevice device)
      : base(device)
    {
      m_HasParfocalCorrection = true;
      m_HasDazzleProtection = false;
      m_HasLightManagerTemporaryOnOff = true;
      m_ContrastManagerModes = MTBContrastManagerModes.ParfocalContrast;
      m_HasVignettingFreeMode = true;
      // One key only, matching SetKeyLabelCmd, which accepts nothing but index 0.
      m_KeyCount = 1;
      m_HasLabeling = false;
    }


    private void OnREOFilterDataChanged(int filterIx,
      System.Xml.XmlNode filterData)
    {
      // The event is raised only when a handler is attached; without the null check an
      // unsubscribed event would throw.
      if (REOFilterDataChangedEvent != null)
        REOFilterDataChangedEvent(filterIx, filterData);
    }


    private void OnREOObjectiveChanged(short position, System.Xml.XmlNode objectiveData)
    {
      if (REOObjectiveDataChangedEvent != null)
        REOObjectiveDataChangedEvent(position, objectiveData);
    }


    private bool SetOffStatusCmd()
    {
      // The whole cached bit mask is sent as one CAN29 unsigned value, so the setters change only
      // their own bit in m_OffStatus before calling here and the other bit is written back as
      // cached. In this class 25 is used for writes and 24 for reads.
      byte[] data = MTBTool.ConvertCan29Data(new object[] { (uint)m_OffStatus });
      return SendMessage(25, 208, 64, data);
    }


    private bool ReadOffStatus()
    {
      object data;
      // On failure m_OffStatus keeps its previous value and false is returned, which the read
      // methods report as Off.
      if (!SendReadMessage(24, 208, 64, null, out data))
        return false;
      m_OffStatus = MTBTool.ConvertCan29Long((byte[])data);
      return true;
    }


    /// <summary>
    /// Reads the correction offset of the manual col cor for the axis defined
    /// </summary>
    /// <param name="axis">The axis id, 0x26 for X, 0x27 for Y</param>
    private int ReadCorrectionOffset(byte axis)
    {
      object data;
      if (!SendReadMessage(24, 208, 105, new byte[] { axis }, out data))
        return 0;
      // The value starts at offset 1, after the leading axis byte, the same layout that
      // corrections messages use; a failed read yields 0.
      return MTBTool.ConvertCan29Long((byte[])data, 1);
    }


    /// <summary>
    /// Handles the can bus message and calls the appropriate worker method.
    /// </summary>
    /// <param name="msgType">Type of the message.</param>
    /// <param name="destAddr">The dest addr.</param>
    /// <param name="sourceAddr">The source addr.</param>
    /// <param name="cmdClass">The cmd class.</param>
    /// <param name="cmdNr">The cmd nr.</param>
    /// <param name="cmdSubNr">The cmd sub nr.</param>
    /// <param name="PID">The PID.</param>
    /// <param name="message">The message.</param>
    protected override void AnalyseMessage(CZCom_MessageType msgType,
      short destAddr, short sourceAddr, short cmdClass,
      short cmdNr, short cmdSubNr, short PID, object message)
    {
      byte[] data = null;
      if (message != DBNull.Value)
        data = (byte[])message;
      // Only final responses from this device's own CAN node are handled; every other message is
      // ignored.
      if ((msgType != CZCom_MessageType.CZCom_RESP_LAST_MESSAGE) ||
        (sourceAddr != ((MTBCtrlCanPortDevice)m_Device).CanNodeAddress))
        return;

      if (cmdClass == 7)
      {
        switch (cmdSubNr)
        {
          case 4: // Total state
            {
              // The payload starts with a short total state and a byte config index; the value
              // itself is read from byte 4 onward.
              object[] args = MTBTool.ConvertCan29Data(data,
                new System.Type[] { typeof(short), typeof(byte) });
              short totalState = (short)args[0];
              byte configIx = (byte)args[1];
              // The total state selects a descriptor group; 0x1100 is the group the parfocal and
              // parcentral setters write, with config 64, 67 and 68 being 0x40, 0x43 and 0x44.
              switch (totalState)
              {
                case 0x1100: // Observation and Routine
                  MTBOnOff onOff;
                  switch (configIx)
                  {
                    case 64: // ParfocalCorrectionOnOff
                      // Any nonzero byte counts as On here, so the value 3 written for parcentral
                      // On is also seen as On.
                      onOff = data[4] == 0 ? MTBOnOff.Off : MTBOnOff.On;
                      OnMTBParfocalCorrectionChangedEvent(onOff);
                      m_ParfocalCorrectionOnOff = onOff;
                      break;
                    case 67: // ParcentralCorrectionOnOff
                      onOff = data[4] == 0 ? MTBOnOff.Off : MTBOnOff.On;
                      OnMTBParcentralCorrectionOnOffChangedEvent(onOff);
                      m_ParcentralCorrectionOnOff = onOff;
                      break;
                    case 68: // ParcentralCorrectionSilentModeOnOff
                      onOff = data[4] == 0 ? MTBOnOff.Off : MTBOnOff.On;
                      OnMTBParcentralCorrectionSilentModeOnOffChangedEvent(onOff);
                      m_ParcentralCorrectionSilentModeOnOff = onOff;
                      break;
                  }
                  break;
                case 0x1500: // Filterwheel
                  // Wheel positions sit at config indexes 16, 48, 80 and so on; for example config
                  // 80 gives (80 - 16) / 32 = position 2, and any index not on this grid is
                  // ignored.
                  if ((configIx - 16) % 32 != 0)
                    break;
                  short wheelPos = (short)((configIx - 16) / 32);
                  string wheelId = MTBTool.ConvertCan29String(data, 4);
                  System.Xml.XmlNode wheelData = base.Device.Root.Configuration.ReadXMLComponentsNode("", wheelId);
                  // An id with no matching configuration node raises no event.
                  if (wheelData == null)
                    break;
                  OnREOFilterDataChanged(wheelPos, wheelData);
                  break;
                case 0x1400: // Objectivewheel
                  if ((configIx - 16) % 32 != 0)
                    break;
                  short objectivePos = (short)((configIx - 16) / 32);
                  string objectiveId = MTBTool.ConvertCan29String(data, 4);
                  System.Xml.XmlNode objectiveData = base.Device.Root.Configuration.ReadXMLComponentsNode("", objectiveId);
                  if (objectiveData == null)
                    break;
                  OnREOObjectiveChanged(objectivePos, objectiveData);
                  break;
              }
              break;
            }
          case 59: // Key event
            // Only data[0] == 0 together with data[1] == 1 triggers key function 0; other key
            // messages are dropped.
            if ((data[1] != 1) || (data[0] != 0))
              break;
            OnMTBKeyFunctionsExecuteEvent(0);
            break;
          case 64: // Status event
            // A set bit means Off, so for example m_OffStatus = 2 gives light manager On and
            // vignetting-free mode Off.
            m_OffStatus = MTBTool.ConvertCan29Long(data);
            {
              MTBOnOff onOff = ((m_OffStatus & 0x1) == 0x1) ? MTBOnOff.Off : MTBOnOff.On;
              OnMTBLightManagerTemporaryOnOffChangedEvent(onOff);
              m_LightManagerTemporaryOnOff = onOff;
              onOff = ((m_OffStatus & 0x2) == 0x2) ? MTBOnOff.Off : MTBOnOff.On;
              OnMTBVignettingFreeModeTemporaryOnOffChanged(onOff);
              m_VignettingFreeModeTemporaryOnOff = onOff;
            }
            break;
          case 105: //Corrections
            byte axis = data[0];
            int offset = MTBTool.ConvertCan29Long(data, 1);
            // Axis 38 is X and 39 is Y; an update is ignored when that axis was not resolved in
            // Init.
            if ((m_XAxis != null) && (axis == 38))
            {
              m_XAxis.SetNewCorrectionOffset(offset);
              m_XAxisCorrectionOffset = offset;
            }
            else if ((m_YAxis != null) && (axis == 39))
            {
              m_YAxis.SetNewCorrectionOffset(offset);
              m_YAxisCorrectionOffset = offset;
            }
            break;
        }
      }
    }


    /// <summary>
    /// Initializes the into invariant state without hardware access
    /// </summary>
    public override void Init()
    {
      base.Init();
      MTBCtrlStage stage = (MTBCtrlStage)base.Device.Root.GetComponentFullConfig("MTBStage");
      // Both axes must be stand-alone CAN29 axes; otherwise both fields stay null and
      // FinishInitialization switches the parcentral features off.
      if ((stage != null) &&
        (stage.XAxis is MTBCtrlCan29StandAloneAxis) &&
        (stage.YAxis is MTBCtrlCan29StandAloneAxis))
      {
        m_XAxis = (MTBCtrlCan29StandAloneAxis)stage.XAxis;
        m_YAxis = (MTBCtrlCan29StandAloneAxis)stage.YAxis;
      }
    }


    /// <summary>
    /// Initializes the device and its slaves from hardware.
    /// The initialized values are not send as event because
    /// all components send their initialized events during initialization.
    /// If there are changes in values in case of a new event an event will be sent.
    /// </summary>
    public override bool InitFromHardware()
    {
      // Parcentral correction and its silent mode are enabled only for application versions above
      // 1.099; FinishInitialization may disable them again.
      if (m_Device.ApplicationVersion > 1.099)
      {
        m_HasParcentralCorrection = true;
        m_HasParcentralCorrectionSilentMode = true;
      }
      if (!base.InitFromHardware())
        return false;
      return true;
    }


    /// <summary>
    /// Finish the device and its slaves initialization.
    /// Here not initialized but configured components can get access to a microscope device.
    /// </summary>
    public override bool FinishInitialization()
    {
      if (!base.FinishInitialization())
        return false;
      if (m_HasParcentralCorrection)
      {
        if ((m_XAxis != null) && (m_YAxis != null))
        {
          // Offsets are read from hardware and then pushed into the axes so that the stage
          // positions take the correction into account.
          m_XAxisCorrectionOffset = ReadCorrectionOffset(38);
          m_YAxisCorrectionOffset = ReadCorrectionOffset(39);
          m_XAxis.SetNewCorrectionOffset(m_XAxisCorrectionOffset);
          m_YAxis.SetNewCorrectionOffset(m_YAxisCorrectionOffset);
        }
        else
        {
          // Without both axes these features are turned off, so StartMonitoring no longer reads
          // their states.
          m_HasParcentralCorrection = false;
          m_HasParcentralCorrectionSilentMode = false;
        }
      }
      return true;
    }


    protected override void SetLightManagerTemporaryOnOffCmd(MTBOnOff onOff)
    {
      // Clears bit 0 for On and sets it for Off; bit 1 keeps its cached value in the word that is
      // sent.
      if (onOff == MTBOnOff.On)
        m_OffStatus = m_OffStatus & ~0x1;
      else
        m_OffStatus = m_OffStatus | 0x1;
      SetOffStatusCmd();
    }


    protected override MTBOnOff ReadLightManagerTemporaryOnOff()
    {
      // A failed status read is reported as Off.
      if (!ReadOffStatus())
        return MTBOnOff.Off;
      if ((m_OffStatus & 0x1) == 0x1)
        return MTBOnOff.Off;
      return MTBOnOff.On;
    }


    protected override void SetParfocalCorrectionOnOffCmd(MTBOnOff onOff)
    {
      ((MTBCtrlCan29Device)m_Device).BeginWriteSession("MTBServer");
      ((MTBCtrlCan29Device)m_Device).WriteDescriptor("MTBServer", true,
        0x1100, 0x40, (byte)(onOff == MTBOnOff.On ? 1 : 0));
      ((MTBCtrlCan29Device)m_Device).EndWriteSession("MTBServer");
    }


    protected override MTBOnOff ReadParfocalCorrectionOnOff()
    {
      byte value = (byte)((MTBCtrlCan29Device)m_Device).ReadDescriptorCmd(true, 0x1100, 0x40, typeof(byte));
      // Only the value 1 means On; every other value reads as Off.
      if (value != 1)
        return MTBOnOff.Off;
      return MTBOnOff.On;
    }


    protected override void SetParcentralCorrectionOnOffCmd(MTBOnOff onOff)
    {
      ((MTBCtrlCan29Device)m_Device).BeginWriteSession("MTBServer");
      ((MTBCtrlCan29Device)m_Device).WriteDescriptor("MTBServer", true,
        0x1100, 0x43, (byte)(onOff == MTBOnOff.On ? 3 : 0));
      ((MTBCtrlCan29Device)m_Device).EndWriteSession("MTBServer");
    }


    protected override MTBOnOff ReadParcentralCorrectionOnOff()
    {
      byte value = (byte)((MTBCtrlCan29Device)m_Device).ReadDescriptorCmd(true, 0x1100, 0x43, typeof(byte));
      if (value != 0)
        return MTBOnOff.On;
      return MTBOnOff.Off;
    }


    protected override void SetParcentralCorrectionSilentModeOnOffCmd(MTBOnOff onOff)
    {
      ((MTBCtrlCan29Device)m_Device).BeginWriteSession("MTBServer");
      ((MTBCtrlCan29Device)m_Device).WriteDescriptor("MTBServer", true,
        0x1100, 0x44, (byte)(onOff == MTBOnOff.On ? 1 : 0));
      ((MTBCtrlCan29Device)m_Device).EndWriteSession("MTBServer");
    }


    protected override MTBOnOff ReadParcentralCorrectionSilentModeOnOff()
    {
      byte value = (byte)((MTBCtrlCan29Device)m_Device).ReadDescriptorCmd(true, 0x1100, 0x44, typeof(byte));
      if (value != 1)
        return MTBOnOff.Off;
      return MTBOnOff.On;
    }


    public override void SetKeyLabelCmd(int keyIndex, string label)
    {
      // Any other index is silently ignored.
      if (keyIndex != 0)
        return; // Only one key with internal function
      byte[] data = new byte[1];
      // Only the exact label "ReoSnap" sends 1; null, empty or any other text sends 0, and
      // ReadKeyLabel maps the reply back the same way.
      if (!string.IsNullOrEmpty(label) && (label == "ReoSnap"))
        data[0] = 1;
      else
        data[0] = 0;
      SendMessage(25, 208, 60, data);
    }


    protected override string ReadKeyLabel(int keyIndex)
    {
      object data;
      string label = String.Empty;
      // When the read fails the empty label is returned.
      if (!SendReadMessage(24, 208, 60, null, out data))
        return label;
      if (((byte[])data)[0] != 0)
        label = "ReoSnap";
      return label;
    }


    protected override MTBOnOff ReadVignettingFreeModeTemporaryOnOff()
    {
      if (!ReadOffStatus())
        return MTBOnOff.Off;
      // Bit 1 of the off status holds the vignetting-free mode, set meaning Off.
      if ((m_OffStatus & 0x2) == 0x2)
        return MTBOnOff.Off;
      return MTBOnOff.On;
    }


    protected override void SetVignettingFreeModeTemporaryOnOffCmd(MTBOnOff onOff)
    {
      // Clears bit 1 for On and sets it for Off, then sends the whole mask so bit 0 is kept.
      if (onOff == MTBOnOff.On)
        m_OffStatus = m_OffStatus & ~0x2;
      else
        m_OffStatus = m_OffStatus | 0x2;
      SetOffStatusCmd();
    }


    /// <summary>
    /// Reads the initial filter values defined by the number of wheel positions from hardware
    /// </summary>
    /// <param name="numOfFilters"></param>
    public bool StartReadFilters(int numOfFilters)
    {
      try
      {
        // In simulation nothing is read and no events are raised, but true is still returned.
        if (!this.m_Device.Simulated)
        {
          for (short filterIx = 0; filterIx < numOfFilters; filterIx++)
          {
            // Position 0 uses config 16 and position 1 uses config 48, the same grid that
            // AnalyseMessage decodes.
            int configIx = 16 + (filterIx * 32);
            object data = ((MTBCtrlCan29Device)this.m_Device).ReadDescriptorCmd(true, 0x1500, (byte)configIx, null, new bool[0]);
            string filterId = MTBTool.ConvertCan29String((byte[])data, 4);
            XmlNode filterData = base.Device.Root.Configuration.ReadXMLComponentsNode("", filterId);
            if (filterData != null)
              OnREOFilterDataChanged(filterIx, filterData);
          }
        }
      }
      catch (Exception e)
      {
        // Any failure stops the loop at that position and is rethrown as an init error; events for
        // earlier positions have already been raised.
        throw new MTBException(MTBResource.Instance.GetResString("errInitFromHW"), MTBExceptionCode.MTBInternalError, e);
      }
      return true;
    }


    /// <summary>
    /// Reads the initial values of the objectives defined by the number of wheel positions from hardware
    /// </summary>
    /// <param name="numOfObjectives"></param>
    public bool StartReadObjectives(int numOfObjectives)
    {
      try
      {
        if (!this.m_Device.Simulated)
        {
          for (short objInx = 0; objInx < numOfObjectives; objInx++)
          {
            // Objective positions use the same 16 + 32 × index grid as the filter positions.
            int configIx = 16 + (objInx * 32);
            object data = ((MTBCtrlCan29Device)this.m_Device).ReadDescriptorCmd(true, 0x1400, (byte)configIx, null, new bool[0]);
            string objectiveId = MTBTool.ConvertCan29String((byte[])data, 4);
            XmlNode objData = base.Device.Root.Configuration.ReadXMLComponentsNode("", objectiveId);
            if (objData != null)
              OnREOObjectiveChanged(objInx, objData);
          }
        }
      }
      catch (Exception e)
      {
        // As with filters, a failure stops the loop and is rethrown as an init error.
        throw new MTBException(MTBResource.Instance.GetResString("errInitFromHW"), MTBExceptionCode.MTBInternalError, e);
      }
      return true;
    }


    /// <summary>
    /// REO filter index data changed event
    /// </summary>
    public event REOFilterDataChangedDelegate REOFilterDataChangedEvent;


    /// <summary>
    /// REO objective index data changed event
    /// </summary>
    public event REOObjectiveDataChangedDelegate REOObjectiveDataChangedEvent;


    /// <summary>
    /// Starts the monitoring.
    /// </summary>
    /// <param name='clientID'>The private client ID.</param>
    public override bool StartMonitoring(string clientID)
    {

      // The base monitoring must start first; if it fails, no status subscription is sent.
      if (!base.StartMonitoring(clientID))
        return false;

      // Start Status monitoring first, otherwise status events are absent
      byte[] data = new byte[] { 0x01, 0x00, 0x10, (byte)((MTBCtrlCanPortDevice)m_Device).CanProcID };
      // First byte 1 enables the status messages for this process's CAN id; StopMonitoring sends
      // the same message with 0.
      if (!SendMessage(0x19, 0xD0, 0x10, data))
        return false;

      // Read now starting values
      // ParfocalCorrection
      MTBOnOff onOff = ReadParfocalCorrectionOnOff();
      // Events are raised from these reads so that subscribers get starting values, not only later
      // changes.
      OnMTBParfocalCorrectionChangedEvent(onOff);
      m_ParfocalCorrectionOnOff = onOff;

      // The silent mode state is read only when parcentral correction is available as well.
      if (m_HasParcentralCorrection)
      {
        // ParcentralCorrection
        onOff = ReadParcentralCorrectionOnOff();
        OnMTBParcentralCorrectionOnOffChangedEvent(onOff);
        m_ParcentralCorrectionOnOff = onOff;

        // ParcentralCorrectionSilentMode
        if (m_HasParcentralCorrectionSilentMode)
        {
        onOff = ReadParcentralCorrectionSilentModeOnOff();
        OnMTBParcentralCorrectionSilentModeOnOffChangedEvent(onOff);
        m_ParcentralCorrectionSilentModeOnOff = onOff;
        }
      }

      // LighthubTemporaryOnOff
      if (ReadOffStatus())
      {
        // If the off status cannot be read, no temporary on/off events are raised here.
        onOff = ((m_OffStatus & 0x1) == 0x1) ? MTBOnOff.Off : MTBOnOff.On;
        OnMTBLightManagerTemporaryOnOffChangedEvent(onOff);
        m_LightManagerTemporaryOnOff = onOff;

        // VignettingFreeModeTemporaryOnOff
        onOff = ((m_OffStatus & 0x2) == 0x2) ? MTBOnOff.Off : MTBOnOff.On;
        OnMTBVignettingFreeModeTemporaryOnOffChanged(onOff);
        m_VignettingFreeModeTemporaryOnOff = onOff;
      }
      return true;
    }


    /// <summary>
    /// Stops the monitoring.
    /// </summary>
    /// <param name='clientID'>The private client ID.</param>
    public override bool StopMonitoring(string clientID)
    {
      if (!base.StopMonitoring(clientID))
        return false;

      byte[] data = new byte[] { 0x00, 0x00, 0x10, (byte)((MTBCtrlCanPortDevice)m_Device).CanProcID };
      // Disables the status messages enabled in StartMonitoring, after the base monitoring has
      // already been stopped.
      if (!SendMessage(0x19, 0xD0, 0x10, data))
        return false;
      return true;
    }
  }
}
