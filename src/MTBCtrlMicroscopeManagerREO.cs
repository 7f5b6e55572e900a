/*
 * Controls the REO microscope manager over CAN: light manager mode, parfocal correction, one key
 * label, and reading reflector filter data for four positions. Set and read commands go through
 * m_BaseREOComponent with class 0x19 or 0x18 and sub-numbers 0x40, 0x41, 0x4A and 0x3C. Filter
 * reading is an asynchronous chain. StartReadFilters requests position 1 and then waits up to ten
 * seconds on m_FilterNamesReadEvent. AnalyseMessage handles each reply by publishing data for a
 * position and requesting the next one, and sets the event after position 4. The data node for
 * each filter is looked up by name in the components configuration; an unknown name gets a new
 * user entry.
 */
namespace ZENLELIO.MTB.MicControl
{
  using ZENLELIO.MTB.Api;
  using CZCANSRVLib;
  using System;
  using System.Collections.Generic;
  using System.Xml;
  using System.Threading;
  using log4net;
  using System.Reflection;

#pragma warning disable 0067

  /// <summary>
  /// REO microscope manager
  /// </summary>
  public class MTBCtrlMicroscopeManagerREO : MTBCtrlCan29MicroscopeManager, IMicroscopeManagerREO
  {
    #region Members
    /// <summary>
    /// The helper is created with the fixed value 208 and supplies the command number for requests,
    /// reply filtering and monitoring.
    /// </summary>
    protected MTBCtrlComponentREO m_BaseREOComponent;
    #endregion

    #region Logger & Constructor
    private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// Constructor
    /// </summary>
    public MTBCtrlMicroscopeManagerREO(MTBCtrlDevice device)
      : base(device)
    {
      this.m_BaseREOComponent = new MTBCtrlComponentREO(this, 208);

      // Starts unsignalled; AnalyseMessage sets it when the filter chain ends, StartReadFilters
      // resets it after a successful wait, and Dispose closes it.
      m_FilterNamesReadEvent = new ManualResetEvent(false);
    }
    #endregion

    #region Private Sync Methods
    /// <summary>
    /// Requests the filter stored at the given position
    /// </summary>
    /// <param name="position"></param>
    /// <returns>False for error. True if operation started.</returns>
    private bool StartReadFilterIndex(int position)
    {
      // check parameters
      if (((position < 1) || (position > 4)))
        return false;

      // The single payload byte is the 1-based position, limited to 1 to 4 by the check above.
      byte[] posValue = new byte[] 
        { 
          (byte)position
        };

      // Sent straight on the CAN port with sub-number 0x35 (53); AnalyseMessage continues the
      // chain when class 8, sub-number 53 arrives.
      if (!((IPort)((MTBCtrlCanPortDevice)m_Device).CanPort).SendMessage(
        CZCom_MessageType.CzcomMsgNormalReply, (short)((MTBCtrlCanPortDevice)m_Device).CanNodeAddress,
        0x10, 0x18, m_BaseREOComponent.CmdNr, 0x35, ((MTBCtrlCanPortDevice)m_Device).CanProcID, posValue))
        return false;

      return true;
    }

    /// <summary>
    /// Requests the name of the given filter
    /// </summary>
    /// <param name="filtIx"></param>
    /// <returns>False for error. True if operation started.</returns>
    private bool StartReadFilterName(int filtIx)
    {
      // check parameters
      if (filtIx < 0 || (filtIx >= 252 && filtIx <= 255))
        return false;

      // Indexes 252 to 255 are rejected, the same range that AnalyseMessage treats as having no
      // name to read.
      byte[] filterNameIx = new byte[] 
        { 
          (byte)filtIx
        };

      // Sub-number 0x38 (56); the name arrives in AnalyseMessage under class 8, sub-number 56.
      if (!((IPort)((MTBCtrlCanPortDevice)m_Device).CanPort).SendMessage(
        CZCom_MessageType.CzcomMsgNormalReply, (short)((MTBCtrlCanPortDevice)m_Device).CanNodeAddress,
        0x10, 0x18, m_BaseREOComponent.CmdNr, 0x38, ((MTBCtrlCanPortDevice)m_Device).CanProcID, filterNameIx))
        return false;

      return true;
    }
    #endregion

    private void OnREOFilterDataChanged(int filterIx, XmlNode filterData)
    {
      if (REOFilterDataChangedEvent != null)
        REOFilterDataChangedEvent(filterIx, filterData);
    }

    #region MTBCtrlCanDevice implementation

