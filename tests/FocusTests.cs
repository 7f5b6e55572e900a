using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml;
using REOBus;
using Xunit;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl;
using static ZENLELIO.MTB.Api.MTBCalibrationModes;
using static ZENLELIO.MTB.Api.MTBCmdSetModes;

public class FocusTests
{
    const string V2 = "REOMicroscopeSyCop3.xml";

    static MTBCtrlFocusREO Focus(Microscope m) => m.Get<MTBCtrlFocusREO>("MTBFocus");

    static byte[] Int(int value) => MTBTool.ConvertCan29Data(value);

    // the focus' writes as "sub:data", 4 bytes as int, 1 as number, else hex
    static string Writes(REONode node)
    {
        lock (node.Received)
            return string.Join(",", node.Received.Where(r => r.CmdClass == 0x19 && r.CmdNr == 0xB0).Select(r => r.CmdSubNr + ":" +
                (r.Data == null ? "" : r.Data.Length == 4 ? MTBTool.ConvertCan29Long(r.Data).ToString() :
                r.Data.Length == 1 ? r.Data[0].ToString() : Convert.ToHexString(r.Data))));
    }

    // the drive: on a position write it reports moving and, unless it hangs, arrives; a stop halts it
    static void Drive(REONode node, bool hang = false, byte limit = 1)
    {
        node.Set(0xB0, 3, null, new[] { limit });
        node.Handler = msg =>
        {
            if (msg.CmdClass == 0x19 && msg.CmdSubNr == 9)
            {
                node.Send(7, 0xB0, 1, new byte[] { 1 });
                if (!hang)
                {
                    node.Set(0xB0, 6, null, msg.Data);
                    node.Send(7, 0xB0, 6, msg.Data);
                    node.Send(7, 0xB0, 1, new byte[] { 0 });
                }
            }
            if (msg.CmdClass == 0x19 && msg.CmdSubNr == 12)
                node.Send(7, 0xB0, 1, new byte[] { 0 });
            return null;
        };
    }

    [Fact]
    public void SyncSetPositionSendsSpeedAndPosition()
    {
        using (var m = new Microscope())
        {
            var focus = Focus(m);
            var targets = new List<int>();
            focus.TargetPositionChanged += targets.Add;
            // without the node's events it times out
            Assert.False(focus.SetPositionCmd(70000, Synchronous, 100));
            Drive(m.Node(0x24));
            Assert.True(focus.SetPositionCmd(60000, Synchronous, 1000));
            Assert.Equal("4:50,9:70000,4:50,9:60000", Writes(m.Node(0x24)));
            Assert.Equal(new[] { 70000, 60000 }, targets);
            Assert.Equal(60000, focus.Position);
        }
    }

    [Fact]
    public void AsyncSetPositionSettlesOnAnswerUnlessMoving()
    {
        using (var m = new Microscope())
        {
            var focus = Focus(m);
            var node = m.Node(0x24);
            Assert.True(focus.SetPositionCmd(70000, NonSynchronous, 0));
            Assert.True(focus.SettledEvent.WaitOne(5000));
            Assert.True(Microscope.WaitFor(() => !focus.IsBusy));
            Drive(node, hang: true);
            focus.SetPositionCmd(80000, NonSynchronous, 0);
            Assert.False(focus.SettledEvent.WaitOne(400));
            node.Send(7, 0xB0, 6, Int(80000));
            node.Send(7, 0xB0, 1, new byte[] { 0 });
            Assert.True(focus.SettledEvent.WaitOne(0));
            Assert.Equal(80000, focus.Position);
        }
    }

    [Fact]
    public void PositionOutOfTheADRangeIsRefused()
    {
        using (var m = new Microscope())
        {
            Assert.False(Focus(m).SetPositionCmd(-1, Synchronous, 100));
            Assert.False(Focus(m).SetPositionCmd(100001, Synchronous, 100));
            Assert.Equal("", Writes(m.Node(0x24)));
        }
    }

