// Part of the kernel stand-in: reads attributes of configuration nodes.
using System;
using System.Globalization;
using System.Xml;

internal static class XmlAttr
{
    public static string Str(XmlNode node, string name, string def)
    {
        XmlAttribute attr = node == null || node.Attributes == null ? null : node.Attributes[name];
        return attr == null ? def : attr.Value;
    }

    /// <summary>decimal, or hexadecimal with 0x</summary>
    public static int Int(XmlNode node, string name, int def)
    {
        string s = Str(node, name, null);
        if (s == null)
            return def;
        return s.StartsWith("0x") ? Convert.ToInt32(s.Substring(2), 16) : int.Parse(s, CultureInfo.InvariantCulture);
    }

    public static double Dbl(XmlNode node, string name, double def)
    {
        string s = Str(node, name, null);
        return s == null ? def : double.Parse(s, CultureInfo.InvariantCulture);
    }

    public static T Enum<T>(XmlNode node, string name, T def) where T : struct
    {
        string s = Str(node, name, null);
        return s == null ? def : System.Enum.Parse<T>(s);
    }
}
