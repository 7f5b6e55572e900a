using ZENLELIO.MTB.Api;
using System;

namespace ZENLELIO.MTB.MicControl
{
  /// <summary>Definition of the MTB Micorscope Controller user reflectors component class.</summary>
  public class MTBCtrlUserReflectorREO : IGetREOReflectorEntries
  {
    /// <summary>Current user reflector unique name.</summary>
    private string m_Name;


    /// <summary>Constructs a MTBCtrlUser Reflector class for REO.</summary>
    /// <param name="name">The user reflector unique name.</param>
    public MTBCtrlUserReflectorREO(string name)
    {
      m_Name = name;
    }

    /// <summary>Gets the user reflector unique name.</summary>
    public string Name
    {
      get { return m_Name; }
    }
  }


  /// <summary>Definition of the MTB Micorscope Controller coupled zoom component class.</summary>
  public class MTBCtrlCoupledZoomREO : MTBCtrlCan29CoupledZoom
  {
    // REO has no activation functionality, coupling ist zero value, no coupling is activated bit

    /// <summary>Temporary base component class.</summary>
    public MTBCtrlComponentREO m_BaseREOComponent;

    /// <summary>SatusBit0 and SatusBit2 which are switched on (3) or off (0).</summary>
    private byte m_ZoomSelection;

    /// <summary>The last selection cmd value, the default will be zero.</summary>
    private byte m_LastZoomSelectionCmd;


    /// <summary>Constructs a MTBCoupledZoomREO class.</summary>
    /// <param name="device">Controlls the device level parameters.</param>
    public MTBCtrlCoupledZoomREO(MTBCtrlDevice device)
      : base(device)
    {
      m_BaseREOComponent = new MTBCtrlComponentREO(this, 0xA0);
      m_LastZoomSelectionCmd = MTBCtrlObservationZoomREO.StatusBitNr;
      m_AvailableCmdSetModes["SETZOOMCOUPLING"] = MTBCmdSetModes.BoolCmdAsync;
    }
    #region properties

    /// <summary>Gets the current selection state.</summary>
    public byte ZoomSelection
    {
      get { return m_ZoomSelection; }
    }
    #endregion properties




    #region NOT public methods
    /// <summary>Fires an event because the selection has changed. </summary>
    /// <param name="selection">New state.</param>
    protected void OnZoomSelectionChanged(byte selection)
    {
      m_ZoomSelection = selection;
      // Only exactly 3 counts as coupled; any other value, including 1 or 2, switches coupling
      // off. The event is raised before m_Coupled is updated, so handlers still see the previous
      // coupling state there.
      if (selection == 3)
      {
        OnZoomCouplingChanged(MTBOnOff.On);
        m_Coupled = MTBOnOff.On;
      }
      else
      {
        OnZoomCouplingChanged(MTBOnOff.Off);
        m_Coupled = MTBOnOff.Off;
      }
    }
    #endregion NOT public methods


    #region NOT public cmds
    /// <summary>Sends the filter status coupling in executing mode.</summary>
    /// <param name="zoomNr">The zoom combination custom bit mask.</param>
    /// <param name="mode">For coding, via delegate or via returnvalue.</param>
    /// <param name="timeout">If zero not used.</param>
    public bool SetZoomSelectionCmd(byte zoomNr, MTBCmdSetModes mode, int timeout)
    {
      // Zero means "use the last requested selection", so this method never sends zero itself. A
      // coupling Off request from SetZoomCouplingCmd also arrives here as zero.
      if (zoomNr == 0)
        zoomNr = m_LastZoomSelectionCmd;

      byte[] data = { zoomNr };

      // An even mode value sends asynchronously, and the state is updated later in
      // ZoomSelectionCompleted. An odd value waits for the reply and updates the state here.
      if (((int)mode & 1) == 0)
      {
        if (!m_BaseREOComponent.SendMsg(mode, 25, 2, data, this.ZoomSelectionCompleted, 0))
          return false;
      }
      else
      {
        object dataResult;
        if (!m_BaseREOComponent.SendReadMsg(25, 2, data, out dataResult, 10000, 0))
          return false;
        // A nonzero first reply byte counts as rejected, and the cached selection stays unchanged.
        if (((byte[])dataResult)[0] != 0)
          return false;
        OnZoomSelectionChanged(zoomNr);
      }
      return true;
    }