    [Theory]
    [InlineData("REOMicroscope.xml", "15:FFFB")]
    [InlineData(V2, "11:FB00")]
    public void MoveDependsOnVersionAndWaitsForState0Or4(string file, string sent)
    {
        using (var m = new Microscope(file))
        {
            var node = m.Node(0x24);
            node.Send(7, 0xB0, 0x0A, new byte[] { 1 });
            Assert.True(Focus(m).MoveCmd(-5));
            Thread.Sleep(200);
            Assert.Equal("", Writes(node));
            node.Send(7, 0xB0, 0x0A, new byte[] { 4 });
            Assert.True(Microscope.WaitFor(() => Writes(node) == sent));
        }
    }

    [Theory]
    [InlineData("Axis", true, "12:,4:70")]
    [InlineData("None", false, "")]
    public void StopAndSpeedOnlyForAnAxis(string motorization, bool done, string sent)
    {
        using (var m = new Microscope(edit: c =>
            ((XmlElement)c.SelectSingleNode("//Component[@ID='MTBFocus']")).SetAttribute("Motorization", motorization)))
        {
            var focus = Focus(m);
            var node = m.Node(0x24);
            node.Set(0xB0, 5, null, new byte[] { 33 });
            node.Set(0xB0, 6, null, Int(1234));
            Assert.Equal(33, focus.ReadContinualSpeed());
            Assert.Equal(done ? 1234 : -1, focus.ReadPosition());
            Assert.Equal(done, focus.StopCmd());
            Assert.Equal(done, focus.SetContinualSpeedCmd(70));
            Thread.Sleep(100);
            Assert.True(Microscope.WaitFor(() => Writes(node) == sent));
        }
    }

    [Fact]
    public void LimitStatusReportsTransitionsOnce()
    {
        using (var m = new Microscope())
        {
            var focus = Focus(m);
            var seen = new List<string>();
            focus.HWLimitReached += (on, limit) => seen.Add("HW " + on + " " + limit);
            focus.SWLimitReached += (on, limit) => seen.Add("SW " + on + " " + limit);
            foreach (byte status in new byte[] { 1, 1, 2, 4, 0 })
                m.Node(0x24).Send(7, 0xB0, 3, new[] { status });
            Assert.Equal(new[] { "HW True LOWER", "HW True UPPER", "HW False UPPER", "SW True UPPER", "SW False UPPER" }, seen);
        }
    }

    [Theory]
    [InlineData("REOMicroscope.xml", 28935)]
    [InlineData(V2, 10000)]
    public void LimitOriginPositionEventsScaledBeforeV3(string file, int expected)
    {
        using (var m = new Microscope(file))
        {
            var focus = Focus(m);
            var seen = new List<string>();
            focus.SWLimitEnabled += (upper, on) => seen.Add("enabled " + on);
            focus.SWLimitChanged += (upper, limit) => seen.Add("limit " + limit);
            focus.MeasurementOriginChanged += o => seen.Add("origin " + o);
            focus.MeasurementPositionChanged += p => seen.Add("at " + p);
            m.Node(0x24).Send(7, 0xB0, 21, new byte[] { 0 }.Concat(Int(28935)).ToArray());
            m.Node(0x24).Send(7, 0xB0, 28, Int(28935));
            m.Node(0x24).Send(7, 0xB0, 6, Int(60000));
            Assert.Equal(new[] { "enabled False", "limit " + expected, "origin " + expected,
                "at " + (50000 - expected), "at " + (60000 - expected) }, seen);
        }
    }

    [Fact]
    public void LowerSWLimitWrittenEnabledAndRead()
    {
        using (var m = new Microscope())
        {
            var focus = Focus(m);
            Assert.False(focus.SetSWLimit(true, 500));
            Assert.False(focus.EnableSWLimit(true, true));
            Assert.True(focus.SetSWLimit(false, 500));
            Assert.True(focus.EnableSWLimit(false, false));
            Assert.True(Microscope.WaitFor(() => Writes(m.Node(0x24)) == "20:1,20:2,20:0"));
            Assert.Equal(100, focus.GetSWLimit(false));
            Assert.Equal(100000, focus.GetSWLimit(true));
            Assert.True(focus.IsSWLimitEnabled(false));
            Assert.False(focus.IsSWLimitEnabled(true));
            m.Node(0x24).Set(0xB0, 21, null, new byte[5]);
            Assert.False(focus.IsSWLimitEnabled(false));
        }
    }

