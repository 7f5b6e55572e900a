// Stand-in for the MTB kernel's root, configuration and devices (not available here): loads a microscope
// configuration, creates its devices and components by class name, initialises them in the kernel's order
// and connects the CAN devices to the CAN server port.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Xml;
using CZCANSRVLib;
using ZENLELIO.MTB.Api;

namespace ZENLELIO.MTB.MicControl
{
    public class MTBCtrlRoot : IDisposable
    {
        private readonly CZCanPort m_CanPort = new CZCanPort();
        private readonly MTBConfiguration m_Configuration = new MTBConfiguration();
        private readonly List<MTBCtrlDevice> m_Devices = new List<MTBCtrlDevice>();
        private readonly List<MTBCtrlComponent> m_Components = new List<MTBCtrlComponent>();

        public CZCanPort CanPort
        {
            get { return m_CanPort; }
        }

        public MTBConfiguration Configuration
        {
            get { return m_Configuration; }
        }

        /// <summary>the components in configuration order</summary>
        public IList<MTBCtrlComponent> Components
        {
            get { return m_Components.AsReadOnly(); }
        }

        public MTBCtrlComponent GetComponentFullConfig(string id)
        {
            return m_Components.Find(c => c.ID == id);
        }

        /// <summary>
        /// Loads a configuration: &lt;ComponentDatabase File/&gt; elements name component databases,
        /// &lt;Device Class&gt; elements the devices with their &lt;Component Class&gt; elements.
        /// The components are initialised: InitFromXML, Init, InitFromHardware, FinishInitialization.
        /// </summary>
        public void Load(XmlDocument config)
        {
            XmlElement top = config.DocumentElement;
            Assembly plugIn = Assembly.Load(XmlAttr.Str(top, "Assembly", "MTBKernelREO"));
            foreach (XmlNode db in top.SelectNodes("ComponentDatabase"))
                m_Configuration.Load(XmlAttr.Str(db, "File", ""));
            foreach (XmlNode deviceNode in top.SelectNodes("Device"))
            {
                MTBCtrlDevice device = (MTBCtrlDevice)Activator.CreateInstance(FindType(plugIn, deviceNode), this);
                device.InitFromXML(deviceNode);
                m_Devices.Add(device);
                foreach (XmlNode componentNode in deviceNode.SelectNodes("Component"))
                {
                    MTBCtrlComponent component = (MTBCtrlComponent)Activator.CreateInstance(FindType(plugIn, componentNode), device);
                    component.InitFromXML(componentNode, null);
                    device.AddComponent(component);
                    // the magnification is handed on in configuration order
                    if (m_Components.Count > 0)
                        m_Components[m_Components.Count - 1].m_NextInMagnificationChain = component;
                    m_Components.Add(component);
                }
            }
            foreach (MTBCtrlComponent component in m_Components)
                component.Init();
            foreach (MTBCtrlComponent component in m_Components)
                component.Initialized = InitFromHardware(component);
            foreach (MTBCtrlComponent component in m_Components)
                if (component.Initialized)
                    component.FinishInitialization();
        }

        private static Type FindType(Assembly plugIn, XmlNode node)
        {
            string name = "ZENLELIO.MTB.MicControl." + XmlAttr.Str(node, "Class", "");
            return plugIn.GetType(name) ?? typeof(MTBCtrlRoot).Assembly.GetType(name, true);
        }

        private static bool InitFromHardware(MTBCtrlComponent component)
        {
            try
            {
                return component.InitFromHardware();
            }
            catch (Exception ex)
            {
                Trace.WriteLine(component.ID + ": " + ex.Message);
                return false;
            }
        }

        public void Dispose()
        {
            foreach (MTBCtrlComponent component in m_Components)
                component.Dispose();
            foreach (MTBCtrlDevice device in m_Devices)
                device.Dispose();
        }
    }

    /// <summary>the component databases and the user components added at run time</summary>
    public class MTBConfiguration
    {
        private readonly Dictionary<string, XmlDocument> m_Databases = new Dictionary<string, XmlDocument>();
        private readonly XmlDocument m_UserComponents = new XmlDocument();

        public MTBConfiguration()
        {
            m_UserComponents.LoadXml("<UserComponents />");
        }

        /// <summary>loads a database file from the program's folder, once</summary>
        internal void Load(string fileName)
        {
            lock (m_Databases)
            {
                if (fileName.Length == 0 || m_Databases.ContainsKey(fileName))
                    return;
                XmlDocument doc = new XmlDocument();
                doc.Load(Path.Combine(AppContext.BaseDirectory, fileName));
                m_Databases[fileName] = doc;
            }
        }

        private XmlNode Find(string xpath, string attribute, string value)
        {
            List<XmlDocument> docs;
            lock (m_Databases)
                docs = new List<XmlDocument>(m_Databases.Values);
            docs.Add(m_UserComponents);
            foreach (XmlDocument doc in docs)
                lock (doc)
                    foreach (XmlNode node in doc.SelectNodes(xpath))
                        if (XmlAttr.Str(node, attribute, null) == value)
                            return node;
            return null;
        }

        /// <summary>the entry of a type with the given name, from the databases and the user components</summary>
        public XmlNode ReadXMLComponentsNode(string fileName, string elementType, string name)
        {
            Load(fileName);
            return Find("//" + elementType, "Name", name);
        }