    protected override void AnalyseMessage(CZCom_MessageType msgType, short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
    {
      byte[] response = null;
      if (message != System.DBNull.Value)
      {
        response = (byte[])message;
      }

      // determine if the message is for this component
      if (msgType == CZCom_MessageType.CzcomMsgNormalReply
        && sourceAddr == ((MTBCtrlCanPortDevice)m_Device).CanNodeAddress
        && cmdNr == m_BaseREOComponent.CmdNr)
      {
        switch (cmdClass)
        {
          case 7:
            switch (cmdSubNr)
            {
              case 1:
                {
                  MTBLightManagerModes lightManagerMode = MTBLightManagerModes.MTBLMNone;
                  // Bit 0 means base and bit 1 means condenser; with neither set, the mode is LA.
                  // For example, 0x03 gives Base|Condensor and 0x00 gives MTBLMLA. Bit 3 (0x08) is
                  // the parfocal correction flag.
                  if ((response[0] & 0x01) == 1)
                    lightManagerMode |= MTBLightManagerModes.MTBLMBase;
                  if ((response[0] & 0x02) == 2)
                    lightManagerMode |= MTBLightManagerModes.MTBLMCondensor;
                  if (lightManagerMode == MTBLightManagerModes.MTBLMNone)
                    lightManagerMode = MTBLightManagerModes.MTBLMLA;

                  OnMTBLightManagerModeChangedEvent(lightManagerMode);

                  m_LightManagerMode = lightManagerMode;

                  // parfocal correction
                  MTBOnOff val = ((response[0] & 0x08) == 8) ? MTBOnOff.MTBOn : MTBOnOff.MTBOff;

                  OnMTBParfocalCorrectionChangedEvent(val);

                  m_ParfocalCorrectionOnOff = val;
                }
                break;
              // This notification restarts the whole filter read from position 1.
              case 53:
                {
                  // Start the reading
                  this.StartReadFilterIndex(1);
                }
                break;
              case 59:
                {
                  // Key function 0 runs only when byte 1 is 1 and byte 0 is 0.
                  if (response[1] == 1 && response[0] == 0)
                  {
                    // execute DIA
                    OnMTBKeyFunctionsExecuteEvent(0);
                  }
                }
                break;
              }
            break;
          case 8:
            switch (cmdSubNr)
            {
              case 53:
                {
                  // ix is the 1-based position; the second byte is the filter index stored there.
                  int ix = response[0];
                  int sourcePosition = response[1];

                  // check ready
                  if (sourcePosition >= 252 && sourcePosition <= 255)
                  {
                    // For indexes 252 to 255 no name is read, and the generic REO_Reflector entry
                    // is published for 0-based position ix - 1. Any other index stores ix - 1 in
                    // m_LastReadFilterPos and requests that filter's name.
                    XmlNode node = this.Device.Root.Configuration.ReadXMLComponentsNode("MTBComponents_REO.xml", "REO_Reflector", "");
                    if (node != null)
                    {
                      this.OnREOFilterDataChanged(ix - 1, node);
                    }

                    // Positions 1 to 3 request the next position; position 4 ends the chain and
                    // releases StartReadFilters.
                    if (ix < 4)
                    {
                      // read next filter
                      this.StartReadFilterIndex(ix + 1);
                    }
                    else
                    {
                      m_FilterNamesReadEvent.Set();
                    }
                  }
                  else
                  {
                    // Remember 0 based
                    m_LastReadFilterPos = ix - 1;

                    // Read the name of the filter at sourcePosition
                    this.StartReadFilterName(sourcePosition);
                  }
                }
                break;
              case 56:
                {
                  int sourcePosition = response[0];

                  // handle filter name
                  string filterName = MTBTool.ConvertCan29String(response, 1);

                  // The name is cut at the first NUL, for example "ABC\0\0" becomes "ABC"; a NUL
                  // at index 0 is left in place because the check requires index > 0.
                  int index = filterName.IndexOf("\0");
                  if (index > 0)
                  {
                    filterName = filterName.Remove(index, filterName.Length - index);
                  }

                  // A value of -1 is treated as having no pending position, so the wait simply
                  // ends.
                  if (m_LastReadFilterPos == -1)
                  {
                    // no filter position requested
                    m_FilterNamesReadEvent.Set();
                  }
                  else
                  {
                    // The lookup is by filter name. When no entry exists, a user reflector entry
                    // is built, appended to the user components file, and its
                    // Configuration/Element node is used instead.
                    XmlNode node = this.Device.Root.Configuration.ReadXMLComponentsNode("MTBComponents_REO.xml", "REO_Reflector", filterName);
                    if (node == null)
                    {
                      // load the empty entry
                      string template = MTBCreateUserComponents.REOReflector(new MTBCtrlUserReflectorREO(filterName));
                      MTBCreateUserComponents.AddToUserComponentsFile(this.Device.Root.Configuration, template);
                      XmlDocument compDoc = new XmlDocument();
                      compDoc.LoadXml(template);
                      node = compDoc.DocumentElement.SelectSingleNode("Configuration/Element");
                    }

                    if (node != null)
                    {
                      this.OnREOFilterDataChanged(this.m_LastReadFilterPos, node);
                    }

                    // start the reading loop
                    if (m_LastReadFilterPos < 3)
                    {
                      // Read next filter
                      this.StartReadFilterIndex(m_LastReadFilterPos + 2);
                    }
                    else
                    {
                      // Below 3 the next request is m_LastReadFilterPos + 2, which turns the
                      // 0-based position into the next 1-based one (0 gives 2). At 3, meaning
                      // position 4, the chain ends here.
                      m_FilterNamesReadEvent.Set();
                    }
                  }
                }
                break;
              }
            break;
          }
        }
    }


    #endregion

    #region MTBCtrlMicroscopeManager implementation
    /// <summary>
    /// The light manager mode is read first. Above application version 3.299 there is one key
    /// without labeling; above 3.399 parfocal correction is available.
    /// </summary>
    public override bool InitFromHardware()
    {
      if (!base.InitFromHardware())
        return false;

      // read the light manager mode
      m_LightManagerMode = ReadLightManagerMode();

      if (this.m_Device.ApplicationVersion > 3.299)
      {
        // init the number of key functions
        this.m_KeyCount = 1;

        // keys is not available after initilization so no labeling is possible
        this.m_HasLabeling = false;
      }

      if (this.m_Device.ApplicationVersion > 3.399)
      {
        // parfocal correction
        this.m_HasParfocalCorrection = true;
      }
      return true;
    }

    /// <summary>
    /// Returns without sending anything when none of the requested bits is supported. The base flag
    /// goes to 0x40 and the condenser flag to 0x41; LA sends 0 to both, and Base|Condensor sends 1
    /// to both. The event and the cache are updated only after both sends succeed.
    /// </summary>
    protected override void SetLightManagerModeCmd(MTBLightManagerModes mode)
    {
      // check if mode is supported
      if ((mode & this.m_LightManagerModes) == MTBLightManagerModes.MTBLMNone)
      {
        return;
      }

      bool base_ = false, cond_ = false;
      if ((mode & (MTBLightManagerModes.MTBLMBase | MTBLightManagerModes.MTBLMCondensor)) == (MTBLightManagerModes.MTBLMBase | MTBLightManagerModes.MTBLMCondensor))
      {
        base_ = true;
        cond_ = true;
      }
      else if ((mode & MTBLightManagerModes.MTBLMBase) == MTBLightManagerModes.MTBLMBase)
      {
        base_ = true;
      }
      else if ((mode & MTBLightManagerModes.MTBLMCondensor) == MTBLightManagerModes.MTBLMCondensor)
      {
        cond_ = true;
      }

      // LM base
      byte[] byteData = new byte[] { (byte)(base_ ? 1 : 0) };

      // send command
      if (!this.m_BaseREOComponent.SendMsg(MTBCmdSetModes.MTBCmdSetAsynchron, 0x19, 0x40, byteData, null, -1))
      {
        return;
      }

      // LM Cond
      byte[] byteData2 = new byte[] { (byte)(cond_ ? 1 : 0) };

      // send command
      if (!this.m_BaseREOComponent.SendMsg(MTBCmdSetModes.MTBCmdSetAsynchron, 0x19, 0x41, byteData2, null, -1))
      {
        return;
      }

      this.OnMTBLightManagerModeChangedEvent(mode);
      this.m_LightManagerMode = mode;
    }

    /// <summary>
    /// Each flag is read separately, and a failed read returns what has been gathered so far. With
    /// both flags 0 the result is LA; base 1 and condenser 0 gives MTBLMBase.
    /// </summary>
    protected override MTBLightManagerModes ReadLightManagerMode()
    {
      object readValue;

      // result
      MTBLightManagerModes res = MTBLightManagerModes.MTBLMNone;

      // base
      if (!this.m_BaseREOComponent.SendReadMsg(0x18, 0x40, null, out readValue, 0, -1))
      {
        return res;
      }

      if (((byte[])readValue)[0] != 0)
      {
        res |= MTBLightManagerModes.MTBLMBase;
      }

      // cond
      if (!this.m_BaseREOComponent.SendReadMsg(0x18, 0x41, null, out readValue, 0, -1))
      {
        return res;
      }

      if (((byte[])readValue)[0] != 0)
      {
        res |= MTBLightManagerModes.MTBLMCondensor;
      }

      // combine
      if (res == MTBLightManagerModes.MTBLMNone)
      {
        res = MTBLightManagerModes.MTBLMLA;
      }

      return res;
    }

    /// <summary>
    /// The event and the cached value change only after the send succeeds.
    /// </summary>
    protected override void SetParfocalCorrectionOnOffCmd(MTBOnOff onOff)
    {
      byte[] byteData = new byte[] { (byte)(onOff == MTBOnOff.MTBOn ? 0x1 : 0x0) };

      if (!this.m_BaseREOComponent.SendMsg(MTBCmdSetModes.MTBCmdSetAsynchron, 0x19, 0x4A, byteData, null, -1))
      {
        return;
      }

      this.OnMTBParfocalCorrectionChangedEvent(onOff);
      this.m_ParfocalCorrectionOnOff = onOff;
    }

    /// <summary>
    /// A failed read, or a zero byte, is reported as off.
    /// </summary>
    protected override MTBOnOff ReadParfocalCorrectionOnOff()
    {
      object readValue;

      // read cmd
      if (!this.m_BaseREOComponent.SendReadMsg(0x18, 0x4A, null, out readValue, 0, -1))
      {
        return MTBOnOff.MTBOff;
      }

      // check object type
      if (((byte[])readValue)[0] == 0)
      {
        return MTBOnOff.MTBOff;
      }

      return MTBOnOff.MTBOn;
    }

    /// <summary>
    /// Only key 0 is handled: the label "ReoSnap" sends 1 and any other label sends 0, and the send
    /// result is not checked.
    /// </summary>
    public override void SetKeyLabelCmd(int keyIndex, string label)
    {
      if (keyIndex != 0)
      {
        return;
      }


      byte[] pBuffer = new byte[1];
      // add the command parameters
      if (!string.IsNullOrEmpty(label) && label == "ReoSnap")
      {
        pBuffer[0] = 1;
      }
      else
      {
        pBuffer[0] = 0;
      }

      // send command
      this.m_BaseREOComponent.SendMsg(MTBCmdSetModes.MTBCmdSetAsynchron, 0x19, 0x3C,
          pBuffer, null, -1);
    }

    /// <summary>
    /// A nonzero byte maps to "ReoSnap"; zero or a failed read gives an empty label.
    /// </summary>
    protected override string ReadKeyLabel(int keyIndex)
    {
      object readValue;
      string label = string.Empty;

      // read command
      if (!this.m_BaseREOComponent.SendReadMsg(0x18, 0x3C, null, out readValue, 0,
          -1))
      {
        return label;
      }

      // get the cast value
      if (((byte[])readValue)[0] != 0)
      {
        label = "ReoSnap";
      }

      return label;
    }
    #endregion

    #region IMicroscopeManagerREO Members
    private ManualResetEvent m_FilterNamesReadEvent;

    private int m_LastReadFilterPos;

    public event REOFilterDataChangedDelegate REOFilterDataChangedEvent;
    public event REOObjectiveDataChangedDelegate REOObjectiveDataChangedEvent;

    /// <summary>
    /// On timeout the failure is traced and false is returned; on success the event is reset so a
    /// later call waits again.
    /// </summary>
    public bool StartReadFilters(int numOfFilters)
    {
      // Start the reading
      this.StartReadFilterIndex(1);

      // Wait for all filters to be read
      if (!m_FilterNamesReadEvent.WaitOne(10000, false))
      {
        // Wait max. ten seconds for a result. 
        TraceConfigChanged("Failed reading REO filters", "", "");
        return false;
      }
      else
      {
        // Reset the event for another start.
        m_FilterNamesReadEvent.Reset();
      }

      return true;
    }

    /// <summary>
    /// Returns true without sending any request.
    /// </summary>
    public bool StartReadObjectives(int numOfObjectives)
    {
      // not supported for REO
      return true;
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

      // Base monitoring starts first, then the helper's.
      if (!m_BaseREOComponent.StartMonitoring(clientID))
        return false;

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
    #endregion

    #region IDisposable
    /// <summary>
    /// Errors while closing the event are swallowed, and the finally block always runs base
    /// disposal.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      try
      {
        if (log.IsDebugEnabled)
        {
          log.Debug("Dispose");
        }

        m_FilterNamesReadEvent.Close();
      }
      catch { }
      finally
      {
        base.Dispose(disposing);
      }
    }
    #endregion

  }
#pragma warning restore 0067

}
