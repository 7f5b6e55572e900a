/*
 * Exercises the microscope manager under the REO configuration and under the SyCop3 one. It covers
 * light manager modes, parfocal and parcentral corrections, key labels, status bits, and the
 * reflector and objective wheels filled from the node at 0x20. Each test sets properties and
 * checks the resulting writes with Got, then injects node events with Send and watches the change
 * events and the changer element lists. The static helpers fetch the manager as either type, read
 * a stand-alone axis's CorrectionOffset, set the SyCop device version before the configuration is
 * loaded, and list a changer's element IDs.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using REOBus;
using Xunit;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl;
using LM = ZENLELIO.MTB.Api.MTBLightManagerModes;

public class ManagerTests
{
    /// <summary>
    /// ID the changers report for a position that holds no filter.
    /// </summary>
    const string Empty = "REO_Reflector_Empty";

    static MTBCtrlMicroscopeManagerREO Reo(Microscope m)
    {
        return m.Get<MTBCtrlMicroscopeManagerREO>("MTBMicroscopeManager");
    }

    static MTBCtrlMicroscopeManagerSycop3 Sycop3(Microscope m)
    {
        return m.Get<MTBCtrlMicroscopeManagerSycop3>("MTBMicroscopeManager");
    }

    static int Offset(Microscope m, string axis)
    {
        return m.Get<MTBCtrlCan29StandAloneAxis>(axis).CorrectionOffset;
    }

    /// <summary>
    /// Runs on the XmlDocument before Root.Load reads it. The version decides key, parfocal and
    /// parcentral support in the tests below.
    /// </summary>
    static void Version(XmlDocument config, string version)
    {
        ((XmlElement)config.SelectSingleNode("//Device[@ID='SyCopDevice']")).SetAttribute("ApplicationVersion", version);
    }

    static string[] Ids(Microscope m, string id)
    {
        return m.Get<MTBCtrlChanger>(id).Elements.Select(e => e.ID).ToArray();
    }

    // total state event of a wheel position (descriptor, index) holding a component id
    static byte[] Wheel(int descriptor, int index, string id)
    {
        // For example, Wheel(0x1500, 0x50, "REO_GFP") gives 15 00 50 00 followed by the seven
        // ASCII bytes of REO_GFP. Only the high byte of the descriptor is sent.
        return new byte[] { (byte)(descriptor >> 8), 0, (byte)index, 0 }.Concat(Encoding.ASCII.GetBytes(id)).ToArray();
    }

    /// <summary>
    /// Each mode becomes two writes on 0xD0: sub 0x40 is 01 when MTBLMBase is set and sub 0x41 is
    /// 01 when MTBLMCondensor is set. MTBLMLA writes 00 to both.
    /// </summary>
    [Theory]
    [InlineData(LM.MTBLMCondensor, "40:00 41:01")]
    [InlineData(LM.MTBLMBase | LM.MTBLMCondensor, "40:01 41:01")]
    [InlineData(LM.MTBLMLA, "40:00 41:00")]
    public void ReoModeWritesBaseAndCondenserAndReadsBack(LM mode, string written)
    {
        using (Microscope m = new Microscope())
        {
            MTBCtrlMicroscopeManagerREO manager = Reo(m);
            List<LM> events = new List<LM>();
            manager.LightManagerModeChanged += events.Add;
            manager.LightManagerMode = mode;
            // The write happens on another thread, hence WaitFor. The change event fires once with
            // the mode set, and the getter returns it.
            Assert.True(Microscope.WaitFor(() => m.Got(0x20, 0x19, 0xD0) == written));
            Assert.Equal(new[] { mode }, events);
            Assert.Equal(mode, manager.LightManagerMode);
        }
    }

    [Fact]
    public void ReoUnsupportedModeIsIgnored()
    {
        using (Microscope m = new Microscope(edit: config =>
            ((XmlElement)config.SelectSingleNode("//Component[@ID='MTBMicroscopeManager']")).SetAttribute("LightManagerModes", "MTBLMBase")))
        {
            MTBCtrlMicroscopeManagerREO manager = Reo(m);
            List<LM> events = new List<LM>();
            manager.LightManagerModeChanged += events.Add;
            // MTBLMCondensor is outside the configured modes, so it writes nothing and raises no
            // event.
            manager.LightManagerMode = LM.MTBLMCondensor;
            // the supported mode queued after it is written alone
            manager.LightManagerMode = LM.MTBLMBase;
            Assert.True(Microscope.WaitFor(() => m.Got(0x20, 0x19, 0xD0, 0x41) != ""));
            // Only one pair of writes reaches the node, and it is the one for MTBLMBase.
            Assert.Equal("40:01 41:00", m.Got(0x20, 0x19, 0xD0));
            Assert.Equal(new[] { LM.MTBLMBase }, events);
        }
    }

    [Fact]
    public void ReoParfocalKeyLabelAndEvents()
    {
        using (Microscope m = new Microscope())
        {
            MTBCtrlMicroscopeManagerREO manager = Reo(m);
            REONode node = m.Node(0x20);
            List<string> seen = new List<string>();
            manager.ParfocalCorrectionChanged += v => seen.Add("focal " + v);
            manager.LightManagerModeChanged += v => seen.Add("mode " + v);
            manager.KeyFunctionExecuted += k => seen.Add("key " + k);
            Assert.Equal(MTBOnOff.On, manager.ParfocalCorrection);
            // Parfocal correction starts On; setting it Off writes 4A:00.
            manager.ParfocalCorrection = MTBOnOff.Off;
            manager.SetKeyLabelCmd(0, "ReoSnap");
            // The key label write on sub 0x3C follows the parfocal write, so waiting for it covers
            // both. Label index 0 then writes 3C:01 and reads back as ReoSnap.
            Assert.True(Microscope.WaitFor(() => m.Got(0x20, 0x19, 0xD0, 0x3C) != ""));
            Assert.Equal("4A:00", m.Got(0x20, 0x19, 0xD0, 0x4A));
            Assert.Equal(MTBOnOff.Off, manager.ParfocalCorrection);
            Assert.Equal("3C:01", m.Got(0x20, 0x19, 0xD0, 0x3C));
            Assert.Equal("ReoSnap", manager.GetKeyLabel(0));
            node.Send(7, 0xD0, 1, new byte[] { 0x0A });
            node.Send(7, 0xD0, 1, new byte[] { 0x00 });
            node.Send(7, 0xD0, 59, new byte[] { 1, 1 });
            node.Send(7, 0xD0, 59, new byte[] { 0, 1 });
            // The six entries fix which change events the property set and the four injected
            // events raise, and in what order. Sub-command 59 with bytes 0, 1 ends the list as key
            // 0.
            Assert.Equal(new[] { "focal Off", "mode MTBLMCondensor", "focal On", "mode MTBLMLA", "focal Off", "key 0" }, seen);
        }
    }

    [Fact]
    public void ReoFiltersFillReflectorAndRereadOnEvent()
    {
        using (Microscope m = new Microscope())
        {
            // known name, source 252, unknown name, source 255
            Assert.Equal(new[] { "REO_GFP", Empty, "User_Custom", Empty }, Ids(m, "MTBReflectorChanger"));
            // Reading the filters has left a Custom entry under REO_Reflector in
            // MTBComponents_REO.xml, which the root configuration finds.
            Assert.NotNull(m.Root.Configuration.ReadXMLComponentsNode("MTBComponents_REO.xml", "REO_Reflector", "Custom"));
            REONode node = m.Node(0x20);
            // New 0x35 values for positions 1 and 2 only take effect after the data-less event
            // with sub-command 53 (= 0x35) triggers a reread. Position 1 then turns Empty and
            // position 2 User_Custom.
            node.Set(0xD0, 0x35, new byte[] { 1 }, new byte[] { 1, 0xFE });
            node.Set(0xD0, 0x35, new byte[] { 2 }, new byte[] { 2, 6 });
            node.Send(7, 0xD0, 53, null);
            Assert.Equal(new[] { Empty, "User_Custom", "User_Custom", Empty }, Ids(m, "MTBReflectorChanger"));
        }
    }

    [Fact]
    public void ReoStartReadFiltersFailsAfterTenSecondsWithoutEnd()
    {
        using (Microscope m = new Microscope())
        {
            // position 1 names a filter whose name never answers
            m.Node(0x20).Set(0xD0, 0x35, new byte[] { 1 }, new byte[] { 1, 7 });
            // Reading four positions cannot finish, so StartReadFilters returns false. The test
            // takes as long as that wait.
            Assert.False(Reo(m).StartReadFilters(4));
        }
    }

    /// <summary>
    /// The cases set the thresholds: 3.299 gives no key, 3.3 gives one key but no parfocal
    /// correction, and 3.4 gives both.
    /// </summary>
    [Theory]
    [InlineData("3.299", 0, false)]
    [InlineData("3.3", 1, false)]
    [InlineData("3.4", 1, true)]
    public void ReoVersionEnablesKeyAndParfocal(string version, int keys, bool parfocal)
    {
        using (Microscope m = new Microscope(edit: config => Version(config, version)))
        {
            MTBCtrlMicroscopeManagerREO manager = Reo(m);
            Assert.Equal(keys, manager.KeyCount);
            Assert.Equal(parfocal, manager.HasParfocalCorrection);
        }
    }

    [Fact]
    public void SycopCorrectionsAreWrittenAsDescriptorsAndReadBack()
    {
        using (Microscope m = new Microscope(Microscope.SyCop3))
        {
            MTBCtrlMicroscopeManagerSycop3 manager = Sycop3(m);
            Assert.True(manager.HasParcentralCorrection);
            // Before any event, the X and Y axes already carry offsets 100 and -100.
            Assert.Equal(100, Offset(m, "MTBStageAxisX"));
            Assert.Equal(-100, Offset(m, "MTBStageAxisY"));
            manager.ParfocalCorrection = MTBOnOff.Off;
            manager.ParcentralCorrection = MTBOnOff.On;
            manager.ParcentralCorrectionSilentMode = MTBOnOff.On;
            // Under SyCop3 the three writes go to command 0x1100, one per property in the order
            // set. They are already there, and read back, when the setters return, without
            // WaitFor.
            Assert.Equal("40:00 43:03 44:01", m.Got(0x20, 0x19, 0x1100));
            Assert.Equal(MTBOnOff.Off, manager.ParfocalCorrection);
            Assert.Equal(MTBOnOff.On, manager.ParcentralCorrection);
            Assert.Equal(MTBOnOff.On, manager.ParcentralCorrectionSilentMode);
        }
    }

    [Theory]
    [InlineData("1.099", false)]
    [InlineData("1.2", true)]
    public void SycopParcentralNeedsVersionAndStage(string version, bool removeStage)
    {
        using (Microscope m = new Microscope(Microscope.SyCop3, config =>
        {
            Version(config, version);
            XmlNode stage = config.SelectSingleNode("//Component[@ID='MTBStage']");
            if (removeStage)
                stage.ParentNode.RemoveChild(stage);
        }))
        {
            // Either too old a version (1.099) or a missing MTBStage turns parcentral support off.
            Assert.False(Sycop3(m).HasParcentralCorrection);
            // an offset event reaches the X axis only while the stage is there
            m.Node(0x20).Send(7, 0xD0, 105, new byte[] { 0x26, 0, 0, 1, 0x2C });
            // The last four bytes, 00 00 01 2C, make 300. Without the stage the X axis keeps 0.
            Assert.Equal(removeStage ? 0 : 300, Offset(m, "MTBStageAxisX"));
        }
    }

    [Fact]
    public void SycopOffStatusBitsKeyLabelAndStatusEvents()
    {
        using (Microscope m = new Microscope(Microscope.SyCop3))
        {
            MTBCtrlMicroscopeManagerSycop3 manager = Sycop3(m);
            REONode node = m.Node(0x20);
            manager.VignettingFreeModeTemporaryOnOff = MTBOnOff.Off;
            manager.LightManagerTemporaryOnOff = MTBOnOff.Off;
            // Each Off sets one bit of the status word on sub 0x40 and keeps the bits already set.
            // Vignetting-free Off gives 00000002, then light manager Off adds bit 0 for 00000003.
            Assert.Equal("40:00000002 40:00000003", m.Got(0x20, 0x19, 0xD0, 0x40));
            // Switching vignetting-free mode back On leaves the light manager Off.
            manager.VignettingFreeModeTemporaryOnOff = MTBOnOff.On;
            Assert.Equal(MTBOnOff.Off, manager.LightManagerTemporaryOnOff);
            Assert.Equal(MTBOnOff.On, manager.VignettingFreeModeTemporaryOnOff);

            manager.SetKeyLabelCmd(0, "other");
            // Here the label write sends 3C:00 and the label reads back empty, unlike ReoSnap
            // under REO.
            Assert.Equal("3C:00", m.Got(0x20, 0x19, 0xD0, 0x3C));
            Assert.Equal("", manager.GetKeyLabel(0));
            List<string> seen = new List<string>();
            manager.LightManagerTemporaryOnOffChanged += v => seen.Add("light " + v);
            manager.VignettingFreeModeTemporaryOnOffChanged += v => seen.Add("vign " + v);
            manager.KeyFunctionExecuted += k => seen.Add("key " + k);
            // A status value of 2 reads as light manager On and vignetting-free mode Off, the same
            // bit meanings as the writes above.
            node.Send(7, 0xD0, 64, new byte[] { 0, 0, 0, 2 });
            node.Send(7, 0xD0, 59, new byte[] { 0, 1 });
            Assert.Equal(new[] { "light On", "vign Off", "key 0" }, seen);
        }
    }

    [Fact]
    public void SycopWheelsFromDescriptorsAndTotalStateEvents()
    {
        using (Microscope m = new Microscope(Microscope.SyCop3))
        {
            Assert.Equal(new[] { "REO_GFP", "REO_DAPI", Empty, Empty }, Ids(m, "MTBReflectorChanger"));
            Assert.Equal(new[] { "REO_OBJ_063", "REO_OBJ_10", "REO_OBJ_15" }, Ids(m, "MTBObjectiveChanger"));
            MTBCtrlMicroscopeManagerSycop3 manager = Sycop3(m);
            List<MTBOnOff> parcentral = new List<MTBOnOff>();
            manager.ParcentralCorrectionChanged += parcentral.Add;
            REONode node = m.Node(0x20);
            // This event raises ParcentralCorrectionChanged exactly once, with Off.
            node.Send(7, 0xD0, 4, new byte[] { 0x11, 0x00, 0x43, 0, 0 });
            // Descriptor 0x1500 addresses the reflector wheel and 0x1400 the objective wheel.
            // Index 0x50 lands on the third reflector position and 0x10 on the first position of
            // either wheel, as the assertions below show.
            node.Send(7, 0xD0, 4, Wheel(0x1500, 0x50, "REO_GFP"));
            node.Send(7, 0xD0, 4, Wheel(0x1400, 0x10, "REO_OBJ_15"));
            // an id the database does not know leaves the position as it was
            node.Send(7, 0xD0, 4, Wheel(0x1500, 0x10, "NONE"));
            Assert.Equal(new[] { MTBOnOff.Off }, parcentral);
            Assert.Equal(new[] { "REO_GFP", "REO_DAPI", "REO_GFP", Empty }, Ids(m, "MTBReflectorChanger"));
            Assert.Equal("REO_OBJ_15", Ids(m, "MTBObjectiveChanger")[0]);
        }
    }

    [Fact]
    public void SycopStartMonitoringSwitchesStatusOnAndReportsValues()
    {
        using (Microscope m = new Microscope(Microscope.SyCop3))
        {
            MTBCtrlMicroscopeManagerSycop3 manager = Sycop3(m);
            List<string> seen = new List<string>();
            manager.ParfocalCorrectionChanged += v => seen.Add("focal " + v);
            manager.ParcentralCorrectionChanged += v => seen.Add("central " + v);
            manager.ParcentralCorrectionSilentModeChanged += v => seen.Add("silent " + v);
            manager.LightManagerTemporaryOnOffChanged += v => seen.Add("light " + v);
            manager.VignettingFreeModeTemporaryOnOffChanged += v => seen.Add("vign " + v);
            Assert.True(manager.StartMonitoring("client"));
            // StartMonitoring writes 10:01001001, then reports the current values through all five
            // change events in a fixed order.
            Assert.Equal("10:01001001", m.Got(0x20, 0x19, 0xD0, 0x10));
            Assert.Equal(new[] { "focal On", "central On", "silent Off", "light On", "vign On" }, seen);
        }
    }
}
