/*
 * Drives a motorized zoom on a CAN29 REO node through a shared component that sends requests and
 * holds a status bit number. That bit selects this zoom's availability bit in the node states and
 * which half of the range and position replies applies. It also gives the index for an optional
 * coupled zoom, which is selected before each move, stop or monitoring command. InitFromHardware
 * checks availability, loads the AD range into the position scale and restarts monitoring if the
 * node reports it on. Acknowledgements from the node then update the busy state and the position.
 */
using System;
using System.Xml;

using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MtbKernelCan29;
using CZCANSRVLib;

namespace ZENLELIO.MTB.MicControl
{
	public class MTBCtrlZoomREO : MTBCtrlCan29Zoom
	{
		/// <summary>
		/// Subclass constructors set its StatusBitNr after this constructor creates it.
		/// </summary>
		public MTBCtrlComponentREO m_BaseREOComponent;
		/// <summary>
		/// Stays null until Init finds a component named MTBCoupledZoom, and while it is null no
		/// coupled selection is sent.
		/// </summary>
		public MTBCtrlCoupledZoomREO m_CoupledZoom;

		public MTBCtrlZoomREO(MTBCtrlDevice device)
			: base(device)
		{
			m_BaseREOComponent = new MTBCtrlComponentREO(this, 160);
		}

		private void SelectThis()
		{
			if (m_CoupledZoom == null)
				return;

			// The selection index is the status bit minus one, so bit 2 gives 1 and bit 3 gives 2.
			m_CoupledZoom.SelectZoom(m_BaseREOComponent.StatusBitNr - 1);
		}

		private bool ReadZoomRange(out int minADObservation, out int maxADObservation, out int minADIllumination, out int maxADIllumination)
		{
			// Every output gets a value even when the read fails and false is returned.
			minADObservation = int.MinValue;
			maxADObservation = int.MinValue;
			minADIllumination = int.MinValue;
			maxADIllumination = int.MinValue;

			object outParam;
			if (!m_BaseREOComponent.SendReadMsg(24, MTBCmd.CCSI.ExMtbA1Read.PositionADRange, null,
				out outParam, 0, new int[] { SendAndWaitResult.ODP_OKSIZE }))
				return false;
			byte[] ret = (byte[])outParam;
			// The reply holds the observation min and max at bytes 0 and 2, and the illumination
			// min and max at bytes 4 and 6 when it has at least 8 bytes.
			minADObservation = MtbKernelCan29.MTBTool.ConvertCan29UShort(ret, 0);
			maxADObservation = MtbKernelCan29.MTBTool.ConvertCan29UShort(ret, 2);

			if (ret.Length >= 8)
			{
				minADIllumination = MtbKernelCan29.MTBTool.ConvertCan29UShort(ret, 4);
				maxADIllumination = MtbKernelCan29.MTBTool.ConvertCan29UShort(ret, 6);
			}
			else
			{
				// A short reply carries only one range, which is then used for both zooms.
				minADIllumination = minADObservation;
				maxADIllumination = maxADObservation;
			}
			return true;
		}

		public bool GetZoomRange()
		{
			int minADObservation, maxADObservation, minADIllumination, maxADIllumination;

			if (!ReadZoomRange(out minADObservation, out maxADObservation, out minADIllumination, out maxADIllumination))
				return false;

			// Status bit 2 selects the observation range, and any other bit selects the
			// illumination range.
			if (m_BaseREOComponent.StatusBitNr == MTBCtrlObservationZoomREO.StatusBitNr)
			{
				m_MinPositionADValue = minADObservation;
				m_MaxPositionADValue = maxADObservation;
			}
			else
			{
				m_MinPositionADValue = minADIllumination;
				m_MaxPositionADValue = maxADIllumination;
			}

			// The scaled ends are the AD limits divided by MTBCtrlZoom.m_ADToScaledFactor.
			m_PositionScales[""].SetScale(m_MinPositionADValue, m_MaxPositionADValue, m_MinPositionADValue / MTBCtrlZoom.m_ADToScaledFactor, m_MaxPositionADValue / MTBCtrlZoom.m_ADToScaledFactor, false);

			return true;
		}

		#region Implementation of IMTBBase