    [Fact]
    public void MeasurementPositionAndOrigin()
    {
        using (var m = new Microscope())
        {
            var focus = Focus(m);
            var seen = new List<string>();
            focus.MeasurementOriginChanged += o => seen.Add("origin " + o);
            focus.MeasurementPositionChanged += p => seen.Add("at " + p);
            Assert.True(focus.SetMeasurementPosition(2000));
            Assert.True(focus.SetMeasurementOrigin(45000));
            Assert.Equal(new[] { "origin 48000", "at 2000", "origin 45000", "at 5000" }, seen);
            // not monitored: the position is read
            focus.StopMonitoring("MainCtrl");
            m.Node(0x24).Set(0xB0, 6, null, Int(60000));
            Assert.True(focus.SetMeasurementPosition(2000));
            Assert.Equal(58000, focus.MeasurementOrigin);
        }
    }

    [Theory]
    [InlineData("REOMicroscope.xml", Synchronous)]
    [InlineData("REOMicroscope.xml", NonSynchronous)]
    [InlineData(V2, Synchronous)]
    public void ReferenceCalibrationSequence(string file, MTBCmdSetModes mode)
    {
        using (var m = new Microscope(file))
        {
            var focus = Focus(m);
            var node = m.Node(0x24);
            var events = new ConcurrentQueue<MTBCalibrationModes>();
            focus.CalibrationChanged += events.Enqueue;
            Drive(node);
            Assert.True(focus.Calibrate(Reference, mode, 5000));
            Assert.True(Microscope.WaitFor(() => !focus.IsBusy));
            Assert.Equal(new[] { Calibrating, Reference }, events);
            // high end, back and forth slowly, zero-move distance (1000 in both), speed back
            Assert.Equal("7:0,4:100,9:100000,4:10,9:98000,4:10,9:100000,7:0,4:100,9:1000,4:50", Writes(node));
        }
    }

    [Theory]
    [InlineData(0, false, 5000, "")]
    [InlineData(1, true, 200, "12:,")]
    public void SyncCalibrationStopsOffHighEndOrByWatchdog(byte limit, bool hang, int timeout, string stop)
    {
        using (var m = new Microscope())
        {
            Drive(m.Node(0x24), hang, limit);
            Assert.False(Focus(m).Calibrate(Reference, Synchronous, timeout));
            Assert.Equal("7:0,4:100,9:100000," + stop + "4:50", Writes(m.Node(0x24)));
            Assert.False(Focus(m).IsBusy);
        }
    }

    [Fact]
    public void StopEndsCalibrationSecondRefusedAbortWrites7()
    {
        using (var m = new Microscope())
        {
            var focus = Focus(m);
            var node = m.Node(0x24);
            var events = new ConcurrentQueue<MTBCalibrationModes>();
            focus.CalibrationChanged += events.Enqueue;
            Drive(node, hang: true);
            Assert.True(focus.Calibrate(Reference, NonSynchronous, 0));
            Assert.True(Microscope.WaitFor(() => Writes(node).EndsWith("9:100000")));
            Assert.False(focus.Calibrate(Reference, NonSynchronous, 0));
            Assert.True(focus.StopCmd());
            Assert.True(Microscope.WaitFor(() => !focus.IsBusy));
            Assert.Equal("7:0,4:100,9:100000,12:,4:50", Writes(node));
            Assert.True(focus.Calibrate(Abort, NonSynchronous, 0));
            Assert.True(Microscope.WaitFor(() => Writes(node).EndsWith("4:50,7:0")));
            Assert.Equal(new[] { Calibrating, Abort }, events);
        }
    }
}
