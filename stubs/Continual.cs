// Stand-in for the MTB kernel's continual components (not available here): lamps, zooms and axes with
// their public entries, the protected commands and reads they call, and their events.
using System;
using System.Xml;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.COMStructs;

namespace ZENLELIO.MTB.MicControl
{
    public class MTBCtrlContinual : MTBCtrlComponent
    {
        protected int m_MinPositionADValue;
        protected int m_MaxPositionADValue;
        protected int m_Speed;
        protected bool m_HasOnOff;
        protected MTBOnOff m_OnOff;
        protected MTBLimits m_IsOnLimit;

        public event Action<bool, MTBLimits> HWLimitReached;

        public MTBCtrlContinual(MTBCtrlDevice device)
            : base(device)
        {
        }

        public MTBLimits IsOnHWLimit
        {
            get { return m_IsOnLimit; }
            set { m_IsOnLimit = value; }
        }

        public void OnHWLimitReached(bool reached, MTBLimits limit)
        {
            if (HWLimitReached != null)
                HWLimitReached(reached, limit);
        }

        /// <summary>reads the AD range MinPosition .. MaxPosition</summary>
        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
            m_MinPositionADValue = XmlAttr.Int(node, "MinPosition", 0);
            m_MaxPositionADValue = XmlAttr.Int(node, "MaxPosition", 0);
        }

        /// <summary>the checks are the component's own; a move it accepts is OnTargetPositionChanged</summary>
        public virtual bool SetPositionCmd(int position, MTBCmdSetModes mode, int timeout)
        {
            return true;
        }

        public virtual bool MoveCmd(int speed)
        {
            return true;
        }

