using System;
using System.IO;
using System.Threading;
using System.Xml;
using REOBus;
using ZENLELIO.MTB.MicControl;

/// <summary>an example configuration started as the example starts it, optionally edited first</summary>
sealed class Microscope : IDisposable
{
    public readonly MTBCtrlRoot Root = new MTBCtrlRoot();

    public Microscope(string file = "REOMicroscope.xml", Action<XmlDocument> edit = null)
    {
        XmlDocument config = new XmlDocument();
        config.Load(Path.Combine(AppContext.BaseDirectory, file));
        if (edit != null)
            edit(config);
        Root.CanPort.LoadNodes(config.DocumentElement.SelectSingleNode("Bus"));
        Root.Load(config);
    }

    public T Get<T>(string id) where T : MTBCtrlComponent
    {
        return (T)Root.GetComponentFullConfig(id);
    }

    public REONode Node(int address)
    {
        return Root.CanPort.Node((short)address);
    }

    /// <summary>waits up to 5 s for a condition another thread makes true</summary>
    public static bool WaitFor(Func<bool> condition)
    {
        for (int i = 0; i < 500 && !condition(); i++)
            Thread.Sleep(10);
        return condition();
    }

    public void Dispose()
    {
        Root.Dispose();
    }
}