        /// <summary>the entry with the given ID, from the databases and the user components</summary>
        public XmlNode ReadXMLComponentsNode(string fileName, string id)
        {
            Load(fileName);
            return Find("//*[@ID]", "ID", id);
        }

        internal bool AddUserComponent(string template)
        {
            XmlDocument entry = new XmlDocument();
            entry.LoadXml(template);
            lock (m_UserComponents)
                m_UserComponents.DocumentElement.AppendChild(m_UserComponents.ImportNode(entry.DocumentElement, true));
            return true;
        }
    }

    public class MTBCtrlDevice : IDisposable
    {
        private readonly MTBCtrlRoot m_Root;
        private double m_ApplicationVersion;
        protected short m_CanNodeAddress;

        /// <summary>components by ID</summary>
        protected Hashtable m_Components = new Hashtable();

        public MTBCtrlDevice(MTBCtrlRoot root)
        {
            m_Root = root;
        }

        public MTBCtrlRoot Root
        {
            get { return m_Root; }
        }

        /// <summary>the devices run on the bus stand-in, never in simulation</summary>
        public bool Simulated
        {
            get { return false; }
        }

        public object SimulationDevice
        {
            get { return null; }
        }

        public double ApplicationVersion
        {
            get { return m_ApplicationVersion; }
        }

        /// <summary>the address of the device's CAN node</summary>
        public short CanNodeAddress
        {
            get { return m_CanNodeAddress; }
        }

        internal ICollection Components
        {
            get { return m_Components.Values; }
        }

        public virtual void InitFromXML(XmlNode node)
        {
            m_ApplicationVersion = XmlAttr.Dbl(node, "ApplicationVersion", 0);
        }

        internal void AddComponent(MTBCtrlComponent component)
        {
            m_Components[component.ID] = component;
        }

        public MTBCtrlComponent GetComponentFullConfig(string id)
        {
            return (MTBCtrlComponent)m_Components[id];
        }

        public void UpdateComponentIsBusy(string componentId, BusyState state)
        {
            MTBCtrlComponent component = GetComponentFullConfig(componentId);
            if (component != null)
                component.IsBusyState = state;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    /// <summary>a device on a CAN node; hears every message of the port</summary>
    public class MTBCtrlCanPortDevice : MTBCtrlDevice
    {
        protected IPort m_CanPort;
        protected short m_CanProcID;

        public MTBCtrlCanPortDevice(MTBCtrlRoot root)
            : base(root)
        {
            m_CanPort = root.CanPort;
            m_CanPort.MessageReceived += AnalyseMessage;
        }

        public IPort CanPort
        {
            get { return m_CanPort; }
        }

        public short CanProcID
        {
            get { return m_CanProcID; }
        }

        public override void InitFromXML(XmlNode node)
        {
            base.InitFromXML(node);
            m_CanNodeAddress = (short)XmlAttr.Int(node, "CanNodeAddress", 0);
            m_CanProcID = (short)XmlAttr.Int(node, "CanProcID", 1);
        }

        /// <summary>passes a message to every component</summary>
        protected virtual void AnalyseMessage(CZCom_MessageType msgType, short destAddr, short sourceAddr, short cmdClass,
            short cmdNr, short cmdSubNr, short PID, object message)
        {
            foreach (MTBCtrlComponent component in m_Components.Values)
                component.AnalyseMessage(msgType, destAddr, sourceAddr, cmdClass, cmdNr, cmdSubNr, PID, message);
        }
    }

    public class MTBCtrlCan29Device : MTBCtrlCanPortDevice
    {
        protected string m_ApplicationNameDefine;
        private string m_WriteSession;

        public MTBCtrlCan29Device(MTBCtrlRoot root)
            : base(root)
        {
        }

        protected bool SendReadMultipleCan29Msg(short destAddr, short srcAddr, short cmdClass, short cmdNr, short cmdSubNr,
            object data, out object answer, short procId, int timeout)
        {
            return m_CanPort.SendReadMultipleCan29Msg(destAddr, srcAddr, cmdClass, cmdNr, cmdSubNr, data, out answer, procId, timeout);
        }

        public void BeginWriteSession(string session)
        {
            m_WriteSession = session;
        }

        public void EndWriteSession(string session)
        {
            if (m_WriteSession == session)
                m_WriteSession = null;
        }

        /// <summary>writes a descriptor value (command = descriptor, sub-command = index) within the open session</summary>
        public bool WriteDescriptor(string session, bool flag, ushort descriptor, byte index, object value)
        {
            if (session != m_WriteSession)
                return false;
            return m_CanPort.SendMessage(CZCom_MessageType.CZCom_MsgType_RTR, m_CanNodeAddress, 0x10, 0x19,
                (short)descriptor, index, m_CanProcID, MTBTool.ConvertCan29Data(value));
        }

        /// <summary>reads a descriptor: its first byte for type byte, else its data; null when it does not answer</summary>
        public object ReadDescriptorCmd(bool flag, ushort descriptor, byte index, Type type, params bool[] options)
        {
            object data;
            if (!m_CanPort.SendReadCan29Msg(m_CanNodeAddress, 0x10, 0x18, (short)descriptor, index, null, out data, m_CanProcID, 0))
                return null;
            return type == typeof(byte) ? (object)((byte[])data)[0] : data;
        }
    }
}
