using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using REOBus;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl;

/// <summary>an example configuration started as the example starts it, optionally edited first</summary>
sealed class Microscope : IDisposable
{
    public const string SyCop3 = "REOMicroscopeSyCop3.xml";
    public const MTBCmdSetModes Sync = MTBCmdSetModes.Synchronous, Async = MTBCmdSetModes.NonSynchronous;

    public readonly MTBCtrlRoot Root = new MTBCtrlRoot();

    public Microscope(string file = "REOMicroscope.xml", Action<XmlDocument> edit = null)
    {
        XmlDocument config = new XmlDocument();
        // the configuration files are looked up next to the test binaries, not in the working
        // directory
        config.Load(Path.Combine(AppContext.BaseDirectory, file));
        // the edit runs before anything loads, so it can change both bus registers and components
        if (edit != null)
            edit(config);
        // the nodes must exist before Load, which reads values such as the zoom range from them
        Root.CanPort.LoadNodes(config.DocumentElement.SelectSingleNode("Bus"));
        Root.Load(config);
    }

    public T Get<T>(string id) where T : MTBCtrlComponent
    {
        // throws InvalidCastException if the component is of another type
        return (T)Root.GetComponentFullConfig(id);
    }

    public REONode Node(int address)
    {
        return Root.CanPort.Node((short)address);
    }

    /// <summary>
    /// the messages the node at an address got of a class (-1: any), command and sub-command (-1: any),
    /// in order, as "sub:data" in hex
    /// </summary>
    public string Got(int address, int cmdClass, int cmdNr, int sub = -1)
    {
        REONode node = Node(address);
        // messages arrive on another thread; the list is read under its own lock
        lock (node.Received)
            return string.Join(" ", node.Received
                .Where(r => (cmdClass < 0 || r.CmdClass == cmdClass) && r.CmdNr == cmdNr && (sub < 0 || r.CmdSubNr == sub))
                .Select(r => r.CmdSubNr.ToString("X") + ":" + Convert.ToHexString(r.Data ?? new byte[0])));
    }

    /// <summary>waits up to 5 s for a condition another thread makes true</summary>
    public static bool WaitFor(Func<bool> condition)
    {
        // 500 checks 10 ms apart make the 5 s; the last check counts a condition that turns true
        // at the very end
        for (int i = 0; i < 500 && !condition(); i++)
            Thread.Sleep(10);
        return condition();
    }

    public void Dispose()
    {
        Root.Dispose();
    }
}
