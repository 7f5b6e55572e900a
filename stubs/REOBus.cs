// Stand-in for the REO bus and its nodes (the microscope hardware, not available here).
// A node records every message it gets, answers reads from its registers, stores writes,
// and sends events; a handler set by the caller can answer as the hardware would.
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace REOBus
{
    /// <summary>a message a node got</summary>
    public class REOMessage
    {
        public short CmdClass;
        public short CmdNr;
        public short CmdSubNr;
        public short ProcID;
        public byte[] Data;
    }

    public class REONode
    {
        public readonly short Address;

        /// <summary>every message the node got, in order</summary>
        public readonly List<REOMessage> Received = new List<REOMessage>();

        /// <summary>sees each message the node gets; an answer it returns replaces the node's own</summary>
        public Func<REOMessage, byte[]> Handler;

        private readonly Dictionary<string, List<byte[]>> m_Registers = new Dictionary<string, List<byte[]>>();
        private readonly Action<REONode, short, short, short, short, byte[]> m_Send;

        internal REONode(short address, Action<REONode, short, short, short, short, byte[]> send)
        {
            Address = address;
            m_Send = send;
        }

        private static string Key(short cmdNr, short cmdSubNr, byte[] request)
        {
            return cmdNr + "/" + cmdSubNr + "/" + (request == null ? "" : Convert.ToHexString(request));
        }

        /// <summary>sets the answers to a read of command and sub-command (and request data, if not null)</summary>
        public void Set(short cmdNr, short cmdSubNr, byte[] request, params byte[][] answers)
        {
            lock (m_Registers)
                m_Registers[Key(cmdNr, cmdSubNr, request)] = new List<byte[]>(answers);
        }

        /// <summary>sends a message from this node to every listener</summary>
        public void Send(short cmdClass, short cmdNr, short cmdSubNr, byte[] data, short procId = 1)
        {
            m_Send(this, cmdClass, cmdNr, cmdSubNr, procId, data);
        }

        /// <summary>reads &lt;Register Cmd Sub [Request] [Value] [Text]/&gt; children; repeated keys add answers</summary>
        internal void Load(XmlNode node)
        {
            foreach (XmlNode reg in node.SelectNodes("Register"))
            {
                string request = XmlAttr.Str(reg, "Request", null);
                byte[] value = Convert.FromHexString(XmlAttr.Str(reg, "Value", "").Replace(" ", ""));
                byte[] text = Encoding.ASCII.GetBytes(XmlAttr.Str(reg, "Text", ""));
                byte[] answer = new byte[value.Length + text.Length];
                value.CopyTo(answer, 0);
                text.CopyTo(answer, value.Length);
                string key = Key((short)XmlAttr.Int(reg, "Cmd", 0), (short)XmlAttr.Int(reg, "Sub", 0),
                    request == null ? null : Convert.FromHexString(request.Replace(" ", "")));
                lock (m_Registers)
                {
                    if (!m_Registers.ContainsKey(key))
                        m_Registers[key] = new List<byte[]>();
                    m_Registers[key].Add(answer);
                }
            }
        }

        private List<byte[]> Lookup(short cmdNr, short cmdSubNr, byte[] request)
        {
            lock (m_Registers)
            {
                List<byte[]> answers;
                if (request != null && request.Length > 0 && m_Registers.TryGetValue(Key(cmdNr, cmdSubNr, request), out answers))
                    return answers;
                m_Registers.TryGetValue(Key(cmdNr, cmdSubNr, null), out answers);
                return answers;
            }
        }

        /// <summary>
        /// handles a message: writes (class 0x19) are stored and answered [0], reads are answered from the
        /// registers; the answer returns to the caller, or else is sent with the class' low nibble
        /// </summary>
        internal List<byte[]> Receive(short cmdClass, short cmdNr, short cmdSubNr, short procId, byte[] data, bool toCaller)
        {
            REOMessage msg = new REOMessage { CmdClass = cmdClass, CmdNr = cmdNr, CmdSubNr = cmdSubNr, ProcID = procId, Data = data };
            lock (Received)
                Received.Add(msg);
            Func<REOMessage, byte[]> handler = Handler;
            byte[] own = handler == null ? null : handler(msg);
            List<byte[]> answers = null;
            if (own != null)
                answers = new List<byte[]> { own };
            else if (cmdClass == 0x19)
            {
                Set(cmdNr, cmdSubNr, null, data ?? new byte[0]);
                answers = new List<byte[]> { new byte[] { 0 } };
            }
            else if (toCaller || cmdClass == 0x18)
                answers = Lookup(cmdNr, cmdSubNr, data);
            if (toCaller)
                return answers;
            if (answers != null)
                Send((short)(cmdClass & 0x0F), cmdNr, cmdSubNr, answers[0], procId);
            return null;
        }
    }
}