		protected override void AnalyseMessage(CZCom_MessageType msgType, short destAddr, short sourceAddr, short cmdClass, short cmdNr, short cmdSubNr, short PID, object message)
		{
			byte[] msg = null;
			// A DBNull payload leaves msg null.
			if (!object.ReferenceEquals(message, DBNull.Value))
				msg = (byte[])message;
			// Only acknowledgements from this device's node address that carry this component's
			// command number are handled, and then only in the MTB-specific class.
			if (msgType != CZCom_MessageType.cCZCom_MsgAckn
				|| sourceAddr != ((MTBCtrlCanPortDevice)m_Device).CanNodeAddress
				|| cmdNr != m_BaseREOComponent.CmdNr)
				return;
			if (cmdClass != MTBCmd.Class.MtbSpecific)
				return;
			switch (cmdSubNr)
			{
				case MTBCmd.CCSI.ExMtbA1Aknn.ModuleState:
					bool isBusyOld = IsBusy;
					// Bit 0x8 of the first byte marks search mode, which is reported as
					// BusyState.SEARCH.
					bool bNewSearchMode = ((msg[0] & 0x8) >= 0x8);
					// A change from busy to not searching signals m_SettledEvent and reports the
					// current position as settled.
					if (bNewSearchMode == false && isBusyOld)
					{
						m_SettledEvent.Set();
						UpdateSettled(m_Position);
					}
					m_Device.UpdateComponentIsBusy(m_ID, bNewSearchMode ? BusyState.SEARCH : BusyState.IDLE);
					break;

				case MTBCmd.CCSI.ExMtbA1Aknn.PositionAD:
					// The observation position is at byte 0 and the illumination position at byte
					// 2.
					UpdatePosition(MTBTool.ConvertCan29Short(msg, m_BaseREOComponent.StatusBitNr == MTBCtrlObservationZoomREO.StatusBitNr ? 0 : 2));
					break;
			}
			return;
		}

		public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
		{
			if (log.IsDebugEnabled)
				log.Debug("InitFromXML");

			base.InitFromXML(node, toCompare);

			try
			{
				// The simulation component gets the AD range cast to ushort, and any failure is
				// rethrown as a configuration error that names this zoom.
				base.InitSimulationComponent(node, new object[] { m_Device.SimulationDevice, (ushort)m_MinPositionADValue, (ushort)m_MaxPositionADValue });
			}
			catch (Exception ex)
			{
				throw new MTBException(MTBResource.Instance.GetResString("errConfigFile"), MTBMicControlExceptionCode.ConfigurationError, ex, "ZoomREO \"" + Name + "\"");
			}
		}

		public override bool InitFromHardware()
		{
			if (!base.InitFromHardware())
				return false;

			try
			{
				int nodeStates = 0;
				// A value of -1 skips the availability check, the range read and the monitoring
				// restart, and true is still returned.
				if ((nodeStates = ((MTBCtrlDeviceREO)m_Device).NodeStates) != -1)
				{
					// If this zoom's bit is clear, for example bit 3 in 0b0100, the configuration
					// is marked as changed and init fails.
					if (((nodeStates >> m_BaseREOComponent.StatusBitNr) & 0x01) == 0)
					{
						ConfigurationHasChanged = true;
						TraceConfigChanged("Component available", false.ToString(), true.ToString());
						return false;
					}

					// Fills m_MinPositionADValue and m_MaxPositionADValue, which SetPositionCmd,
					// MoveCmd and the observation zoom's coefficient choice rely on.
					GetZoomRange();

					if (m_BaseREOComponent.ReadMonitoringIsOn())
						StartMonitoring("MainCtrl");
				}
			}
			catch (Exception ex)
			{
				ConfigurationHasChanged = true;
				TraceConfigChanged("General failure", "", "");
				// Any exception marks the configuration as changed and is wrapped as an init
				// error.
				throw new MTBException(MTBResource.Instance.GetResString("errInitFromHW"), MTBMicControlExceptionCode.InitError, ex);
			}

			return true;
		}

		public override void Init()
		{
			base.Init();

			// Init must run before commands for the coupled zoom to be selected.
			m_CoupledZoom = (MTBCtrlCoupledZoomREO)Device.Root.GetComponentFullConfig("MTBCoupledZoom");
		}

		#endregion

