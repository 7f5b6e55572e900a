using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml;
using REOBus;
using Xunit;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl;

public class ChangerTests
{
    const MTBCmdSetModes Async = MTBCmdSetModes.NonSynchronous;
    const string Reo = "REOMicroscope.xml", SyCop3 = "REOMicroscopeSyCop3.xml";

    // the data of the set commands (class 0x19) a node got, in hex
    static string Sets(REONode node, int cmd, int sub)
    {
        lock (node.Received)
            return string.Join(" ", node.Received.Where(r => r.CmdClass == 0x19 && r.CmdNr == cmd && r.CmdSubNr == sub)
                .Select(r => Convert.ToHexString(r.Data)));
    }

    static double Total(Microscope m, Action change)
    {
        double total = 0;
        m.Get<MTBCtrlEyepiece>("MTBEyepiece").TotalMagnificationChanged += t => total = t;
        change();
        return total;
    }

    [Theory]
    [InlineData(SyCop3, "MTBChanger", 0x22, 0x00, 9, 6)]
    [InlineData(Reo, "MTBPhotoIntermediateTubeChanger", 0x28, 0xA1, 9, 6)]
    [InlineData(Reo, "MTBAnalyzerIntermediateTubeChanger", 0x29, 0xA1, 9, 6)]
    [InlineData(Reo, "MTBLEDIntermediateTubeChanger", 0x27, 0xC3, 0, 4)]
    public void SetPositionMovesAndSettles(string file, string id, int address, int cmd, int setSub, int readSub)
    {
        using Microscope m = new Microscope(file);
        MTBCtrlChangerREO changer = m.Get<MTBCtrlChangerREO>(id);
        REONode node = m.Node(address);
        // the hardware reports position 0 (moving); its completion answer must not settle
        node.Handler = msg =>
        {
            if (msg.CmdClass == 0x19 && msg.CmdNr == cmd && msg.CmdSubNr == setSub)
                node.Send(7, (short)cmd, (short)readSub, new byte[] { 0 });
            return null;
        };
        int settled = 0;
        changer.Settled += p => settled = p;
        Assert.True(changer.SetPosition(2, Async, 0));
        Assert.True(Microscope.WaitFor(() => Sets(node, cmd, setSub) == "02" && changer.Position == 0));
        Assert.True(changer.IsBusy);
        node.Send(7, (short)cmd, (short)readSub, new byte[] { 2 });
        Assert.False(changer.IsBusy);
        Assert.Equal(2, settled);
        node.Send(7, (short)cmd, (short)readSub, new byte[] { 0 });  // moved by hand
        Assert.True(changer.IsBusy);
    }

    [Fact]
    public void SetPositionOutOfRangeOrAtCurrentIsRefused()
    {
        using Microscope m = new Microscope(SyCop3);
        MTBCtrlChangerREO changer = m.Get<MTBCtrlChangerREO>("MTBChanger");
        Assert.False(changer.SetPosition(0, Async, 0));
        Assert.False(changer.SetPosition(5, Async, 0));
        Assert.False(changer.SetPosition(1, Async, 0));
        Assert.True(changer.SetPosition(2, Async, 0));
        // queued in order: only the accepted move was sent
        Assert.True(Microscope.WaitFor(() => Sets(m.Node(0x22), 0, 9) != ""));
        Assert.Equal("02", Sets(m.Node(0x22), 0, 9));
    }

    [Fact]
    public void RelativePositionAddsToTargetAndWraps()
    {
        using Microscope m = new Microscope(SyCop3);
        MTBCtrlChangerREO changer = m.Get<MTBCtrlChangerREO>("MTBChanger");
        Assert.True(changer.SetPosition(-2, MTBCmdSetModes.Relative, 0));  // current 1 - 2 -> 3
        Assert.True(changer.SetPosition(3, MTBCmdSetModes.Relative, 0));   // target 3 + 3 -> 2
        Assert.True(changer.SetPosition(2, MTBCmdSetModes.Relative, 0));   // target 2 + 2 -> 4
        Assert.True(Microscope.WaitFor(() => Sets(m.Node(0x22), 0, 9) == "03 02 04"));
    }

