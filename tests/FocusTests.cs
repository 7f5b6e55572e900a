/*
 * Checks the REO focus on node 0x24: positioning in both modes, the allowed range, continuous
 * moves, stop and speed, limits, the measurement origin and reference calibration. Drive makes the
 * node answer position writes with moving and arrival events, and tests compare the writes it
 * received as hex sub-number and data. The SyCop3 configuration scales limit and origin values and
 * moves with another command than REOMicroscope.xml.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml;
using REOBus;
using Xunit;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl;

public class FocusTests
{
    static MTBCtrlFocusREO Focus(Microscope m)
    {
        return m.Get<MTBCtrlFocusREO>("MTBFocus");
    }

    static byte[] Int(int value)
    {
        // Most significant byte first: 60000 gives 00 00 EA 60.
        return MTBTool.ConvertCan29Data(value);
    }

    // the drive: on a position write it reports moving and, unless it hangs, arrives; a stop halts it
    static void Drive(REONode node, bool hang = false, byte limit = 2)
    {
        // Limit status read after calibration's high-end move: 2 is the upper hardware limit and 1
        // the lower.
        node.Set(0xB0, 3, null, new[] { limit });
        node.Handler = msg =>
        {
            // A position write reports moving; unless hanging, it stores the target in register 6,
            // reports it and reports stopped.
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
            // A stop, sub 12 (0x0C), reports stopped.
            if (msg.CmdClass == 0x19 && msg.CmdSubNr == 12)
                node.Send(7, 0xB0, 1, new byte[] { 0 });
            return null;
        };
    }

    [Fact]
    public void SyncSetPositionSendsSpeedAndPosition()
    {
        using (Microscope m = new Microscope())
        {
            MTBCtrlFocusREO focus = Focus(m);
            List<int> targets = new List<int>();
            focus.TargetPositionChanged += targets.Add;
            // without the node's events it times out
            Assert.False(focus.SetPositionCmd(70000, Microscope.Sync, 100));
            Drive(m.Node(0x24));
            Assert.True(focus.SetPositionCmd(60000, Microscope.Sync, 1000));
            // Each move writes speed 0x32 before the target: 0x00011170 = 70000 and 0x0000EA60 =
            // 60000.
            Assert.Equal("4:32 9:00011170 4:32 9:0000EA60", m.Got(0x24, 0x19, 0xB0));
            // TargetPositionChanged is raised for the timed-out move too.
            Assert.Equal(new[] { 70000, 60000 }, targets);
            Assert.Equal(60000, focus.Position);
        }
    }

    [Fact]
    public void AsyncSetPositionSettlesOnAnswerUnlessMoving()
    {
        using (Microscope m = new Microscope())
        {
            MTBCtrlFocusREO focus = Focus(m);
            REONode node = m.Node(0x24);
            // With no handler there is no moving report, so the write's answer alone settles the
            // focus.
            Assert.True(focus.SetPositionCmd(70000, Microscope.Async, 0));
            Assert.True(focus.SettledEvent.WaitOne(5000));
            Assert.True(Microscope.WaitFor(() => !focus.IsBusy));
            Drive(node, hang: true);
            // A hanging drive reports moving, so only the later position and stopped events settle
            // it.
            focus.SetPositionCmd(80000, Microscope.Async, 0);
            Assert.False(focus.SettledEvent.WaitOne(400));
            node.Send(7, 0xB0, 6, Int(80000));
            node.Send(7, 0xB0, 1, new byte[] { 0 });
            Assert.True(focus.SettledEvent.WaitOne(0));
            Assert.Equal(80000, focus.Position);
        }
    }

    [Fact]
    public void PositionOutOfTheADRangeIsRefusedAndLeavesTheFocusIdle()
    {
        using (Microscope m = new Microscope())
        {
            // Both lie just outside 0 to 100000: refused, with no write and the focus idle.
            Assert.False(Focus(m).SetPositionCmd(-1, Microscope.Sync, 100));
            Assert.False(Focus(m).SetPositionCmd(100001, Microscope.Sync, 100));
            Assert.False(Focus(m).IsBusy);
            Assert.True(Focus(m).SettledEvent.WaitOne(0));
            Assert.Equal("", m.Got(0x24, 0x19, 0xB0));
        }
    }

    [Theory]
    [InlineData("REOMicroscope.xml", "F:FFFB")]
    [InlineData(Microscope.SyCop3, "B:FB00")]
    public void MoveDependsOnVersionAndWaitsForState0Or4(string file, string sent)
    {
        using (Microscope m = new Microscope(file))
        {
            REONode node = m.Node(0x24);
            // Running state 1 holds the move; state 4 releases it.
            node.Send(7, 0xB0, 0x0A, new byte[] { 1 });
            Assert.True(Focus(m).MoveCmd(-5));
            Thread.Sleep(200);
            Assert.Equal("", m.Got(0x24, 0x19, 0xB0));
            node.Send(7, 0xB0, 0x0A, new byte[] { 4 });
            // REOMicroscope.xml writes -5 as the 16-bit FFFB on sub 0x0F, SyCop3 as byte FB and 00
            // on sub 0x0B.
            Assert.True(Microscope.WaitFor(() => m.Got(0x24, 0x19, 0xB0) == sent));
        }
    }

    [Theory]
    [InlineData("Axis", true, "C: 4:46 4:46 9:0000EA60")]
    [InlineData("None", false, "")]
    public void StopAndSpeedOnlyForAnAxisWhichMovesAtTheClientsSpeed(string motorization, bool done, string sent)
    {
        using (Microscope m = new Microscope(edit: c =>
            ((XmlElement)c.SelectSingleNode("//Component[@ID='MTBFocus']")).SetAttribute("Motorization", motorization)))
        {
            MTBCtrlFocusREO focus = Focus(m);
            REONode node = m.Node(0x24);
            node.Set(0xB0, 5, null, new byte[] { 33 });
            node.Set(0xB0, 6, null, Int(1234));
            Assert.Equal(33, focus.ReadContinualSpeed());
            // Speed is read with either motorization, position only with Axis, or ReadPosition
            // gives -1.
            Assert.Equal(done ? 1234 : -1, focus.ReadPosition());
            Assert.Equal(done, focus.StopCmd());
            Assert.Equal(done, focus.SetContinualSpeed(70));
            // With Axis, stop writes sub 0x0C without data and the speed 70 (0x46) is written, and
            // the move repeats 0x46 instead of 0x32; with None nothing is sent.
            Assert.Equal(done, focus.SetPositionCmd(60000, Microscope.Async, 0));
            // The pause lets stray writes arrive, since for None the empty string holds from the
            // start.
            Thread.Sleep(100);
            Assert.True(Microscope.WaitFor(() => m.Got(0x24, 0x19, 0xB0) == sent));
        }
    }

    [Fact]
    public void LimitStatusReportsTransitionsOnce()
    {
        using (Microscope m = new Microscope())
        {
            MTBCtrlFocusREO focus = Focus(m);
            List<string> seen = new List<string>();
            focus.HWLimitReached += (on, limit) => seen.Add("HW " + on + " " + limit);
            focus.SWLimitReached += (on, limit) => seen.Add("SW " + on + " " + limit);
            // Bit 1 is the lower hardware limit, 2 the upper, 4 the upper software limit; a change
            // reports only what it leaves or reaches.
            foreach (byte status in new byte[] { 1, 1, 2, 4, 0 })
                m.Node(0x24).Send(7, 0xB0, 3, new[] { status });
            Assert.Equal(new[] { "HW True LOWER", "HW True UPPER", "HW False UPPER", "SW True UPPER", "SW False UPPER" }, seen);
        }
    }

    [Theory]
    [InlineData("REOMicroscope.xml", 28935)]
    [InlineData(Microscope.SyCop3, 10000)]
    public void LimitOriginPositionEventsScaledBeforeV3(string file, int expected)
    {
        using (Microscope m = new Microscope(file))
        {
            MTBCtrlFocusREO focus = Focus(m);
            List<string> seen = new List<string>();
            focus.SWLimitEnabled += (upper, on) => seen.Add("enabled " + on);
            focus.SWLimitChanged += (upper, limit) => seen.Add("limit " + limit);
            focus.MeasurementOriginChanged += o => seen.Add("origin " + o);
            focus.MeasurementPositionChanged += p => seen.Add("at " + p);
            // SyCop3 scales limit and origin by 1 / 2.8935, turning 28935 into 10000, but not the
            // position 60000.
            m.Node(0x24).Send(7, 0xB0, 21, new byte[] { 0 }.Concat(Int(28935)).ToArray());
            m.Node(0x24).Send(7, 0xB0, 28, Int(28935));
            m.Node(0x24).Send(7, 0xB0, 6, Int(60000));
            // Each origin change reports the measurement position from 50000: 21065 or 40000, then
            // 31065 or 50000 for 60000.
            Assert.Equal(new[] { "enabled False", "limit " + expected, "origin " + expected,
                "at " + (50000 - expected), "at " + (60000 - expected) }, seen);
        }
    }

    [Theory]
    [InlineData("REOMicroscope.xml", "000001F4")]
    [InlineData(Microscope.SyCop3, "000005A7")]   // before version 3 in units of 1 / 2.8935: 500 -> 1447, 289 -> 100
    public void LowerSWLimitWrittenEnabledAndRead(string file, string written)
    {
        using (Microscope m = new Microscope(file))
        {
            MTBCtrlFocusREO focus = Focus(m);
            // The upper limit can be neither set nor enabled.
            Assert.False(focus.SetSWLimit(true, 500));
            Assert.False(focus.EnableSWLimit(true, true));
            // SyCop3 writes 500 × 2.8935 = 1446.75, rounded to 1447 = 5A7.
            Assert.True(focus.SetSWLimit(false, 500));
            Assert.True(focus.EnableSWLimit(false, false));
            Assert.True(Microscope.WaitFor(() => m.Got(0x24, 0x19, 0xB0) == "14:01" + written + " 14:02" + written + " 14:00"));
            // Limits come back as read from the node, lower 100, not the 500 written.
            Assert.Equal(100, focus.GetSWLimit(false));
            Assert.Equal(100000, focus.GetSWLimit(true));
            Assert.True(focus.IsSWLimitEnabled(false));
            Assert.False(focus.IsSWLimitEnabled(true));
            // Five zero bytes on sub 21 disable the lower limit.
            m.Node(0x24).Set(0xB0, 21, null, new byte[5]);
            Assert.False(focus.IsSWLimitEnabled(false));
        }
    }

    [Fact]
    public void MeasurementPositionAndOrigin()
    {
        using (Microscope m = new Microscope())
        {
            MTBCtrlFocusREO focus = Focus(m);
            List<string> seen = new List<string>();
            focus.MeasurementOriginChanged += o => seen.Add("origin " + o);
            focus.MeasurementPositionChanged += p => seen.Add("at " + p);
            // From 50000, measurement position 2000 gives origin 48000; origin 45000 gives
            // position 5000.
            Assert.True(focus.SetMeasurementPosition(2000));
            Assert.True(focus.SetMeasurementOrigin(45000));
            Assert.Equal(new[] { "origin 48000", "at 2000", "origin 45000", "at 5000" }, seen);
            // not monitored: the position is read
            focus.StopMonitoring("MainCtrl");
            m.Node(0x24).Set(0xB0, 6, null, Int(60000));
            Assert.True(focus.SetMeasurementPosition(2000));
            // The origin follows the read position: 60000 - 2000 = 58000.
            Assert.Equal(58000, focus.MeasurementOrigin);
        }
    }

    [Theory]
    [InlineData("REOMicroscope.xml", Microscope.Sync)]
    [InlineData("REOMicroscope.xml", Microscope.Async)]
    [InlineData(Microscope.SyCop3, Microscope.Sync)]
    public void ReferenceCalibrationSequence(string file, MTBCmdSetModes mode)
    {
        using (Microscope m = new Microscope(file))
        {
            MTBCtrlFocusREO focus = Focus(m);
            ConcurrentQueue<MTBCalibrationModes> events = new ConcurrentQueue<MTBCalibrationModes>();
            focus.CalibrationChanged += events.Enqueue;
            Drive(m.Node(0x24));
            // Drive's default limit 2 lets the calibration succeed at the high end.
            Assert.True(focus.Calibrate(MTBCalibrationModes.Reference, mode, 5000));
            Assert.True(Microscope.WaitFor(() => !focus.IsBusy));
            Assert.Equal(new[] { MTBCalibrationModes.Calibrating, MTBCalibrationModes.Reference }, events);
            // high end (100000), back (98000) and forth slowly, zero-move distance (1000 in both), speed back
            Assert.Equal("7:00000000 4:64 9:000186A0 4:0A 9:00017ED0 4:0A 9:000186A0 7:00000000 4:64 9:000003E8 4:32", m.Got(0x24, 0x19, 0xB0));
        }
    }

    [Theory]
    [InlineData(1, false, 5000, "")]    // at the lower limit, not the upper
    [InlineData(2, true, 200, "C: ")]
    public void SyncCalibrationStopsOffHighEndOrByWatchdog(byte limit, bool hang, int timeout, string stop)
    {
        using (Microscope m = new Microscope())
        {
            Drive(m.Node(0x24), hang, limit);
            // Limit 1 fails without a stop write; a hang ends by watchdog with stop "C: " after
            // 200 ms; both restore speed 0x32.
            Assert.False(Focus(m).Calibrate(MTBCalibrationModes.Reference, Microscope.Sync, timeout));
            Assert.Equal("7:00000000 4:64 9:000186A0 " + stop + "4:32", m.Got(0x24, 0x19, 0xB0));
            Assert.False(Focus(m).IsBusy);
        }
    }

    [Fact]
    public void StopEndsCalibrationSecondRefusedAbortWrites7()
    {
        using (Microscope m = new Microscope())
        {
            MTBCtrlFocusREO focus = Focus(m);
            ConcurrentQueue<MTBCalibrationModes> events = new ConcurrentQueue<MTBCalibrationModes>();
            focus.CalibrationChanged += events.Enqueue;
            Drive(m.Node(0x24), hang: true);
            Assert.True(focus.Calibrate(MTBCalibrationModes.Reference, Microscope.Async, 0));
            Assert.True(Microscope.WaitFor(() => m.Got(0x24, 0x19, 0xB0).EndsWith("9:000186A0")));
            // A second calibration is refused while one runs.
            Assert.False(focus.Calibrate(MTBCalibrationModes.Reference, Microscope.Async, 0));
            Assert.True(focus.StopCmd());
            Assert.True(Microscope.WaitFor(() => !focus.IsBusy));
            // a later move at the client's speed, not the calibration's
            Assert.True(focus.SetPositionCmd(60000, Microscope.Async, 0));
            // Stop writes "C:" and restores 0x32, and the later move uses the client's 0x32, not
            // calibration's 0x64.
            Assert.True(Microscope.WaitFor(() => m.Got(0x24, 0x19, 0xB0) == "7:00000000 4:64 9:000186A0 C: 4:32 4:32 9:0000EA60"));
            Assert.True(focus.Calibrate(MTBCalibrationModes.Abort, Microscope.Async, 0));
            Assert.True(Microscope.WaitFor(() => m.Got(0x24, 0x19, 0xB0).EndsWith("9:0000EA60 7:00000000")));
            // The stop is reported as Abort, and the explicit Abort, writing sub 7 with zero, adds
            // another.
            Assert.Equal(new[] { MTBCalibrationModes.Calibrating, MTBCalibrationModes.Abort, MTBCalibrationModes.Abort }, events);
        }
    }
}
