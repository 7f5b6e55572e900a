// Stand-in for the MTB kernel's changers and their elements (not available here).
using System;
using System.Xml;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>a changer position's element, read from an XML node; Position is 0-based</summary>
    public class MTBCtrlChangerElement
    {
        public readonly int Position;
        public readonly string ID;
        public readonly string Name;

        public MTBCtrlChangerElement(int position, XmlNode node)
        {
            Position = position;
            ID = XmlAttr.Str(node, "ID", "");
            Name = XmlAttr.Str(node, "Name", "");
        }
    }

    public class MTBCtrlObjective : MTBCtrlChangerElement
    {
        public readonly double Magnification;
        public readonly double Aperture;

        public MTBCtrlObjective(int position, XmlNode node)
            : base(position, node)
        {
            Magnification = XmlAttr.Dbl(node, "Magnification", 1);
            Aperture = XmlAttr.Dbl(node, "Aperture", 0);
        }
    }

    public class MTBCtrlOptovar : MTBCtrlChangerElement
    {
        public readonly double Magnification;

        public MTBCtrlOptovar(int position, XmlNode node)
            : base(position, node)
        {
            Magnification = XmlAttr.Dbl(node, "Magnification", 1);
        }
    }

    public class MTBCtrlShutterState : MTBCtrlChangerElement
    {
        public readonly bool Open;

        public MTBCtrlShutterState(int position, XmlNode node)
            : base(position, node)
        {
            Open = XmlAttr.Str(node, "Open", "false") == "true";
        }
    }

    public class MTBCtrlChanger : MTBCtrlComponent
    {
        protected int m_MaxPosition;
        protected MTBCtrlChangerElement[] m_Elements = new MTBCtrlChangerElement[0];

        public event Action<MTBCtrlChangerElement> ElementChanged;

        public MTBCtrlChanger(MTBCtrlDevice device)
            : base(device)
        {
        }

        public int MaxPosition
        {
            get { return m_MaxPosition; }
        }

        public MTBCtrlChangerElement[] Elements
        {
            get { return m_Elements; }
        }

        /// <summary>reads the &lt;Element&gt; children; MaxPosition defaults to their number</summary>
        public override void InitFromXML(XmlNode node, MTBCtrlIdent toCompare)
        {
            base.InitFromXML(node, toCompare);
            XmlNodeList elements = node.SelectNodes("Element");
            m_MaxPosition = XmlAttr.Int(node, "MaxPosition", elements.Count);
            m_Elements = new MTBCtrlChangerElement[m_MaxPosition];
            for (int i = 0; i < elements.Count && i < m_MaxPosition; i++)
                m_Elements[i] = CreateElementFromXML(i, elements[i]);
        }

        public bool SetPosition(int position, MTBCmdSetModes mode, int timeout)
        {
            return SetPositionCmd(position, mode, timeout);
        }

        /// <summary>the checks are the changer's own; a move it accepts is OnTargetPositionChanged</summary>
        protected virtual bool SetPositionCmd(int position, MTBCmdSetModes mode, int timeout)
        {
            return true;
        }

        /// <summary>the element kind follows the changer: objectives, optovars, shutter states, or plain</summary>
        protected MTBCtrlChangerElement CreateElementFromXML(int index, XmlNode node)
        {
            if (this is IMTBObjectiveChanger)
                return new MTBCtrlObjective(index, node);
            if (this is IMTBOptovarChanger)
                return new MTBCtrlOptovar(index, node);
            if (this is IMTBShutter)
                return new MTBCtrlShutterState(index, node);
            return new MTBCtrlChangerElement(index, node);
        }

        public virtual void OnElementChanged(MTBCtrlChangerElement elem, bool enableEvents)
        {
            m_Elements[elem.Position] = elem;
            if (enableEvents && ElementChanged != null)
                ElementChanged(elem);
        }
    }

    public class MTBCtrlCan29Changer : MTBCtrlChanger
    {
        public MTBCtrlCan29Changer(MTBCtrlDevice device)
            : base(device)
        {
        }
    }
}