        public virtual bool StopCmd()
        {
            return true;
        }
    }

    public class MTBCtrlLamp : MTBCtrlContinual
    {
        protected bool m_HasRemote;
        protected bool m_Has3200K;
        protected bool m_IsActive;
        protected MTBLampType m_LampType;
        protected MTBOnOff m_3200K;

        public event Action<MTBOnOff> OnOffChanged;
        public event Action<MTBOnOff> State3200KChanged;

        public MTBCtrlLamp(MTBCtrlDevice device)
            : base(device)
        {
        }

        public MTBOnOff OnOff
        {
            get { return ReadOnOff(); }
            set { m_OnOff = value; }
        }

        public MTBOnOff State3200K
        {
            get { return Read3200K(); }
        }

        public bool SetOnOff(MTBOnOff onOff, MTBCmdSetModes mode, int timeout)
        {
            return SetOnOffCmd(onOff, mode, timeout);
        }

        public bool Set3200K(MTBOnOff onOff, MTBCmdSetModes mode, int timeout)
        {
            return Set3200KCmd(onOff, mode, timeout);
        }

        protected void OnOnOffChanged(MTBOnOff onOff)
        {
            if (OnOffChanged != null)
                OnOffChanged(onOff);
        }

        protected void On3200KChanged(MTBOnOff onOff)
        {
            if (State3200KChanged != null)
                State3200KChanged(onOff);
        }

        protected virtual bool SetOnOffCmd(MTBOnOff onOff, MTBCmdSetModes mode, int timeout)
        {
            return false;
        }

        protected virtual MTBOnOff ReadOnOff()
        {
            return m_OnOff;
        }

        protected virtual bool Set3200KCmd(MTBOnOff onOff, MTBCmdSetModes mode, int timeout)
        {
            return false;
        }

        protected virtual MTBOnOff Read3200K()
        {
            return m_3200K;
        }
    }

    public class MTBCtrlCan29Lamp : MTBCtrlLamp
    {
        protected int m_CanID;

        public MTBCtrlCan29Lamp(MTBCtrlDevice device)
            : base(device)
        {
        }

        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
            m_CanID = XmlAttr.Int(node, "CanID", 0);
        }
    }

    public class MTBCtrlZoom : MTBCtrlContinual
    {
        /// <summary>AD units per unit of zoom magnification</summary>
        protected static double m_ADToScaledFactor = 1000.0;
        protected MTBScales m_PositionScales = new MTBScales();
        protected int m_SettledPosition;

        public MTBCtrlZoom(MTBCtrlDevice device)
            : base(device)
        {
        }
    }

    public class MTBCtrlCan29Zoom : MTBCtrlZoom
    {
        public MTBCtrlCan29Zoom(MTBCtrlDevice device)
            : base(device)
        {
        }
    }

    public class MTBCtrlCan29Axis : MTBCtrlContinual
    {
        protected MTBLimits m_IsOnSWLimit;
        protected MTBLimits m_HasSWLimit;
        protected bool m_IsLowerSWLimitEnabled;
        protected bool m_IsUpperSWLimitEnabled;
        protected int m_LowerSWLimit;
        protected int m_UpperSWLimit;
        protected int m_MeasurementOrigin;
        protected int m_MeasurementPosition;
        protected MTBCalibrationModes m_CalibrationMode;
        protected MTBCalibrationModes m_CalibrationModes;
        protected int m_ContinualSpeed;
        protected int m_MinContinualSpeedADValue;
        protected int m_MaxContinualSpeedADValue;
        protected MTBScales m_SpeedScales;
        protected string m_SpeedDefaultUnit;
        protected int m_MinSpeedADValue;
        protected int m_MaxSpeedADValue;
        protected bool m_HasLoadWork;
        protected MTBLoadWorkPosition m_LoadWorkType;
        protected MTBDirection m_CoordinateDirection;
        protected int m_InvertDirectionSimulated;

        public event Action<bool, bool> SWLimitEnabled;
        public event Action<bool, int> SWLimitChanged;
        public event Action<bool, MTBLimits> SWLimitReached;
        public event Action<int> MeasurementPositionChanged;
        public event Action<int> MeasurementOriginChanged;
        public event Action<MTBCalibrationModes> CalibrationChanged;
        public event Action<int> ContinualSpeedChanged;

        public MTBCtrlCan29Axis(MTBCtrlDevice device)
            : base(device)
        {
        }

        /// <summary>also reads the continual speed AD range MinContinualSpeed .. MaxContinualSpeed</summary>
        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
            m_MinContinualSpeedADValue = XmlAttr.Int(node, "MinContinualSpeed", 0);
            m_MaxContinualSpeedADValue = XmlAttr.Int(node, "MaxContinualSpeed", 0);
        }

        public bool Calibrate(MTBCalibrationModes calMode, MTBCmdSetModes cmdMode, int timeout)
        {
            return CalibrateCmd(calMode, cmdMode, timeout);
        }

        public bool SetSWLimit(bool upper, int limit)
        {
            return SetSWLimitCmd(upper, limit);
        }

        public int GetSWLimit(bool upper)
        {
            return ReadSWLimit(upper);
        }

        public bool EnableSWLimit(bool upper, bool enable)
        {
            return EnableSWLimitCmd(upper, enable);
        }

        public bool IsSWLimitEnabled(bool upper)
        {
            return ReadEnableSWLimit(upper);
        }

        public bool SetMeasurementPosition(int position)
        {
            return SetMeasurementPositionCmd(position);
        }

        public int MeasurementPosition
        {
            get { return ReadMeasurementPosition(); }
        }

        public bool SetMeasurementOrigin(int origin)
        {
            return SetMeasurementOriginCmd(origin);
        }

        public int MeasurementOrigin
        {
            get { return ReadMeasurementOrigin(); }
        }

        /// <summary>keeps the speed that the axis accepted</summary>
        public bool SetContinualSpeed(int speed)
        {
            if (!SetContinualSpeedCmd(speed))
                return false;
            m_ContinualSpeed = speed;
            OnContinualSpeedChanged(speed);
            return true;
        }

        public virtual int ReadContinualSpeed()
        {
            return m_ContinualSpeed;
        }

        public virtual bool SetContinualSpeedCmd(int speed)
        {
            return false;
        }

        protected virtual bool CalibrateCmd(MTBCalibrationModes calMode, MTBCmdSetModes cmdMode, int timeout)
        {
            return false;
        }

        protected virtual bool SetSWLimitCmd(bool upper, int limit)
        {
            return false;
        }

        protected virtual int ReadSWLimit(bool upper)
        {
            return upper ? m_UpperSWLimit : m_LowerSWLimit;
        }

        protected virtual bool EnableSWLimitCmd(bool upper, bool enable)
        {
            return false;
        }

        protected virtual bool ReadEnableSWLimit(bool upper)
        {
            return upper ? m_IsUpperSWLimitEnabled : m_IsLowerSWLimitEnabled;
        }

        protected virtual bool SetMeasurementPositionCmd(int position)
        {
            return false;
        }

        protected virtual int ReadMeasurementPosition()
        {
            return m_MeasurementPosition;
        }

        protected virtual bool SetMeasurementOriginCmd(int origin)
        {
            return false;
        }

        protected virtual int ReadMeasurementOrigin()
        {
            return m_MeasurementOrigin;
        }

        protected void OnSWLimitEnabled(bool upper, bool enable)
        {
            if (SWLimitEnabled != null)
                SWLimitEnabled(upper, enable);
        }

        protected void OnSWLimitChanged(bool upper, int limit)
        {
            if (SWLimitChanged != null)
                SWLimitChanged(upper, limit);
        }

        protected void OnSWLimitReached(bool reached, MTBLimits limit)
        {
            if (SWLimitReached != null)
                SWLimitReached(reached, limit);
        }

        protected void OnMeasurementPositionChanged(int position)
        {
            if (MeasurementPositionChanged != null)
                MeasurementPositionChanged(position);
        }

        protected void OnMeasurementOriginChanged(int origin)
        {
            if (MeasurementOriginChanged != null)
                MeasurementOriginChanged(origin);
        }

        protected void OnCalibrationChanged(MTBCalibrationModes mode)
        {
            if (CalibrationChanged != null)
                CalibrationChanged(mode);
        }

        protected void OnContinualSpeedChanged(int speed)
        {
            if (ContinualSpeedChanged != null)
                ContinualSpeedChanged(speed);
        }
    }

    /// <summary>an axis of a stage on its own CAN node</summary>
    public class MTBCtrlCan29StandAloneAxis : MTBCtrlCan29Axis
    {
        private int m_CorrectionOffset;

        public MTBCtrlCan29StandAloneAxis(MTBCtrlDevice device)
            : base(device)
        {
        }

        public int CorrectionOffset
        {
            get { return m_CorrectionOffset; }
        }

        public void SetNewCorrectionOffset(int offset)
        {
            m_CorrectionOffset = offset;
        }
    }
}
