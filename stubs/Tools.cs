// Stand-in for helpers of the MTB kernel (not available here): CAN29 data conversion, resource strings,
// asynchronous events, user components and the magnification parameters.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security;
using System.Text;
using System.Threading;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>CAN29 data conversion, most significant byte first</summary>
    public static class MTBTool
    {
        public static byte[] ConvertCan29Data(params object[] values)
        {
            List<byte> data = new List<byte>();
            foreach (object value in values)
            {
                if (value is byte || value is bool)
                    data.Add(Convert.ToByte(value));
                else if (value is short)
                    data.AddRange(Bytes(Convert.ToInt64(value), 2));
                else if (value is int || value is uint)
                    data.AddRange(Bytes(Convert.ToInt64(value), 4));
                else
                    throw new ArgumentException("no CAN29 conversion for " + value);
            }
            return data.ToArray();
        }

        private static byte[] Bytes(long value, int count)
        {
            byte[] bytes = new byte[count];
            for (int i = 0; i < count; i++)
                bytes[i] = (byte)(value >> (8 * (count - 1 - i)));
            return bytes;
        }

        /// <summary>reads values of the given types (byte, short, int) one after the other</summary>
        public static object[] ConvertCan29Data(byte[] data, Type[] types)
        {
            object[] values = new object[types.Length];
            int offset = 0;
            for (int i = 0; i < types.Length; i++)
            {
                if (types[i] == typeof(byte))
                    values[i] = data[offset++];
                else if (types[i] == typeof(short))
                {
                    values[i] = ConvertCan29Short(data, offset);
                    offset += 2;
                }
                else
                {
                    values[i] = ConvertCan29Long(data, offset);
                    offset += 4;
                }
            }
            return values;
        }

        public static short ConvertCan29Short(byte[] data, int offset)
        {
            return (short)((data[offset] << 8) | data[offset + 1]);
        }

        public static int ConvertCan29Long(byte[] data)
        {
            return ConvertCan29Long(data, 0);
        }

        public static int ConvertCan29Long(byte[] data, int offset)
        {
            return (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
        }

        /// <summary>the text from offset up to the first zero byte</summary>
        public static string ConvertCan29String(byte[] data, int offset)
        {
            int end = Array.IndexOf(data, (byte)0, offset);
            return Encoding.ASCII.GetString(data, offset, (end < 0 ? data.Length : end) - offset);
        }

        public static bool IsInRange(int value, int center, int tolerance)
        {
            return Math.Abs(value - center) <= tolerance;
        }
    }

    public class MTBResource
    {
        private static readonly MTBResource s_Instance = new MTBResource();

        private readonly Dictionary<string, string> m_Strings = new Dictionary<string, string>
        {
            { "errConfigFile", "Error in the configuration file" },
            { "errInitFromHW", "Initialization from hardware failed" },
            { "errPositionNotReached", "Position {0} not reached" },
            { "errNotControllable", "Component is not controllable" },
            { "errLocked", "Component is locked" },
            { "errWrongLockingID", "Component is locked by another client" },
            { "errDefaultScale", "Default scale missing" }
        };

        public static MTBResource Instance
        {
            get { return s_Instance; }
        }

        public string GetResString(string key)
        {
            string text;
            return m_Strings.TryGetValue(key, out text) ? text : key;
        }
    }

    public static class AsyncHelper
    {
        /// <summary>calls the delegate on the thread pool</summary>
        public static void FireAndForget(string uniqueName, Delegate d, object[] args)
        {
            ThreadPool.QueueUserWorkItem(delegate { d.DynamicInvoke(args); });
        }

        public static void TraceEventException(Exception ex, Delegate eventField)
        {
            Trace.WriteLine("event handler failed: " + ex.Message);
        }
    }

    public static class MTBCreateUserComponents
    {
        /// <summary>the user component entry of a REO reflector, its element under Configuration/Element</summary>
        public static string REOReflector(IGetREOReflectorEntries entries)
        {
            string name = SecurityElement.Escape(entries.Name);
            return "<REO_Reflector ID=\"User_" + name + "\" Name=\"" + name + "\"><Configuration><Element ID=\"User_" +
                name + "\" Name=\"" + name + "\" /></Configuration></REO_Reflector>";
        }

        public static bool AddToUserComponentsFile(MTBConfiguration configuration, string template)
        {
            return configuration.AddUserComponent(template);
        }
    }

    public static class MTBMicControlExceptionCode
    {
        public const MTBExceptionCode ConfigurationError = MTBExceptionCode.ConfigFileError;
        public const MTBExceptionCode InitError = MTBExceptionCode.InitFromHardwareError;
    }

    /// <summary>magnification handed along the chain of components; magnifications start at 1</summary>
    public class MagnificationParameters
    {
        public double TotalMagnification = 1;
        public double ZoomMagnification = 1;
        public double ObjectiveMagnification = 1;
        public double ObjectiveNumericalAperture;
        public double TotalAperture;
        public double[] ZoomCoefficients;

        public MagnificationParameters Copy()
        {
            return (MagnificationParameters)MemberwiseClone();
        }
    }
}
