// Stand-in for the MTB kernel's coupled zoom, microscope manager, eyepiece and stage (not available here):
// the public entries, the protected commands and reads they call, and their events.
using System;
using System.Xml;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    public class MTBCtrlCan29CoupledZoom : MTBCtrlComponent
    {
        protected MTBOnOff m_Coupled;

        public event Action<MTBOnOff> ZoomCouplingChanged;

        public MTBCtrlCan29CoupledZoom(MTBCtrlDevice device)
            : base(device)
        {
        }

        /// <summary>busy while a zoom on its device is busy</summary>
        public override BusyState IsBusyState
        {
            get
            {
                foreach (MTBCtrlComponent component in m_Device.Components)
                    if (component is MTBCtrlZoom && component.IsBusy)
                        return BusyState.Busy;
                return BusyState.Idle;
            }
            set { }
        }

        public MTBOnOff ZoomCoupling
        {
            get { return ReadZoomCoupling(); }
        }

        public bool SetZoomCoupling(MTBOnOff onOff, MTBCmdSetModes mode, int timeout)
        {
            return SetZoomCouplingCmd(onOff, mode, timeout);
        }

        protected void OnZoomCouplingChanged(MTBOnOff onOff)
        {
            if (ZoomCouplingChanged != null)
                ZoomCouplingChanged(onOff);
        }

        protected virtual bool SetZoomCouplingCmd(MTBOnOff onOff, MTBCmdSetModes mode, int timeout)
        {
            return false;
        }

        protected virtual MTBOnOff ReadZoomCoupling()
        {
            return m_Coupled;
        }
    }

    public class MTBCtrlCan29MicroscopeManager : MTBCtrlComponent
    {
        protected bool m_HasParfocalCorrection;
        protected bool m_HasDazzleProtection;
        protected bool m_HasLightManagerTemporaryOnOff;
        protected bool m_HasVignettingFreeMode;
        protected bool m_HasLabeling;
        protected bool m_HasParcentralCorrection;
        protected bool m_HasParcentralCorrectionSilentMode;
        protected int m_KeyCount;
        protected MTBContrastManagerModes m_ContrastManagerModes;
        protected MTBLightManagerModes m_LightManagerMode;
        protected MTBLightManagerModes m_LightManagerModes;
        protected MTBOnOff m_ParfocalCorrectionOnOff;
        protected MTBOnOff m_ParcentralCorrectionOnOff;
        protected MTBOnOff m_ParcentralCorrectionSilentModeOnOff;
        protected MTBOnOff m_LightManagerTemporaryOnOff;
        protected MTBOnOff m_VignettingFreeModeTemporaryOnOff;

        public event Action<MTBOnOff> ParfocalCorrectionChanged;
        public event Action<MTBOnOff> ParcentralCorrectionChanged;
        public event Action<MTBOnOff> ParcentralCorrectionSilentModeChanged;
        public event Action<MTBOnOff> LightManagerTemporaryOnOffChanged;
        public event Action<MTBOnOff> VignettingFreeModeTemporaryOnOffChanged;
        public event Action<MTBLightManagerModes> LightManagerModeChanged;
        public event Action<int> KeyFunctionExecuted;

        public MTBCtrlCan29MicroscopeManager(MTBCtrlDevice device)
            : base(device)
        {
        }

        /// <summary>also reads the supported LightManagerModes</summary>
        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
            m_LightManagerModes = XmlAttr.Enum(node, "LightManagerModes", MTBLightManagerModes.MTBLMNone);
        }

        public bool HasParfocalCorrection
        {
            get { return m_HasParfocalCorrection; }
        }

        public bool HasParcentralCorrection
        {
            get { return m_HasParcentralCorrection; }
        }

        public int KeyCount
        {
            get { return m_KeyCount; }
        }

        public MTBLightManagerModes LightManagerMode
        {
            get { return ReadLightManagerMode(); }
            set { SetLightManagerModeCmd(value); }
        }

        public MTBOnOff ParfocalCorrection
        {
            get { return ReadParfocalCorrectionOnOff(); }
            set { SetParfocalCorrectionOnOffCmd(value); }
        }

        public MTBOnOff ParcentralCorrection
        {
            get { return ReadParcentralCorrectionOnOff(); }
            set { SetParcentralCorrectionOnOffCmd(value); }
        }

        public MTBOnOff ParcentralCorrectionSilentMode
        {
            get { return ReadParcentralCorrectionSilentModeOnOff(); }
            set { SetParcentralCorrectionSilentModeOnOffCmd(value); }
        }

        public MTBOnOff LightManagerTemporaryOnOff
        {
            get { return ReadLightManagerTemporaryOnOff(); }
            set { SetLightManagerTemporaryOnOffCmd(value); }
        }

        public MTBOnOff VignettingFreeModeTemporaryOnOff
        {
            get { return ReadVignettingFreeModeTemporaryOnOff(); }
            set { SetVignettingFreeModeTemporaryOnOffCmd(value); }
        }

        public string GetKeyLabel(int keyIndex)
        {
            return ReadKeyLabel(keyIndex);
        }

        protected void OnMTBParfocalCorrectionChangedEvent(MTBOnOff onOff)
        {
            if (ParfocalCorrectionChanged != null)
                ParfocalCorrectionChanged(onOff);
        }

        protected void OnMTBParcentralCorrectionOnOffChangedEvent(MTBOnOff onOff)
        {
            if (ParcentralCorrectionChanged != null)
                ParcentralCorrectionChanged(onOff);
        }

        protected void OnMTBParcentralCorrectionSilentModeOnOffChangedEvent(MTBOnOff onOff)
        {
            if (ParcentralCorrectionSilentModeChanged != null)
                ParcentralCorrectionSilentModeChanged(onOff);
        }

        protected void OnMTBLightManagerTemporaryOnOffChangedEvent(MTBOnOff onOff)
        {
            if (LightManagerTemporaryOnOffChanged != null)
                LightManagerTemporaryOnOffChanged(onOff);
        }

        protected void OnMTBVignettingFreeModeTemporaryOnOffChanged(MTBOnOff onOff)
        {
            if (VignettingFreeModeTemporaryOnOffChanged != null)
                VignettingFreeModeTemporaryOnOffChanged(onOff);
        }

        protected void OnMTBLightManagerModeChangedEvent(MTBLightManagerModes mode)
        {
            if (LightManagerModeChanged != null)
                LightManagerModeChanged(mode);
        }

        protected void OnMTBKeyFunctionsExecuteEvent(int keyIndex)
        {
            if (KeyFunctionExecuted != null)
                KeyFunctionExecuted(keyIndex);
        }

        protected virtual void SetLightManagerModeCmd(MTBLightManagerModes mode)
        {
        }

        protected virtual MTBLightManagerModes ReadLightManagerMode()
        {
            return m_LightManagerMode;
        }

        protected virtual void SetParfocalCorrectionOnOffCmd(MTBOnOff onOff)
        {
        }

        protected virtual MTBOnOff ReadParfocalCorrectionOnOff()
        {
            return m_ParfocalCorrectionOnOff;
        }

        protected virtual void SetParcentralCorrectionOnOffCmd(MTBOnOff onOff)
        {
        }

        protected virtual MTBOnOff ReadParcentralCorrectionOnOff()
        {
            return m_ParcentralCorrectionOnOff;
        }

        protected virtual void SetParcentralCorrectionSilentModeOnOffCmd(MTBOnOff onOff)
        {
        }

        protected virtual MTBOnOff ReadParcentralCorrectionSilentModeOnOff()
        {
            return m_ParcentralCorrectionSilentModeOnOff;
        }

        protected virtual void SetLightManagerTemporaryOnOffCmd(MTBOnOff onOff)
        {
        }

        protected virtual MTBOnOff ReadLightManagerTemporaryOnOff()
        {
            return m_LightManagerTemporaryOnOff;
        }

        protected virtual void SetVignettingFreeModeTemporaryOnOffCmd(MTBOnOff onOff)
        {
        }

        protected virtual MTBOnOff ReadVignettingFreeModeTemporaryOnOff()
        {
            return m_VignettingFreeModeTemporaryOnOff;
        }

        public virtual void SetKeyLabelCmd(int keyIndex, string label)
        {
        }

        protected virtual string ReadKeyLabel(int keyIndex)
        {
            return string.Empty;
        }
    }

    public class MTBCtrlEyepiece : MTBCtrlComponent
    {
        protected double m_Magnification;
        protected double m_FieldOfView;
        protected double m_TotalFieldOfView;
        protected double m_DepthOfField;
        protected double m_Resolution;

        public event Action<double> TotalMagnificationChanged;
        public event Action<double> TotalFieldOfViewChanged;
        public event Action<double> DepthOfFieldChanged;
        public event Action<double> ResolutionChanged;

        public MTBCtrlEyepiece(MTBCtrlDevice device)
            : base(device)
        {
        }

        /// <summary>also reads Magnification and FieldOfView</summary>
        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
            m_Magnification = XmlAttr.Dbl(node, "Magnification", 1);
            m_FieldOfView = XmlAttr.Dbl(node, "FieldOfView", 0);
        }

        protected void OnMTBTotalMagnificationChanged(double value)
        {
            if (TotalMagnificationChanged != null)
                TotalMagnificationChanged(value);
        }

        protected void OnMTBTotalFieldOfViewChanged(double value)
        {
            if (TotalFieldOfViewChanged != null)
                TotalFieldOfViewChanged(value);
        }

        protected void OnMTBDepthOfFieldChanged(double value)
        {
            if (DepthOfFieldChanged != null)
                DepthOfFieldChanged(value);
        }

        protected void OnMTBResolutionChanged(double value)
        {
            if (ResolutionChanged != null)
                ResolutionChanged(value);
        }
    }

    /// <summary>a stage; its axes are components named by the XAxis and YAxis attributes</summary>
    public class MTBCtrlStage : MTBCtrlComponent
    {
        private string m_XAxisID;
        private string m_YAxisID;

        public MTBCtrlStage(MTBCtrlDevice device)
            : base(device)
        {
        }

        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
            m_XAxisID = XmlAttr.Str(node, "XAxis", null);
            m_YAxisID = XmlAttr.Str(node, "YAxis", null);
        }

        public MTBCtrlComponent XAxis
        {
            get { return m_Device.Root.GetComponentFullConfig(m_XAxisID); }
        }

        public MTBCtrlComponent YAxis
        {
            get { return m_Device.Root.GetComponentFullConfig(m_YAxisID); }
        }
    }
}
