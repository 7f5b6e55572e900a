// Stand-in for the kernel's scale structures (ZENLELIO.MTB.COMStructs, not available here).
using System.Collections.Generic;
using System.Xml;

namespace ZENLELIO.MTB.COMStructs
{
    /// <summary>one scale: an AD range and the values it stands for</summary>
    public class MTBScale
    {
        public int MinADValue;
        public int MaxADValue;

        public void SetScale(int minADValue, int maxADValue, double minValue, double maxValue, bool inverted)
        {
            MinADValue = minADValue;
            MaxADValue = maxADValue;
        }
    }

    /// <summary>scales by unit</summary>
    public class MTBScales
    {
        private readonly Dictionary<string, MTBScale> m_Scales = new Dictionary<string, MTBScale>();

        public int Count
        {
            get { return m_Scales.Count; }
        }

        public MTBScale this[string unit]
        {
            get
            {
                MTBScale scale;
                if (!m_Scales.TryGetValue(unit, out scale))
                    m_Scales[unit] = scale = new MTBScale();
                return scale;
            }
        }

        /// <summary>reads &lt;Scale Unit MinADValue MaxADValue MinValue MaxValue/&gt; children and DefaultUnit</summary>
        public void InitFromXML(XmlNode node, ref string defaultUnit)
        {
            defaultUnit = XmlAttr.Str(node, "DefaultUnit", defaultUnit);
            foreach (XmlNode s in node.SelectNodes("Scale"))
                this[XmlAttr.Str(s, "Unit", "")].SetScale(XmlAttr.Int(s, "MinADValue", 0), XmlAttr.Int(s, "MaxADValue", 0),
                    XmlAttr.Dbl(s, "MinValue", 0), XmlAttr.Dbl(s, "MaxValue", 0), false);
        }
    }
}
