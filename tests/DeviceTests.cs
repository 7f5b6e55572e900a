/*
 * Checks the message device behind REO components: queue order and which commands complete, start
 * conditions held against the running state, synchronous reads, monitoring bytes, node states, the
 * settled status and limit transitions. Most tests use the focus device on node 0x24 and compare
 * what the node received with expected strings. Some feed status words straight into ProcessStatus
 * instead of sending them.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Xml;
using REOBus;
using Xunit;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl;

public class DeviceTests
{
    /// <summary>
    /// Position 500, most significant byte first, seen as 000001F4 in expected strings.
    /// </summary>
    static readonly byte[] Target = { 0, 0, 1, 0xF4 };

    /// <summary>
    /// The cast throws InvalidCastException if the component's device is not an MTBCtrlDeviceREO.
    /// </summary>
    static MTBCtrlDeviceREO Device(Microscope m, string id)
    {
        return (MTBCtrlDeviceREO)m.Get<MTBCtrlComponent>(id).Device;
    }

    [Fact]
    public void QueuedCommandsGoOutInOrderAndAnswersComplete()
    {
        using (Microscope m = new Microscope())
        {
            MTBCtrlDeviceREO device = Device(m, "MTBFocus");
            REONode node = m.Node(0x24);
            // Clears what startup sent, so Got sees only the three commands below.
            lock (node.Received)
                node.Received.Clear();
            List<MsgParams> done = new List<MsgParams>();
            // Completions run off the test thread, hence the lock on done.
            CompletionFuncDelegate complete = p => { lock (done) done.Add(p); };
            Assert.True(device.SendMsg(Microscope.Async, 0x19, 0xB0, 4, new byte[] { 0x32 }, complete, 0));
            Assert.True(device.SendMsg(Microscope.Async, 0x19, 0xB0, 9, Target, complete, 0));
            Assert.True(device.SendMsg(Microscope.Async, 0x1C, 0xB0, 1, new byte[] { 5 }, complete, 0));
            // Class -1 matches any class; the commands leave in queue order: speed 0x32, target
            // 500, then 05 in class 0x1C.
            Assert.True(Microscope.WaitFor(() => m.Got(0x24, -1, 0xB0) == "4:32 9:000001F4 1:05"));
            // OUTPUT_CONTROL gets no completion
            lock (done)
            {
                Assert.Equal(new short[] { 4, 9 }, done.Select(p => p.CmdSubNr));
                Assert.Equal(new byte[] { 0 }, done[1].Answer);
            }
        }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void QueuedCommandWaitsForRunningState(bool monitored)
    {
        using (Microscope m = new Microscope())
        {
            MTBCtrlComponent focus = m.Get<MTBCtrlComponent>("MTBFocus");
            MTBCtrlDeviceREO device = (MTBCtrlDeviceREO)focus.Device;
            REONode node = m.Node(0x24);
            // monitored: the last running state the node sent counts, else the node's register is read
            if (monitored)
                node.Send(7, 0xB0, 0x0A, new byte[] { 0x02 });
            else
            {
                focus.StopMonitoring("MainCtrl");
                node.Set(0xB0, 0x0F, null, new byte[] { 0x02 });
            }
            // The last argument 0x10 is a start condition that running state 0x02 fails, so the
            // target is held, as the empty result after 100 ms shows.
            Assert.True(device.SendMsg(Microscope.Async, 0x19, 0xB0, 9, Target, null, 0, 0x10));
            Thread.Sleep(100);
            Assert.Equal("", m.Got(0x24, 0x19, 0xB0, 9));
            // 0x30 masked with 0x1F is 0x10, the second condition
            if (monitored)
                node.Send(7, 0xB0, 0x0A, new byte[] { 0x30 });
            else
                node.Set(0xB0, 0x0F, null, new byte[] { 0x30 });
            Assert.True(Microscope.WaitFor(() => m.Got(0x24, 0x19, 0xB0, 9) == "9:000001F4"));
        }
    }

    [Fact]
    public void SetMonitoringGoesOutPastHeldQueue()
    {
        using (Microscope m = new Microscope())
        {
            MTBCtrlDeviceREO device = Device(m, "MTBFocus");
            // Running state 0x02 holds a position write even with no explicit start condition.
            device.RunningState = 0x02;
            Assert.True(device.SendMsg(Microscope.Async, 0x19, 0xB0, 9, Target, null, 0));
            // The monitoring command on sub 0x0C still goes out, while the held target never
            // reaches the node.
            Assert.True(device.SendMsg(Microscope.Async, 0x19, 0xB0, 0x0C, new byte[] { 0xFF, 1, 0x10, 1 }, null, 0));
            Assert.Equal("C:FF011001", m.Got(0x24, 0x19, 0xB0));
        }
    }

    [Fact]
    public void SynchronousReadWaitsInCallerAndCompletesWithAnswer()
    {
        using (Microscope m = new Microscope())
        {
            MTBCtrlDeviceREO device = Device(m, "MTBFocus");
            device.RunningState = 0x02;
            MsgParams read = null;
            bool sent = false;
            Thread call = new Thread(() => sent = device.SendMsg(Microscope.Sync, 0x18, 0xB0, 6, null, p => read = p, 0));
            call.Start();
            Assert.False(call.Join(100));
            // Running state 0 releases the blocked read, whose answer 0000C350 is position 50000.
            m.Node(0x24).Send(7, 0xB0, 0x0A, new byte[] { 0 });
            Assert.True(call.Join(5000) && sent);
            Assert.Equal(new byte[] { 0, 0, 0xC3, 0x50 }, read.Answer);

            // any other class is sent within the call, without completion
            MsgParams other = null;
            // Class 0x1C in Sync mode is sent within the call and never calls its completion.
            Assert.True(device.SendMsg(Microscope.Sync, 0x1C, 0xB0, 1, new byte[] { 5 }, p => other = p, 0));
            Assert.Equal("1:05", m.Got(0x24, 0x1C, 0xB0));
            Assert.Null(other);
        }
    }

    [Fact]
    public void DisposeEndsMessageThreadHeldByStartConditions()
    {
        using (Microscope m = new Microscope())
        {
            MTBCtrlDeviceREO device = Device(m, "MTBFocus");
            // The held target leaves the message thread waiting on its start condition when the
            // Microscope is disposed.
            device.RunningState = 0x02;
            device.SendMsg(Microscope.Async, 0x19, 0xB0, 9, Target, null, 0);
            Thread.Sleep(50);
            Stopwatch watch = Stopwatch.StartNew();
            m.Dispose();
            Assert.True(watch.ElapsedMilliseconds < 2000, watch.ElapsedMilliseconds + " ms");
        }
    }

    [Fact]
    public void NodeStatesAreReadOnceAndKept()
    {
        using (Microscope m = new Microscope())
        {
            // Changing the register after startup leaves NodeStates at the 0xFF read then.
            m.Node(0x21).Set(0x01, 0x0E, null, new byte[] { 0x00 });
            Assert.Equal(0xFF, Device(m, "MTBObservationZoom").NodeStates);
            // five components on the node, one read
            Assert.Equal("E:", m.Got(0x21, 0x1A, 0x01));
        }
    }

    [Fact]
    public void ComponentWhoseNodeBitIsClearDoesNotInitialise()
    {
        // node 0x21 without bit 2, the observation zoom's
        using (Microscope m = new Microscope(edit: config =>
            ((XmlElement)config.SelectSingleNode("//Node[@Address='0x21']/Register[@Cmd='0x01']")).SetAttribute("Value", "FB")))
        {
            // 0xFB & 0x04 is 0, so the observation zoom stays uninitialised and flags a changed
            // configuration, while the illumination zoom initialises.
            MTBCtrlComponent observation = m.Get<MTBCtrlComponent>("MTBObservationZoom");
            Assert.False(observation.Initialized);
            Assert.True(observation.ConfigurationHasChanged);
            Assert.True(m.Get<MTBCtrlComponent>("MTBIlluminationZoom").Initialized);
        }
    }

    [Fact]
    public void MonitoringBytesAreOredInAndMaskedOut()
    {
        using (Microscope m = new Microscope())
        {
            MTBCtrlComponent focus = m.Get<MTBCtrlComponent>("MTBFocus");
            MTBCtrlDeviceREO device = (MTBCtrlDeviceREO)focus.Device;
            focus.StopMonitoring("MainCtrl");
            focus.StartMonitoring("MainCtrl");
            // Stopping and starting MainCtrl writes no monitoring command.
            Assert.Equal("", m.Got(0x24, 0x19, 0xB0, 0x0C));
            focus.StartMonitoring("Client");
            focus.StopMonitoring("Client");
            device.StartMonitoring(0xB0, 0x04);
            device.StartMonitoring(0xB0, 0x02);
            device.StopMonitoring(0xB0, 0x04);
            // Traced: Client start writes FF in byte 0 and stop 00. Device bits are then ORed in,
            // 0x04, then 0x04 | 0x02 = 0x06, and masked out, 0x06 & ~0x04 = 0x02. Bytes 01 10 01
            // stay.
            Assert.Equal("C:FF011001 C:00011001 C:04011001 C:06011001 C:02011001", m.Got(0x24, 0x19, 0xB0, 0x0C));
        }
    }

    [Fact]
    public void SingleClientMonitoringNeedsEveryBitAsked()
    {
        using (Microscope m = new Microscope())
        {
            MTBCtrlDeviceREO device = Device(m, "MTBFocus");
            m.Node(0x24).Set(0xB0, 0x11, null, new byte[] { 0x04 });
            // 0x04 & 0x06 = 0x04 lacks bit 0x02, so monitoring is off; 0x0E & 0x06 = 0x06 has
            // every asked bit.
            Assert.False(device.ReadMonitoringIsOn(0xB0, 0x06, false));
            m.Node(0x24).Set(0xB0, 0x11, null, new byte[] { 0x0E });
            Assert.True(device.ReadMonitoringIsOn(0xB0, 0x06, false));
        }
    }

    [Fact]
    public void MultipleClientMonitoringNeedsOneClientWithBitsAndByte2()
    {
        using (Microscope m = new Microscope())
        {
            MTBCtrlDeviceREO device = Device(m, "MTBCLX000LEDLamp");
            REONode node = m.Node(0x26);
            // bits but byte 2 not 0x10; byte 2 but a bit missing
            node.Set(0xC4, 0x11, null, new byte[] { 0x06, 1, 0x11, 1 }, new byte[] { 0x02, 1, 0x10, 2 });
            Assert.False(device.ReadMonitoringIsOn(0xC4, 0x06, true));
            // Now the second entry has 0x0E, covering 0x06, with 0x10 at byte 2, so that client
            // alone gives true.
            node.Set(0xC4, 0x11, null, new byte[] { 0x06, 1, 0x11, 1 }, new byte[] { 0x0E, 1, 0x10, 2 });
            Assert.True(device.ReadMonitoringIsOn(0xC4, 0x06, true));
        }
    }

    [Fact]
    public void RunningStateFollowsOwnNodeAndProcessOnly()
    {
        using (Microscope m = new Microscope())
        {
            MTBCtrlDeviceREO device = Device(m, "MTBFocus");
            m.Node(0x24).Send(7, 0xB0, 0x0A, new byte[] { 0x05 });
            Assert.Equal(5, device.RunningState);
            // Events from process 2, from node 0x23 or on sub 0x0B leave the running state at 5.
            m.Node(0x24).Send(7, 0xB0, 0x0A, new byte[] { 0x06 }, procId: 2);
            m.Node(0x23).Send(7, 0xE0, 0x0A, new byte[] { 0x07 });
            m.Node(0x24).Send(7, 0xB0, 0x0B, new byte[] { 0x08 });
            Assert.Equal(5, device.RunningState);
        }
    }

    [Theory]
    [InlineData("MTBFocus")]
    [InlineData("MTBObjectiveChanger")]
    public void SettledBitSetsEventOnlyWithAlsoSettled(string id)
    {
        using (Microscope m = new Microscope())
        {
            MTBCtrlComponent c = m.Get<MTBCtrlComponent>(id);
            // m_BaseREOComponent is taken from the axis or changer class, whichever the component
            // is.
            MTBCtrlComponentREO reo = c is MTBCtrlAxisREO ? ((MTBCtrlAxisREO)c).m_BaseREOComponent : ((MTBCtrlChangerREO)c).m_BaseREOComponent;
            List<int> settled = new List<int>();
            c.Settled += settled.Add;
            // Reset so only the calls below can set the event.
            c.SettledEvent.Reset();
            // Bit 5 without the second argument, or the argument with 0x1F (bit 5 clear), neither
            // sets the event nor raises Settled.
            reo.ProcessStatus(0x20, false);
            reo.ProcessStatus(0x1F, true);
            Assert.False(c.SettledEvent.WaitOne(0));
            Assert.Empty(settled);
            reo.ProcessStatus(0x20, true);
            Assert.True(c.SettledEvent.WaitOne(0));
            // With both, Settled is raised once with the current position.
            Assert.Equal(new[] { c.Position }, settled);
        }
    }

    [Fact]
    public void HardwareLimitTransitionsAreReportedOnce()
    {
        using (Microscope m = new Microscope())
        {
            MTBCtrlFocusREO focus = m.Get<MTBCtrlFocusREO>("MTBFocus");
            List<(bool, MTBLimits)> events = new List<(bool, MTBLimits)>();
            focus.HWLimitReached += (reached, limit) => events.Add((reached, limit));
            // bit 15 wins over bit 14
            foreach (int status in new[] { 0x8000, 0x8000, 0xC000, 0x4000, 0x4000, 0, 0 })
                focus.m_BaseREOComponent.ProcessStatus(status, false);
            // Traced: 0x8000 reports upper and repeats add nothing; 0xC000 stays upper; 0x4000
            // reports lower with no event for leaving upper; 0 reports leaving lower.
            Assert.Equal(new[] { (true, MTBLimits.UPPER), (true, MTBLimits.LOWER), (false, MTBLimits.LOWER) }, events);
            Assert.Equal(MTBLimits.NONE, focus.IsOnHWLimit);
        }
    }
}