    /// <summary>Sends the Read Zoom selection status coupling in an internal (synchronously) mode.</summary>
    public byte ReadZoomSelection()
    {
      object data;
      // A failed read returns 0, which ReadZoomCoupling and InitFromHardware treat as not coupled.
      if (!m_BaseREOComponent.SendReadMsg(24, 3, null, out data, 0, -1))
        return 0;
      return ((byte[])data)[0];
    }
    #endregion public cmds


    #region completed functions


    /// <summary>Fires an event because the selection has changed. </summary>
    /// <param name="parms">Event parameters with the new selection data.</param>
    public void ZoomSelectionCompleted(MsgParams parms)
    {
      OnZoomSelectionChanged(((byte[])parms.Data)[0]);
    }
    #endregion cmds

    #region public cmds


    /// <summary>Switches the zoom combination.</summary>
    /// <param name="zoomNr">The zoom number zero based.</param>
    public void SelectZoom(int zoomNr)
    {
      byte currentSelection;
      // Without monitoring, the cached selection may be stale, so it is read from the device
      // instead.
      if (!IsMonitoring)
        currentSelection = ReadZoomSelection();
      else
        currentSelection = m_ZoomSelection;

      m_LastZoomSelectionCmd = (byte)zoomNr;

      // While the selection is 3 (coupled), the request is only remembered and no command is sent.
      if (currentSelection == 3)
	      return;

      SetZoomSelectionCmd(m_LastZoomSelectionCmd, MTBCmdSetModes.PollEvent, 0);
    }
    #endregion cmds

    #region component events
    /// <summary>Analyses the can bus messgae in derived classes.</summary>
    /// <param name="msgType">Type of the message.</param>
    /// <param name="destAddr">The dest addr.</param>
    /// <param name="sourceAddr">The source addr.</param>
    /// <param name="cmdClass">The cmd class.</param>
    /// <param name="cmdNr">The cmd nr.</param>
    /// <param name="cmdSubNr">The cmd sub nr.</param>
    /// <param name="Pid">The pid.</param>
    /// <param name="message">The message.</param>
    protected override void AnalyseMessage(CZCANSRVLib.CZCom_MessageType msgType,
      short destAddr, short sourceAddr, short cmdClass,
      short cmdNr, short cmdSubNr, short Pid, object message)
    {

      byte[] data = null;
      // DBNull carries no payload and leaves data null.
      if (message != System.DBNull.Value)
        data = (byte[])message;
      // Only the final response from this controller's node for this component's command number is
      // handled.
      if ((msgType != CZCANSRVLib.CZCom_MessageType.CZCom_RESP_LAST_MESSAGE) ||
        (sourceAddr != ((MTBCtrlCanPortDevice)m_Device).CanNodeAddress) ||
        (cmdNr != m_BaseREOComponent.CmdNr))
        return;

      if (cmdClass != 0x07)
        return;
      switch (cmdSubNr)
      {
        case 3:
          // in REO this is IG mapped t Status change, to have one sequenz
          // of axis moving and selection event together
          OnZoomSelectionChanged(data[0]);
          break;
      }
    }
    #endregion component events

    #region init from hardware

    /// <summary>Initializes the component from hardware.</summary>
    public override bool InitFromHardware()
    {
      if (!base.InitFromHardware())
        return false;

      // Initialize now active or active zoomPosNr
      try
      {
        // Read now starting values
        m_ZoomSelection = ReadZoomSelection();
        if (m_BaseREOComponent.ReadMonitoringIsOn())
          StartMonitoring("MainCtrl");
      }
      catch (Exception e)
      {
        // Only exceptions from the reads are wrapped here. A failing base initialization returns
        // false without marking the configuration changed.
        this.ConfigurationHasChanged = true;
        TraceConfigChanged("General failure", "", "");
        throw new MTBException(MTBResource.Instance.GetResString("errInitFromHW"), MTBExceptionCode.MTBInternalError, e);
      }
      return true;
    }
    #endregion init from hardware


    #region zoom coupling methods
    protected override bool SetZoomCouplingCmd(MTBOnOff onOff,
      MTBCmdSetModes mode, int timeout)
    {
      byte selection = (onOff == MTBOnOff.On) ?
        (byte)3 : (byte)0;
      return SetZoomSelectionCmd(selection, mode, timeout);
    }

    protected override MTBOnOff ReadZoomCoupling()
    {
      byte selection = ReadZoomSelection();
      if (selection != 3)
        return MTBOnOff.Off;
      return MTBOnOff.On;
    }


    #endregion zoom coupling methods
  }
}
