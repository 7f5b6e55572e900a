// Starts a REO microscope: loads a configuration (REOMicroscope.xml, or the file named by the first argument),
// presets the bus nodes' registers from its <Bus> element, initialises it on the stand-ins
// and prints each component with its position or state as read from the bus.
using System;
using System.IO;
using System.Xml;
using ZENLELIO.MTB.MicControl;

class Program
{
    static void Main(string[] args)
    {
        XmlDocument config = new XmlDocument();
        config.Load(Path.Combine(AppContext.BaseDirectory, args.Length > 0 ? args[0] : "REOMicroscope.xml"));
        using (MTBCtrlRoot root = new MTBCtrlRoot())
        {
            root.CanPort.LoadNodes(config.DocumentElement.SelectSingleNode("Bus"));
            root.Load(config);
            foreach (MTBCtrlComponent component in root.Components)
                Console.WriteLine("{0,-34} {1,-42} {2,-15} {3}", component.ID, component.GetType().Name,
                    component.Initialized ? "initialised" : "NOT initialised", State(component));
        }
    }

    static string State(MTBCtrlComponent component)
    {
        if (component is MTBCtrlCan29MicroscopeManager)
            return "parfocal correction " + ((MTBCtrlCan29MicroscopeManager)component).ParfocalCorrection;
        if (component is MTBCtrlCan29CoupledZoom)
            return "coupling " + ((MTBCtrlCan29CoupledZoom)component).ZoomCoupling;
        if (component is MTBCtrlLamp)
            return "position " + component.ReadPosition() + ", " + ((MTBCtrlLamp)component).OnOff;
        if (component is MTBCtrlChanger || component is MTBCtrlContinual)
            return "position " + component.ReadPosition();
        return "";
    }
}
