// Stand-in for the CAN server COM interop CZCANSRVLib (not available here):
// the message types, the port interface and a port connected to the REO bus stand-in.
using System;
using System.Collections.Generic;
using System.Xml;
using REOBus;

namespace CZCANSRVLib
{
    /// <summary>CAN message types; every type a node answers with is one value</summary>
    public enum CZCom_MessageType
    {
        CZCom_MsgType_RTR = 0,
        CzcomMsgNormalReply = 1,
        CZCom_MsgType_INF = 1,
        CZCom_MsgType_Response = 1,
        CZCom_RESP_LAST_MESSAGE = 1,
        CZCom_MT_ANSWER = 1,
        cCZCom_MsgAckn = 1
    }

    /// <summary>receives a message that a node sends</summary>
    public delegate void CZCanMessageHandler(CZCom_MessageType msgType, short destAddr, short sourceAddr,
        short cmdClass, short cmdNr, short cmdSubNr, short procId, object message);

    public interface IPort
    {
        event CZCanMessageHandler MessageReceived;

        bool SendMessage(CZCom_MessageType msgType, short destAddr, short srcAddr, short cmdClass,
            short cmdNr, short cmdSubNr, short procId, object data);

        bool SendReadCan29Msg(short destAddr, short srcAddr, short cmdClass, short cmdNr, short cmdSubNr,
            object data, out object answer, short procId, int timeout);

        bool SendReadMultipleCan29Msg(short destAddr, short srcAddr, short cmdClass, short cmdNr, short cmdSubNr,
            object data, out object answer, short procId, int timeout);
    }

    /// <summary>
    /// Port of the CAN server: a message to an address goes to the REO node there;
    /// every message a node sends goes, within the call, to each listener.
    /// </summary>
    public class CZCanPort : IPort
    {
        private readonly Dictionary<short, REONode> m_Nodes = new Dictionary<short, REONode>();

        public event CZCanMessageHandler MessageReceived;

        /// <summary>the node at a CAN address, created when first used</summary>
        public REONode Node(short address)
        {
            lock (m_Nodes)
            {
                REONode node;
                if (!m_Nodes.TryGetValue(address, out node))
                    m_Nodes[address] = node = new REONode(address, Deliver);
                return node;
            }
        }

        /// <summary>presets the registers of the nodes from a &lt;Bus&gt; element</summary>
        public void LoadNodes(XmlNode bus)
        {
            if (bus == null)
                return;
            foreach (XmlNode node in bus.SelectNodes("Node"))
                Node((short)XmlAttr.Int(node, "Address", 0)).Load(node);
        }

        private void Deliver(REONode node, short cmdClass, short cmdNr, short cmdSubNr, short procId, byte[] data)
        {
            CZCanMessageHandler handler = MessageReceived;
            if (handler != null)
                handler(CZCom_MessageType.CzcomMsgNormalReply, 0x10, node.Address, cmdClass, cmdNr, cmdSubNr, procId,
                    (data == null || data.Length == 0) ? (object)DBNull.Value : data);
        }

        public bool SendMessage(CZCom_MessageType msgType, short destAddr, short srcAddr, short cmdClass,
            short cmdNr, short cmdSubNr, short procId, object data)
        {
            Node(destAddr).Receive(cmdClass, cmdNr, cmdSubNr, procId, data as byte[], false);
            return true;
        }

        public bool SendReadCan29Msg(short destAddr, short srcAddr, short cmdClass, short cmdNr, short cmdSubNr,
            object data, out object answer, short procId, int timeout)
        {
            List<byte[]> answers = Node(destAddr).Receive(cmdClass, cmdNr, cmdSubNr, procId, data as byte[], true);
            answer = answers == null ? null : answers[0];
            return answer != null;
        }

        public bool SendReadMultipleCan29Msg(short destAddr, short srcAddr, short cmdClass, short cmdNr, short cmdSubNr,
            object data, out object answer, short procId, int timeout)
        {
            List<byte[]> answers = Node(destAddr).Receive(cmdClass, cmdNr, cmdSubNr, procId, data as byte[], true);
            answer = answers == null ? null : answers.ToArray();
            return answer != null;
        }
    }
}