    [Fact]
    public void ErrorCompletionReportsPositionNotReached()
    {
        using Microscope m = new Microscope(SyCop3);
        MTBCtrlChangerREO changer = m.Get<MTBCtrlChangerREO>("MTBChanger");
        m.Node(0x22).Handler = msg => msg.CmdClass == 0x19 ? new byte[] { 5 } : null;
        MTBExceptionCode? code = null;
        changer.MTBError += (c, text) => code = c;
        Assert.True(changer.SetPosition(3, Async, 0));
        Assert.True(Microscope.WaitFor(() => code != null && !changer.IsBusy));
        Assert.Equal((MTBExceptionCode)((int)MTBExceptionCode.MTBComponentNotOperational + 21), code);
        Assert.True(changer.SettledEvent.WaitOne(0));
    }

    [Theory]
    [InlineData(0x23, 0xE0, 75)]    // optovar 1.0 x zoom 5 x objective 1.5 x eyepiece 10
    [InlineData(0x22, 0, 62.5)]     // optovar 1.25 x zoom 5 x objective 1.0 x eyepiece 10
    public void PositionSetsMagnificationDownTheChain(int address, int cmd, double expected)
    {
        using Microscope m = new Microscope();
        Assert.Equal(expected, Total(m, () => m.Node(address).Send(7, (short)cmd, 6, new byte[] { 3 })), 6);
    }

    [Fact]
    public void ObjectiveFromManagerAtCurrentPositionSetsMagnification()
    {
        using Microscope m = new Microscope(SyCop3);
        MTBCtrlChanger changer = m.Get<MTBCtrlChanger>("MTBObjectiveChanger");
        // the manager read MaxPosition objectives at init
        Assert.Equal(new[] { 0.63, 1.0, 1.5 }, changer.Elements.Select(e => ((MTBCtrlObjective)e).Magnification));
        // the manager's objective event: descriptor 0x1400, index 0x10 + 32 * (position - 1), ID
        Func<byte, byte[]> objective = ix => new byte[] { 0x14, 0, ix, 0 }.Concat(Encoding.ASCII.GetBytes("REO_OBJ_15")).ToArray();
        Assert.Equal(0, Total(m, () => m.Node(0x20).Send(7, 0xD0, 4, objective(0x10))));
        Assert.Equal(1.5, ((MTBCtrlObjective)changer.Elements[0]).Magnification);
        Assert.Equal(75, Total(m, () => m.Node(0x20).Send(7, 0xD0, 4, objective(0x30))), 6);  // current position 2
    }

    [Fact]
    public void ObjectiveAndReflectorChangersFailWithoutManager()
    {
        using Microscope m = new Microscope(edit: config =>
        {
            XmlNode manager = config.SelectSingleNode("//Component[@ID='MTBMicroscopeManager']");
            manager.ParentNode.RemoveChild(manager);
        });
        Assert.False(m.Get<MTBCtrlComponent>("MTBObjectiveChanger").Initialized);
        Assert.False(m.Get<MTBCtrlComponent>("MTBReflectorChanger").Initialized);
    }

    [Fact]
    public void SDocChangersMapRawPositionsAndMonitorTogether()
    {
        using Microscope m = new Microscope(SyCop3);
        MTBCtrlChangerREO objective = m.Get<MTBCtrlChangerREO>("MTBObjectiveChanger");
        MTBCtrlChangerREO mode = m.Get<MTBCtrlChangerREO>("MTBObservationModeChanger");
        Assert.Equal(new[] { 2, 2 }, new[] { objective.Position, mode.Position });  // raw 5 read at init
        int[] objectives = { 0, 1, 2, 3, 1, 2, 3 }, modes = { 0, 1, 1, 1, 2, 2, 2 };
        for (byte raw = 0; raw <= 6; raw++)
        {
            m.Node(0x23).Send(7, 0xE0, 6, new[] { raw });
            Assert.Equal(new[] { objectives[raw], modes[raw] }, new[] { objective.Position, mode.Position });
        }
        // monitoring started or stopped on one is on the other too
        Assert.True(objective.StartMonitoring("Client"));
        Assert.True(mode.IsMonitoringForClient("Client"));
        Assert.True(mode.StopMonitoring("Client"));
        Assert.False(objective.IsMonitoringForClient("Client"));
    }

