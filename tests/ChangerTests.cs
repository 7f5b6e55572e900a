/*
 * Checks changers, the shutter and magnification against simulated nodes. Each test builds a
 * Microscope from a configuration, which may be edited before it loads, and takes a component by
 * ID. It makes a node act as hardware through Handler and Send, then compares what the node
 * received, via Got, with strings of writes: hex sub-number, colon, hex data, space-separated
 * ("9:02" is sub 9 with data 02). Asynchronous effects are awaited with Microscope.WaitFor.
 */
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
    /// <summary>
    /// Returns the last total the eyepiece reported while change ran, or 0 if it reported none; the
    /// event must be raised inside change, as total is read as soon as change returns.
    /// </summary>
    static double Total(Microscope m, Action change)
    {
        double total = 0;
        m.Get<MTBCtrlEyepiece>("MTBEyepiece").TotalMagnificationChanged += t => total = t;
        change();
        return total;
    }

    /// <summary>
    /// Rows give configuration, changer ID, node address, command number, the sub-number positions
    /// are written on and the one they are reported on.
    /// </summary>
    [Theory]
    [InlineData(Microscope.SyCop3, "MTBChanger", 0x22, 0x00, 9, 6)]
    [InlineData("REOMicroscope.xml", "MTBPhotoIntermediateTubeChanger", 0x28, 0xA1, 9, 6)]
    [InlineData("REOMicroscope.xml", "MTBLEDIntermediateTubeChanger", 0x27, 0xC3, 0, 4)]
    public void SetPositionMovesAndSettles(string file, string id, int address, int cmd, int setSub, int readSub)
    {
        using (Microscope m = new Microscope(file))
        {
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
            Assert.True(changer.SetPosition(2, Microscope.Async, 0));
            // Needs both the write of target 2 ("9:02" in the first row, "0:02" in the last) and
            // the reported 0, which keeps the changer busy.
            Assert.True(Microscope.WaitFor(() => m.Got(address, 0x19, cmd, setSub) == setSub + ":02" && changer.Position == 0));
            Assert.True(changer.IsBusy);
            // Reporting the target ends the move with Settled(2), and a later 0 with no
            // SetPosition makes it busy again.
            node.Send(7, (short)cmd, (short)readSub, new byte[] { 2 });
            Assert.False(changer.IsBusy);
            Assert.Equal(2, settled);
            node.Send(7, (short)cmd, (short)readSub, new byte[] { 0 });  // moved by hand
            Assert.True(changer.IsBusy);
        }
    }

    [Fact]
    public void RefusedMoveLeavesChangerIdleAndALaterMoveSettles()
    {
        using (Microscope m = new Microscope(Microscope.SyCop3))
        {
            MTBCtrlChangerREO changer = m.Get<MTBCtrlChangerREO>("MTBChanger");
            REONode node = m.Node(0x22);
            // 0 and 5 lie outside the accepted positions and 1 is the current one (the relative
            // test counts from it), so each call returns false and sends nothing.
            Assert.False(changer.SetPosition(0, Microscope.Async, 0));
            Assert.False(changer.SetPosition(5, Microscope.Async, 0));
            Assert.False(changer.SetPosition(1, Microscope.Async, 0));
            Assert.False(changer.IsBusy);
            Assert.True(changer.SettledEvent.WaitOne(0));
            // the hardware reports its status word: settled (bit 5)
            node.Handler = msg =>
            {
                if (msg.CmdClass == 0x19)
                    node.Send(7, 0, 0x0A, new byte[] { 0x20 });
                return null;
            };
            // Sync returns true only once the settled status arrives within 1000 ms; the node then
            // holds just this one write.
            Assert.True(changer.SetPosition(2, Microscope.Sync, 1000));
            Assert.Equal("9:02", m.Got(0x22, 0x19, 0, 9));
        }
    }

    [Fact]
    public void RelativePositionAddsToTargetAndWraps()
    {
        using (Microscope m = new Microscope(Microscope.SyCop3))
        {
            MTBCtrlChangerREO changer = m.Get<MTBCtrlChangerREO>("MTBChanger");
            // Steps add to the pending target, not the reported position, and wrap within 1 to 4:
            // -1 becomes 3 and 6 becomes 2.
            Assert.True(changer.SetPosition(-2, MTBCmdSetModes.Relative, 0));  // current 1 - 2 -> 3
            Assert.True(changer.SetPosition(3, MTBCmdSetModes.Relative, 0));   // target 3 + 3 -> 2
            Assert.True(changer.SetPosition(2, MTBCmdSetModes.Relative, 0));   // target 2 + 2 -> 4
            Assert.True(Microscope.WaitFor(() => m.Got(0x22, 0x19, 0, 9) == "9:03 9:02 9:04"));
        }
    }

    [Fact]
    public void ErrorCompletionReportsPositionNotReached()
    {
        using (Microscope m = new Microscope(Microscope.SyCop3))
        {
            MTBCtrlChangerREO changer = m.Get<MTBCtrlChangerREO>("MTBChanger");
            // Every write is answered with data 5 and no position is ever reported, so only that
            // answer ends the move.
            m.Node(0x22).Handler = msg => msg.CmdClass == 0x19 ? new byte[] { 5 } : null;
            MTBExceptionCode? code = null;
            changer.MTBError += (c, text) => code = c;
            Assert.True(changer.SetPosition(3, Microscope.Async, 0));
            Assert.True(Microscope.WaitFor(() => code != null && !changer.IsBusy));
            // The error arrives through MTBError after SetPosition returned true, and the changer
            // is left idle with SettledEvent set.
            Assert.Equal((MTBExceptionCode)((int)MTBExceptionCode.MTBComponentNotOperational + 21), code);
            Assert.True(changer.SettledEvent.WaitOne(0));
        }
    }

    [Theory]
    [InlineData(0x23, 0xE0, 75)]    // optovar 1.0 x zoom 5 x objective 1.5 x eyepiece 10
    [InlineData(0x22, 0, 62.5)]     // optovar 1.25 x zoom 5 x objective 1.0 x eyepiece 10
    public void PositionSetsMagnificationDownTheChain(int address, int cmd, double expected)
    {
        // Position 3 reported by the given node must reach the eyepiece total, compared to six
        // decimal places.
        using (Microscope m = new Microscope())
        {
            Assert.Equal(expected, Total(m, () => m.Node(address).Send(7, (short)cmd, 6, new byte[] { 3 })), 6);
        }
    }

    [Fact]
    public void ObjectiveFromManagerAtCurrentPositionSetsMagnification()
    {
        using (Microscope m = new Microscope(Microscope.SyCop3))
        {
            // the manager's objective event: descriptor 0x1400, index 0x10 + 32 * (position - 1), ID
            Func<byte, byte[]> objective = ix => new byte[] { 0x14, 0, ix, 0 }.Concat(Encoding.ASCII.GetBytes("REO_OBJ_15")).ToArray();
            // An objective at a position other than the current one changes no magnification, so
            // Total gives 0.
            Assert.Equal(0, Total(m, () => m.Node(0x20).Send(7, 0xD0, 4, objective(0x10))));
            Assert.Equal(75, Total(m, () => m.Node(0x20).Send(7, 0xD0, 4, objective(0x30))), 6);  // current position 2
        }
    }

    [Fact]
    public void ObjectiveAndReflectorChangersFailWithoutManager()
    {
        using (Microscope m = new Microscope(edit: config =>
        {
            // With the manager's element removed before loading, both changers stay uninitialised.
            XmlNode manager = config.SelectSingleNode("//Component[@ID='MTBMicroscopeManager']");
            manager.ParentNode.RemoveChild(manager);
        }))
        {
            Assert.False(m.Get<MTBCtrlComponent>("MTBObjectiveChanger").Initialized);
            Assert.False(m.Get<MTBCtrlComponent>("MTBReflectorChanger").Initialized);
        }
    }

    [Fact]
    public void SDocChangersMapRawPositionsAndMonitorTogether()
    {
        using (Microscope m = new Microscope(Microscope.SyCop3))
        {
            MTBCtrlChangerREO objective = m.Get<MTBCtrlChangerREO>("MTBObjectiveChanger");
            MTBCtrlChangerREO mode = m.Get<MTBCtrlChangerREO>("MTBObservationModeChanger");
            Assert.Equal(new[] { 2, 2 }, new[] { objective.Position, mode.Position });  // raw 5 read at init
            // One raw value drives both: raw 1 to 3 are mode 1 with objectives 1 to 3, raw 4 to 6
            // mode 2 with objectives 1 to 3, and raw 0 is 0 for both; raw 5, read at startup,
            // gives 2 and 2.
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
    }

    [Fact]
    public void ObservationModeWithoutMotorReadsItsStoredMode()
    {
        using (Microscope m = new Microscope(Microscope.SyCop3, config =>
            ((XmlElement)config.SelectSingleNode("//Component[@ID='MTBObservationModeChanger']")).SetAttribute("Motorization", "None")))
        {
            // Without a motor, ReadPosition gives the mode kept from this event, raw 5 mapping to
            // 2.
            m.Node(0x23).Send(7, 0xE0, 6, new byte[] { 5 });
            Assert.Equal(2, m.Get<MTBCtrlChangerREO>("MTBObservationModeChanger").ReadPosition());
        }
    }

    [Fact]
    public void ReflectorMovesAsSingleSlider()
    {
        using (Microscope m = new Microscope())
        {
            Assert.True(m.Get<MTBCtrlChangerREO>("MTBReflectorChanger").SetPosition(3, Microscope.Async, 0));
            // A single write on sub 9 carries position 03 followed by 01.
            Assert.True(Microscope.WaitFor(() => m.Got(0x21, 0x19, 0xA1, 9) == "9:0301"));
        }
    }

    [Fact]
    public void ReflectorEventRereadsFiltersOrEmptiesThem()
    {
        using (Microscope m = new Microscope())
        {
            MTBCtrlChanger reflector = m.Get<MTBCtrlChanger>("MTBReflectorChanger");
            m.Node(0x20).Set(0xD0, 0x35, new byte[] { 2 }, new byte[] { 2, 5 });  // GFP now at position 2
            // An event from process 2 triggers no reread, so position 2 still has no name; from
            // the default process it rereads all four.
            m.Node(0x21).Send(7, 0xA1, 7, new byte[] { 1 }, procId: 2);
            Assert.Equal("", reflector.Elements[1].Name);
            m.Node(0x21).Send(7, 0xA1, 7, new byte[] { 1 });
            Assert.Equal(new[] { "GFP", "GFP", "Custom", "" }, reflector.Elements.Select(e => e.Name));
            // An event without data empties every element.
            m.Node(0x21).Send(7, 0xA1, 7, null);
            Assert.All(reflector.Elements, e => Assert.Equal("REO_Reflector_Empty", e.ID));
        }
    }

    [Theory]
    [InlineData(Microscope.Sync)]
    [InlineData(Microscope.Async)]
    public void ExposeOpensForTheTimeThenCloses(MTBCmdSetModes mode)
    {
        using (Microscope m = new Microscope())
        {
            MTBCtrlShutterREO shutter = m.Get<MTBCtrlShutterREO>("MTBShutter");
            REONode node = m.Node(0x21);
            Stopwatch watch = Stopwatch.StartNew();
            List<long> times = new List<long>();
            // the hardware reports the position and its status word, settled; times: open done, close sent
            node.Handler = msg =>
            {
                if (msg.CmdClass == 0x19 && msg.CmdNr == 0xA1 && msg.CmdSubNr == 2)
                {
                    node.Send(7, 0xA1, 3, msg.Data);
                    node.Send(7, 0xA1, 0x0A, new byte[] { 0x20 });
                    // In Async mode the opening write (data 0) takes a second, so Expose returns
                    // before the open completes.
                    if (msg.Data[0] == 0 && mode == Microscope.Async)
                        Thread.Sleep(1000);  // a slow open move (longer than a pool thread takes to start)
                    lock (times)
                        times.Add(watch.ElapsedMilliseconds);
                }
                return null;
            };
            Assert.True(shutter.Expose(200, mode, 1500));
            // Sync has both writes answered before Expose returns; Async does not.
            lock (times)
                Assert.Equal(mode == Microscope.Sync, times.Count == 2);
            // Open is written as 00 and close as 01, after which the shutter reports position 2.
            Assert.True(Microscope.WaitFor(() => m.Got(0x21, 0x19, 0xA1, 2) == "2:00 2:01" && shutter.Position == 2));
            // The exposure counts from the end of the open: even after the one-second open, close
            // comes 200 ms later, with 10 ms slack for timer granularity.
            Assert.True(times[1] - times[0] >= 190);
        }
    }

    /// <summary>
    /// A lock held by another owner gives MTBNotAllowed without a client and MTBWrongLockingID for
    /// "Other"; Accessibility 0 gives MTBCommandNotAvailable for every overload.
    /// </summary>
    [Theory]
    [InlineData(true, MTBExceptionCode.MTBNotAllowed, MTBExceptionCode.MTBWrongLockingID)]
    [InlineData(false, MTBExceptionCode.MTBCommandNotAvailable, MTBExceptionCode.MTBCommandNotAvailable)]
    public void ExposeIsRefusedWhenLockedOrNotControllable(bool locked, MTBExceptionCode code, MTBExceptionCode clientCode)
    {
        using (Microscope m = new Microscope(edit: config =>
        {
            if (!locked)
                ((XmlElement)config.SelectSingleNode("//Component[@ID='MTBShutter']")).SetAttribute("Accessibility", "0");
        }))
        {
            MTBCtrlShutterREO shutter = m.Get<MTBCtrlShutterREO>("MTBShutter");
            if (locked)
                shutter.Lock("Owner");
            Assert.Equal(code, Assert.Throws<MTBException>(() => shutter.Expose(10, Microscope.Async)).Code);
            Assert.Equal(code, Assert.Throws<MTBException>(() => shutter.Expose(10, Microscope.Async, 100)).Code);
            Assert.Equal(clientCode, Assert.Throws<MTBException>(() => shutter.Expose("Other", 10, Microscope.Async)).Code);
            Assert.Equal(clientCode, Assert.Throws<MTBException>(() => shutter.Expose("Other", 10, Microscope.Async, 100)).Code);
            // None of the refused calls wrote a position.
            Assert.Equal("", m.Got(0x21, 0x19, 0xA1, 2));
        }
    }
}