		#region Overridden properties and methods from base class MTBCtrlBase

		public override BusyState IsBusyState
		{
			get
			{
				return base.IsBusyState;
			}

			set
			{
				base.IsBusyState = value;
				// Each busy change is also reported under the coupled zoom's id, so that its state
				// follows this zoom.
				if (m_CoupledZoom != null)
					m_Device.UpdateComponentIsBusy("MTBCoupledZoom", m_CoupledZoom.IsBusyState);
			}
		}

		#endregion // #region Overridden properties and methods from base class MTBCtrlBase

		#region Overridden methods from base class MTBCtrlZoom

		public override bool SetPositionCmd(int position, MTBCmdSetModes mode, int timeout)
		{
			if (!base.SetPositionCmd(position, mode, timeout))
				return false;
			// A target outside the AD range read from hardware is rejected before any state
			// changes.
			if (position < m_MinPositionADValue || position > m_MaxPositionADValue)
				return false;

			m_TargetPosition = position;
			OnTargetPositionChanged(position);

			// The coupled selection must be sent before the move command.
			SelectThis();

			// The position is sent as a 16-bit value.
			byte[] param = MTBTool.ConvertCan29Data(new object[] { (short)position });
			if (!m_BaseREOComponent.SendMsg(mode, MTBCmd.RCSR.Device1, MTBCmd.CCSI.ExMtbA1.PositionADMove, param, null, new int[] { 0 }))
				return false;
			if (!DoSynchronous(mode, timeout))
				return false;

			return true;
		}

		public override int ReadPosition()
		{
			// Without motorization the cached position is returned and no request is sent.
			if (m_Motorization == MTBMotorization.Off)
			{
				return m_Position;
			}
			object outParam;
			if (!m_BaseREOComponent.SendReadMsg(24, MTBCmd.CCSI.ExMtbA1Read.PositionAD, null,
				out outParam, 0, new int[] { SendAndWaitResult.ODP_OKSIZE }))
				return -1;
			return MTBTool.ConvertCan29Short((byte[])outParam, m_BaseREOComponent.StatusBitNr == MTBCtrlObservationZoomREO.StatusBitNr ? 0 : 2);
		}

		public override bool MoveCmd(int speed)
		{
			if (!base.MoveCmd(speed))
				return false;

			// The target is the range end in the direction of travel, and a speed of zero counts
			// as moving up.
			m_TargetPosition = speed >= 0 ? m_MaxPositionADValue : m_MinPositionADValue;
			m_Speed = speed;

			SelectThis();

			// The speed is sent as one byte, so a negative speed wraps, for example -5 becomes
			// 251.
			byte[] param = MTBTool.ConvertCan29Data(new object[] { (byte)speed, false });
			return m_BaseREOComponent.SendMsg(MTBCmdSetModes.NoWait, MTBCmd.RCSR.Device1, MTBCmd.CCSI.ExMtbA1.Drive, param, null, new int[] { 0, 10 });
		}

		public override bool StopCmd()
		{
			if (m_Motorization != MTBMotorization.On)
				return false;

			// Int32.MinValue marks that there is no target.
			m_TargetPosition = Int32.MinValue;
			m_Speed = 0;

			SelectThis();

			return m_BaseREOComponent.SendMsg(MTBCmdSetModes.NoWait, MTBCmd.RCSR.Device1, MTBCmd.CCSI.ExMtbA1.Stop, null, null, new int[] { -1 });
		}

		public override bool StartMonitoring(string clientID)
		{
			if (!base.StartMonitoring(clientID))
				return false;

			SelectThis();

			if (!m_BaseREOComponent.StartMonitoring(clientID))
				return false;

			// The position read after monitoring starts becomes both the current and the settled
			// position.
			int position = ReadPosition();
			UpdatePosition(position);
			m_SettledPosition = position;

			return true;
		}

		public override bool StopMonitoring(string clientID)
		{
			if (!base.StopMonitoring(clientID))
				return false;

			SelectThis();

			if (!m_BaseREOComponent.StopMonitoring(clientID))
				return false;

			return true;
		}

		#endregion // #region Overridden methods from base class MTBCtrlZoom

		/// <summary>
		/// Logger used by InitFromXML for debug output.
		/// </summary>
		static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
	}
}