    [Fact]
    public void ReflectorFiltersComeFromManager()
    {
        using Microscope m = new Microscope();
        MTBCtrlChangerREO reflector = m.Get<MTBCtrlChangerREO>("MTBReflectorChanger");
        Assert.Equal(new[] { "GFP", "", "Custom", "" }, reflector.Elements.Select(e => e.Name));
        Assert.True(reflector.SetPosition(3, Async, 0));
        Assert.True(Microscope.WaitFor(() => Sets(m.Node(0x21), 0xA1, 9) == "0301"));
    }

    [Fact]
    public void ReflectorEventRereadsFiltersOrEmptiesThem()
    {
        using Microscope m = new Microscope();
        MTBCtrlChanger reflector = m.Get<MTBCtrlChanger>("MTBReflectorChanger");
        m.Node(0x20).Set(0xD0, 0x35, new byte[] { 2 }, new byte[] { 2, 5 });  // GFP now at position 2
        m.Node(0x21).Send(7, 0xA1, 7, new byte[] { 1 }, procId: 2);
        Assert.Equal("", reflector.Elements[1].Name);
        m.Node(0x21).Send(7, 0xA1, 7, new byte[] { 1 });
        Assert.Equal(new[] { "GFP", "GFP", "Custom", "" }, reflector.Elements.Select(e => e.Name));
        m.Node(0x21).Send(7, 0xA1, 7, null);
        Assert.All(reflector.Elements, e => Assert.Equal("REO_Reflector_Empty", e.ID));
    }

    [Theory]
    [InlineData(MTBCmdSetModes.Synchronous)]
    [InlineData(MTBCmdSetModes.NonSynchronous)]
    public void ExposeOpensForTheTimeThenCloses(MTBCmdSetModes mode)
    {
        using Microscope m = new Microscope();
        MTBCtrlShutterREO shutter = m.Get<MTBCtrlShutterREO>("MTBShutter");
        REONode node = m.Node(0x21);
        Stopwatch watch = Stopwatch.StartNew();
        List<long> times = new List<long>();
        // the hardware reports the position and a settled status word; times: open done, close sent
        node.Handler = msg =>
        {
            if (msg.CmdClass == 0x19 && msg.CmdNr == 0xA1 && msg.CmdSubNr == 2)
            {
                node.Send(7, 0xA1, 3, msg.Data);
                shutter.m_BaseREOComponent.ProcessStatus(0x20, true);
                if (msg.Data[0] == 0 && mode == Async)
                    Thread.Sleep(1000);  // a slow open move (longer than a pool thread takes to start)
                lock (times)
                    times.Add(watch.ElapsedMilliseconds);
            }
            return null;
        };
        Assert.True(shutter.Expose(200, mode));
        lock (times)
            Assert.Equal(mode == MTBCmdSetModes.Synchronous, times.Count == 2);
        Assert.True(Microscope.WaitFor(() => Sets(node, 0xA1, 2) == "00 01" && shutter.Position == 2));
        Assert.True(times[1] - times[0] >= 190);
    }

    [Theory]
    [InlineData(true, MTBExceptionCode.MTBNotAllowed, MTBExceptionCode.MTBWrongLockingID)]
    [InlineData(false, MTBExceptionCode.MTBCommandNotAvailable, MTBExceptionCode.MTBCommandNotAvailable)]
    public void ExposeIsRefusedWhenLockedOrNotControllable(bool locked, MTBExceptionCode code, MTBExceptionCode clientCode)
    {
        using Microscope m = new Microscope(edit: config =>
        {
            if (!locked)
                ((XmlElement)config.SelectSingleNode("//Component[@ID='MTBShutter']")).SetAttribute("Accessibility", "0");
        });
        MTBCtrlShutterREO shutter = m.Get<MTBCtrlShutterREO>("MTBShutter");
        if (locked)
            shutter.Lock("Owner");
        Assert.Equal(code, Assert.Throws<MTBException>(() => shutter.Expose(10, Async)).Code);
        Assert.Equal(code, Assert.Throws<MTBException>(() => shutter.Expose(10, Async, 100)).Code);
        Assert.Equal(clientCode, Assert.Throws<MTBException>(() => shutter.Expose("Other", 10, Async)).Code);
        Assert.Equal(clientCode, Assert.Throws<MTBException>(() => shutter.Expose("Other", 10, Async, 100)).Code);
        Assert.Equal("", Sets(m.Node(0x21), 0xA1, 2));
    }
}
