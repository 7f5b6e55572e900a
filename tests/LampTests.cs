/*
 * Drives the lamp components of the example REO configuration through their public commands and
 * checks two things: the messages each write leaves on the simulated node, read back with Got as
 * "sub:data" hex, and the properties and events that follow once the test injects the node's
 * answer with Send or Set. Async commands finish on another thread, so those tests poll Got with
 * WaitFor before injecting the event that completes the move. Halogen lamp and cold light source
 * share node 0x25 and command 0xB1, told apart by sub-commands 1 and 2.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using REOBus;
using Xunit;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl;

public class LampTests
{
    [Fact]
    public void HalogenLampSetsIntensityAndSettlesOnRunningState()
    {
        using (Microscope m = new Microscope())
        {
            MTBCtrlLampREO lamp = m.Get<MTBCtrlLampREO>("MTBHalogenLamp");
            REONode node = m.Node(0x25);
            MTBOnOff onOff = MTBOnOff.Off;
            int settled = -1;
            lamp.OnOffChanged += s => onOff = s;
            lamp.Settled += p => settled = p;

            // 256 is refused at once. 120 is accepted and shows on the node as "1:78": sub-command
            // 1 carrying 0x78 = 120.
            Assert.False(lamp.SetPositionCmd(256, Microscope.Async, 0));
            Assert.True(lamp.SetPositionCmd(120, Microscope.Async, 0));
            Assert.True(Microscope.WaitFor(() => m.Got(0x25, 0x1C, 0xB1) == "1:78"));

            // The node's event (sub-command 1, value 120) is what sets Position, OnOff and the
            // settled state. 120 lies outside 84 ± 4, so State3200K stays Off.
            node.Send(7, 0xB1, 1, new byte[] { 120 });
            Assert.Equal(120, lamp.Position);
            Assert.Equal(MTBOnOff.On, onOff);
            Assert.Equal(MTBOnOff.On, lamp.OnOff);
            Assert.Equal(MTBOnOff.Off, lamp.State3200K);
            Assert.Equal(120, settled);
            Assert.True(lamp.SettledEvent.WaitOne(0));
            Assert.False(lamp.IsBusy);

            // Storing 0x77 = 119 at the node makes ReadPosition return 119 instead of the cached
            // 120, so ReadPosition asks the node.
            node.Set(0xB1, 1, null, new byte[] { 0x77 });
            Assert.Equal(0x77, lamp.ReadPosition());
        }
    }

    [Fact]
    public void OnOffRestoresTheRememberedIntensity()
    {
        using (Microscope m = new Microscope())
        {
            MTBCtrlLampREO lamp = m.Get<MTBCtrlLampREO>("MTBHalogenLamp");
            Assert.True(lamp.SetOnOff(MTBOnOff.Off, Microscope.Async, 0));
            // Off goes out as intensity 0.
            Assert.True(Microscope.WaitFor(() => m.Got(0x25, 0x1C, 0xB1) == "1:00"));
            m.Node(0x25).Send(7, 0xB1, 1, new byte[] { 0 });
            Assert.Equal(MTBOnOff.Off, lamp.OnOff);

            Assert.True(lamp.SetOnOff(MTBOnOff.On, Microscope.Async, 0));
            // Switching on writes 0x64 = 100 after the earlier 00. That is an intensity held from
            // before the switch-off, not the 0 the event last reported.
            Assert.True(Microscope.WaitFor(() => m.Got(0x25, 0x1C, 0xB1) == "1:00 1:64"));
        }
    }

    [Fact]
    public void RefusedOnOffOr3200KLeavesTheLampIdle()
    {
        // a lamp whose range ends below 84
        using (Microscope m = new Microscope(edit: config =>
            ((XmlElement)config.SelectSingleNode("//Component[@ID='MTBHalogenLamp']")).SetAttribute("MaxPosition", "80")))
        {
            MTBCtrlLampREO lamp = m.Get<MTBCtrlLampREO>("MTBHalogenLamp");
            // no intensity remembered to switch on or back to; 84 out of range
            foreach (Func<bool> refused in new Func<bool>[] {
                () => lamp.SetOnOff(MTBOnOff.On, Microscope.Async, 0),
                () => lamp.Set3200K(MTBOnOff.Off, Microscope.Async, 0),
                () => lamp.Set3200K(MTBOnOff.On, Microscope.Async, 0) })
            {
                // Each refusal returns false, does not leave the lamp busy, and keeps SettledEvent
                // set.
                Assert.False(refused());
                Assert.False(lamp.IsBusy);
                Assert.True(lamp.SettledEvent.WaitOne(0));
            }
            // The empty Got shows that none of the three refused calls wrote anything to the node.
            Assert.Equal("", m.Got(0x25, 0x1C, 0xB1));
        }
    }

    [Fact]
    public void Set3200KSets84AndOffRestoresTheIntensity()
    {
        using (Microscope m = new Microscope())
        {
            MTBCtrlLampREO lamp = m.Get<MTBCtrlLampREO>("MTBHalogenLamp");
            Assert.True(lamp.Set3200K(MTBOnOff.On, Microscope.Async, 0));
            // 3200K On writes 0x54 = 84.
            Assert.True(Microscope.WaitFor(() => m.Got(0x25, 0x1C, 0xB1) == "1:54"));
            m.Node(0x25).Send(7, 0xB1, 1, new byte[] { 84 });
            Assert.Equal(MTBOnOff.On, lamp.State3200K);

            Assert.True(lamp.Set3200K(MTBOnOff.Off, Microscope.Async, 0));
            // 3200K Off writes 0x64 = 100 after the 84, restoring the intensity.
            Assert.True(Microscope.WaitFor(() => m.Got(0x25, 0x1C, 0xB1) == "1:54 1:64"));
        }
    }

    [Theory]
    [InlineData(88, MTBOnOff.On)]
    [InlineData(89, MTBOnOff.Off)]
    public void RunningStateWithin84Plus4Minus4Is3200K(byte position, MTBOnOff expected)
    {
        using (Microscope m = new Microscope())
        {
            MTBCtrlLampREO lamp = m.Get<MTBCtrlLampREO>("MTBHalogenLamp");
            List<MTBOnOff> changes = new List<MTBOnOff>();
            lamp.State3200KChanged += changes.Add;
            m.Node(0x25).Send(7, 0xB1, 1, new byte[] { position });
            // The band is inclusive: 88 = 84 + 4 counts as 3200K and 89 does not. The change event
            // fires exactly once in either case.
            Assert.Equal(new[] { expected }, changes);
            Assert.Equal(expected, lamp.State3200K);
        }
    }

    [Fact]
    public void ColdLightSourceUsesSetPos1AndState1Only()
    {
        using (Microscope m = new Microscope())
        {
            MTBCtrlLampREO cold = m.Get<MTBCtrlLampREO>("MTBColdLightSource");
            MTBCtrlLampREO halogen = m.Get<MTBCtrlLampREO>("MTBHalogenLamp");
            REONode node = m.Node(0x25);

            Assert.True(cold.SetPositionCmd(70, Microscope.Async, 0));
            // The cold source writes 0x46 = 70 on sub-command 2, not 1.
            Assert.True(Microscope.WaitFor(() => m.Got(0x25, 0x1C, 0xB1) == "2:46"));

            // A sub-command 1 event belongs to the halogen lamp: the cold source keeps 50 while
            // the halogen lamp takes 33.
            node.Send(7, 0xB1, 1, new byte[] { 33 });
            Assert.Equal(50, cold.Position);
            node.Send(7, 0xB1, 2, new byte[] { 70 });
            Assert.Equal(70, cold.Position);
            Assert.Equal(33, halogen.Position);

            // The cold source reads its own sub-command 2 value, 0x40 = 64.
            node.Set(0xB1, 2, null, new byte[] { 0x40 });
            Assert.Equal(0x40, cold.ReadPosition());
        }
    }

    [Theory]
    [InlineData("FE", false, false)]
    [InlineData("FD", false, true)]
    [InlineData("FB", true, false)]
    public void LampInitialisesOnlyWithItsNodeBits(string nodeStates, bool halogen, bool cold)
    {
        // Each value clears one bit of the node's register 0x01. Clearing bit 0 (FE) leaves both
        // lamps uninitialised, bit 1 (FD) only the halogen lamp, and bit 2 (FB) only the cold
        // light source.
        using (Microscope m = new Microscope(edit: config =>
            ((XmlElement)config.SelectSingleNode("//Node[@Address='0x25']/Register[@Cmd='0x01']")).SetAttribute("Value", nodeStates)))
        {
            Assert.Equal(halogen, m.Get<MTBCtrlComponent>("MTBHalogenLamp").Initialized);
            Assert.Equal(cold, m.Get<MTBCtrlComponent>("MTBColdLightSource").Initialized);
        }
    }

    [Fact]
    public void CLX000LEDLampWritesAndSettlesOnEvents()
    {
        using (Microscope m = new Microscope())
        {
            MTBCtrlCLX000LEDLampREO lamp = m.Get<MTBCtrlCLX000LEDLampREO>("MTBCLX000LEDLamp");
            REONode node = m.Node(0x26);
            // the hardware reports each write of position (2) or on/off (3) as an event
            node.Handler = msg =>
            {
                if (msg.CmdClass == 0x19 && (msg.CmdSubNr == 2 || msg.CmdSubNr == 3))
                    node.Send(7, 0xC4, msg.CmdSubNr, msg.Data);
                return null;
            };
            List<MTBOnOff> onOff = new List<MTBOnOff>();
            int settled = 0;
            lamp.OnOffChanged += onOff.Add;
            lamp.Settled += p => settled++;

            // Position is already 500 on the next line, so the Sync call returns after the echoed
            // event has been handled.
            Assert.True(lamp.SetPositionCmd(500, Microscope.Sync, 1000));
            Assert.Equal(500, lamp.Position);
            Assert.Equal(500, lamp.ReadPosition());

            Assert.True(lamp.SetOnOff(MTBOnOff.Off, Microscope.Sync, 1000));
            Assert.Equal(MTBOnOff.Off, lamp.OnOff);
            Assert.True(lamp.SetOnOff(MTBOnOff.On, Microscope.Sync, 1000));
            Assert.Equal(MTBOnOff.On, lamp.OnOff);
            // 0x01F4 = 500 goes on sub-command 2. On/off goes on sub-command 3, with 01 for Off
            // and 02 for On.
            Assert.Equal("2:01F4 3:01 3:02", m.Got(0x26, 0x19, 0xC4));
            Assert.Equal(new[] { MTBOnOff.Off, MTBOnOff.On }, onOff);
            // Settled is raised once per write, and there were three writes.
            Assert.Equal(3, settled);
            Assert.False(lamp.IsBusy);
        }
    }

    [Fact]
    public void LEDIntermediateTubeWritesAndSettlesOnCompletion()
    {
        using (Microscope m = new Microscope())
        {
            MTBCtrlLEDIntermediateTubeREO tube = m.Get<MTBCtrlLEDIntermediateTubeREO>("MTBLEDIntermediateTube");
            REONode node = m.Node(0x27);
            int settled = 0;
            List<MTBOnOff> onOff = new List<MTBOnOff>();
            tube.Settled += p => settled++;
            tube.OnOffChanged += onOff.Add;

            Assert.True(tube.SetPositionCmd(300, Microscope.Sync, 1000));
            Assert.Equal("2:012C", m.Got(0x27, 0x19, 0xC3));
            // Unlike the LED lamp, the tube settles when the write completes, with no event
            // injected.
            Assert.Equal(1, settled);
            Assert.False(tube.IsBusy);
            // The event carrying 0x012C = 300 is what the tube's Position and ReadPosition then
            // report.
            node.Send(7, 0xC3, 2, new byte[] { 0x01, 0x2C });
            Assert.Equal(300, tube.Position);
            Assert.Equal(300, tube.ReadPosition());

            Assert.True(tube.SetOnOff(MTBOnOff.Off, Microscope.Sync, 1000));
            Assert.Equal("2:012C 3:01", m.Got(0x27, 0x19, 0xC3));
            Assert.Equal(MTBOnOff.Off, tube.OnOff);
            // Only this event, carrying 2, raises OnOffChanged, giving On; the Off write raised
            // none.
            node.Send(7, 0xC3, 3, new byte[] { 2 });
            Assert.Equal(new[] { MTBOnOff.On }, onOff);
        }
    }

    [Fact]
    public void LEDIntermediateTubeErrorCompletionReportsAndSettles()
    {
        using (Microscope m = new Microscope())
        {
            MTBCtrlLEDIntermediateTubeREO tube = m.Get<MTBCtrlLEDIntermediateTubeREO>("MTBLEDIntermediateTube");
            // Every class 0x19 message is answered with the byte 1, so each write completes with
            // an error.
            m.Node(0x27).Handler = msg => msg.CmdClass == 0x19 ? new byte[] { 1 } : null;
            List<MTBExceptionCode> errors = new List<MTBExceptionCode>();
            string text = null;
            int settled = 0;
            tube.MTBError += (code, t) => { errors.Add(code); text = text ?? t; };
            tube.Settled += p => settled++;

            Assert.True(tube.SetPositionCmd(300, Microscope.Sync, 1000));
            // The call still returns true. The failure is reported through MTBError, whose first
            // text names the requested 300.
            Assert.Contains("300", text);
            Assert.True(tube.SetOnOff(MTBOnOff.Off, Microscope.Sync, 1000));
            // Each failed write raises MTBError once, with the same code both times.
            Assert.Equal(new[] { unchecked((MTBExceptionCode)0x80041035), unchecked((MTBExceptionCode)0x80041035) }, errors);
            // Settled is never raised, yet SettledEvent is set and the tube is not busy
            // afterwards.
            Assert.Equal(0, settled);
            Assert.True(tube.SettledEvent.WaitOne(0));
            Assert.False(tube.IsBusy);
        }
    }

    [Fact]
    public void ManualLEDIntermediateTubeReturnsCachedPositionAndReadsOff()
    {
        using (Microscope m = new Microscope(edit: config =>
            ((XmlElement)config.SelectSingleNode("//Component[@ID='MTBLEDIntermediateTube']")).SetAttribute("Motorization", "MTBManual")))
        {
            MTBCtrlLEDIntermediateTubeREO tube = m.Get<MTBCtrlLEDIntermediateTubeREO>("MTBLEDIntermediateTube");
            // The event value 0x004D = 77 is what ReadPosition returns.
            m.Node(0x27).Send(7, 0xC3, 2, new byte[] { 0x00, 0x4D });
            Assert.Equal(77, tube.ReadPosition());
            Assert.Equal(MTBOnOff.Off, tube.OnOff);
            // No class 0x18 message for sub-commands 2 or 3 reached the node, so for a manual tube
            // ReadPosition and OnOff answer without asking it.
            Assert.Equal("", m.Got(0x27, 0x18, 0xC3, 2) + m.Got(0x27, 0x18, 0xC3, 3));
        }
    }
}
