using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using REOBus;
using Xunit;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl;

public class ZoomTests
{
    const MTBCmdSetModes Async = MTBCmdSetModes.NonSynchronous;
    const MTBCmdSetModes Sync = MTBCmdSetModes.Synchronous;

    static byte[] AD(short observation, short illumination) => MTBTool.ConvertCan29Data(observation, illumination);

    // the writes a node got on 0xA0, as "sub:data"
    static string Log(REONode node)
    {
        lock (node.Received)
            return string.Join(" ", node.Received.Where(r => r.CmdClass == 0x19 && r.CmdNr == 0xA0)
                .Select(r => r.CmdSubNr + ":" + Convert.ToHexString(r.Data ?? new byte[0])));
    }

    static MTBCtrlCoupledZoomREO Coupled(Microscope m, List<MTBOnOff> seen)
    {
        MTBCtrlCoupledZoomREO coupled = m.Get<MTBCtrlCoupledZoomREO>("MTBCoupledZoom");
        coupled.ZoomCouplingChanged += seen.Add;
        return coupled;
    }

    static Action<XmlDocument> Range(string value) =>
        c => ((XmlElement)c.SelectSingleNode("//Node[@Address='0x21']/Register[@Sub='0x0D']")).SetAttribute("Value", value);

    [Theory]
    [InlineData("REOMicroscope.xml")]
    [InlineData("REOMicroscopeSyCop3.xml")]
    public void ObservationZoomMovesToPositionAndSettles(string file)
    {
        using (Microscope m = new Microscope(file))
        {
            REONode node = m.Node(0x21);
            MTBCtrlZoomREO zoom = m.Get<MTBCtrlZoomREO>("MTBObservationZoom");
            List<int> settled = new List<int>();
            zoom.Settled += settled.Add;
            node.Handler = msg =>
            {
                if (msg.CmdClass == 0x19 && msg.CmdSubNr == 9)
                {
                    node.Send(7, 0xA0, 1, new byte[] { 8 });
                    node.Send(7, 0xA0, 6, msg.Data.Concat(msg.Data).ToArray());
                    node.Send(7, 0xA0, 1, new byte[] { 0 });
                }
                return null;
            };
            Assert.True(zoom.SetPositionCmd(8000, Sync, 0));
            Assert.Equal(8000, zoom.Position);
            Assert.Equal(new[] { 8000 }, settled);
            Assert.False(zoom.IsBusy);
            // coupled, or no coupled zoom: nothing selected
            Assert.Equal("9:1F40", Log(node));
        }
    }

    [Theory]
    [InlineData("03E82EE003E81F40", 8000)]
    [InlineData("03E82EE0", 12000)] // 4 bytes: the illumination zoom takes the observation range
    public void ZoomRangeIsReadFromHardware(string range, int illuminationMax)
    {
        using (Microscope m = new Microscope(edit: Range(range)))
        {
            MTBCtrlZoomREO illumination = m.Get<MTBCtrlZoomREO>("MTBIlluminationZoom");
            Assert.False(illumination.SetPositionCmd(999, Async, 0));
            Assert.False(illumination.SetPositionCmd(illuminationMax + 1, Async, 0));
            Assert.True(illumination.SetPositionCmd(illuminationMax, Async, 0));
            Assert.True(Microscope.WaitFor(() => Log(m.Node(0x21)) == "9:" + illuminationMax.ToString("X4")));
        }
    }

    [Fact]
    public void ZoomIsSelectedBeforeItMovesUnlessCoupled()
    {
        using (Microscope m = new Microscope())
        {
            REONode node = m.Node(0x21);
            MTBCtrlZoomREO illumination = m.Get<MTBCtrlZoomREO>("MTBIlluminationZoom");
            Assert.True(illumination.SetPositionCmd(3000, Async, 0));
            Assert.True(Microscope.WaitFor(() => Log(node) == "9:0BB8"));
            node.Send(7, 0xA0, 3, new byte[] { 1 }); // uncoupled, observation zoom selected
            Assert.True(illumination.SetPositionCmd(3500, Async, 0));
            Assert.True(Microscope.WaitFor(() => Log(node) == "9:0BB8 2:02 9:0DAC"));
            m.Get<MTBCtrlZoomREO>("MTBObservationZoom").MoveCmd(5);
            Assert.True(Microscope.WaitFor(() => Log(node) == "9:0BB8 2:02 9:0DAC 2:01 11:0500"));
        }
    }

    [Fact]
    public void MoveDrivesAndStopStops()
    {
        using (Microscope m = new Microscope())
        {
            MTBCtrlZoomREO zoom = m.Get<MTBCtrlZoomREO>("MTBIlluminationZoom");
            Assert.True(zoom.MoveCmd(-5));
            Assert.True(Microscope.WaitFor(() => Log(m.Node(0x21)) == "11:FB00"));
            Assert.True(zoom.StopCmd());
            Assert.True(Microscope.WaitFor(() => Log(m.Node(0x21)) == "11:FB00 12:"));
        }
    }

    [Fact]
    public void UnmotorisedZoomRefusesStopAndKeepsItsPosition()
    {
        using (Microscope m = new Microscope(edit: c =>
            ((XmlElement)c.SelectSingleNode("//Component[@ID='MTBObservationZoom']")).SetAttribute("Motorization", "Off")))
        {
            REONode node = m.Node(0x21);
            MTBCtrlZoomREO zoom = m.Get<MTBCtrlZoomREO>("MTBObservationZoom");
            node.Send(7, 0xA0, 6, AD(6000, 3000));
            Assert.Equal(6000, zoom.ReadPosition());
            Assert.False(zoom.StopCmd());
            Assert.Equal("", Log(node));
        }
    }

    [Fact]
    public void EventsAndReadsTakeEachZoomsBytes()
    {
        using (Microscope m = new Microscope())
        {
            REONode node = m.Node(0x21);
            MTBCtrlZoomREO observation = m.Get<MTBCtrlZoomREO>("MTBObservationZoom");
            MTBCtrlZoomREO illumination = m.Get<MTBCtrlZoomREO>("MTBIlluminationZoom");
            List<int> settled = new List<int>();
            observation.Settled += settled.Add;
            node.Set(0xA0, 6, null, AD(7000, 2000));
            Assert.Equal(7000, observation.ReadPosition());
            Assert.Equal(2000, illumination.ReadPosition());
            node.Send(7, 0xA0, 1, new byte[] { 0 });
            Assert.Empty(settled); // was not searching
            node.Send(7, 0xA0, 1, new byte[] { 8 });
            Assert.True(observation.IsBusy);
            node.Send(7, 0xA0, 6, AD(6000, 3000));
            Assert.Equal(3000, illumination.Position);
            node.Send(7, 0xA0, 1, new byte[] { 0 });
            Assert.False(observation.IsBusy);
            Assert.Equal(new[] { 6000 }, settled);
        }
    }

    [Fact]
    public void CouplingOffRestoresTheLastSelectedZoom()
    {
        using (Microscope m = new Microscope())
        {
            List<MTBOnOff> seen = new List<MTBOnOff>();
            MTBCtrlCoupledZoomREO coupled = Coupled(m, seen);
            Assert.True(m.Get<MTBCtrlZoomREO>("MTBObservationZoom").StopCmd()); // coupled: only remembered
            Assert.True(Microscope.WaitFor(() => Log(m.Node(0x21)) == "12:"));
            Assert.True(coupled.SetZoomCoupling(MTBOnOff.Off, Sync, 0));
            Assert.Equal((byte)1, coupled.ZoomSelection);
            Assert.True(coupled.SetZoomCoupling(MTBOnOff.On, Sync, 0));
            Assert.Equal((byte)3, coupled.ZoomSelection);
            Assert.Equal(new[] { MTBOnOff.Off, MTBOnOff.On }, seen);
            Assert.Equal("12: 2:01 2:03", Log(m.Node(0x21)));
        }
    }

    [Fact]
    public void RefusedSelectionReportsNothing()
    {
        using (Microscope m = new Microscope())
        {
            List<MTBOnOff> seen = new List<MTBOnOff>();
            MTBCtrlCoupledZoomREO coupled = Coupled(m, seen);
            m.Node(0x21).Handler = msg => msg.CmdClass == 0x19 ? new byte[] { 1 } : null;
            Assert.False(coupled.SetZoomCoupling(MTBOnOff.Off, Sync, 0));
            Assert.Empty(seen);
            Assert.Equal((byte)3, coupled.ZoomSelection);
        }
    }

    [Fact]
    public void AsynchronousCouplingReportsOnCompletion()
    {
        using (Microscope m = new Microscope())
        {
            List<MTBOnOff> seen = new List<MTBOnOff>();
            MTBCtrlCoupledZoomREO coupled = Coupled(m, seen);
            Assert.True(coupled.SetZoomCoupling(MTBOnOff.Off, Async, 0));
            Assert.True(Microscope.WaitFor(() => seen.Count == 1));
            Assert.Equal(MTBOnOff.Off, seen[0]);
            Assert.Equal("2:0" + coupled.ZoomSelection, Log(m.Node(0x21)));
        }
    }

    [Fact]
    public void SelectionEventAndReadReportTheCoupling()
    {
        using (Microscope m = new Microscope())
        {
            REONode node = m.Node(0x21);
            List<MTBOnOff> seen = new List<MTBOnOff>();
            MTBCtrlCoupledZoomREO coupled = Coupled(m, seen);
            Assert.Equal(MTBOnOff.On, coupled.ZoomCoupling);
            node.Set(0xA0, 3, null, new byte[] { 2 });
            Assert.Equal(MTBOnOff.Off, coupled.ZoomCoupling);
            node.Send(7, 0xA0, 3, new byte[] { 2 });
            Assert.Equal((byte)2, coupled.ZoomSelection);
            node.Send(7, 0xA0, 3, new byte[] { 3 });
            Assert.Equal(new[] { MTBOnOff.Off, MTBOnOff.On }, seen);
        }
    }

    [Theory]
    [InlineData("03E82EE003E81F40", 5.96)] // above 10000 AD: first coefficients
    [InlineData("03E8271003E81F40", 7.3309)]
    public void EyepieceFollowsZoomAndObjective(string range, double z)
    {
        using (Microscope m = new Microscope(edit: Range(range)))
        {
            double[] v = Watch(m.Get<MTBCtrlEyepieceREO>("MTBEyepiece"));
            m.Node(0x21).Send(7, 0xA0, 6, AD(6000, 4000)); // zoom 6x
            Assert.Equal(new[] { 60, 23 / 6.0, 3494 / (z * z), 1000 / (75.06166 * z) }, v, new Close());
            m.Node(0x23).Send(7, 0xE0, 6, new byte[] { 3 }); // objective 1.5x
            z *= 1.5;
            Assert.Equal(new[] { 90, 23 / 9.0, 3494 / (z * z), 1000 / (75.06166 * z) }, v, new Close());
        }
    }

    [Theory]
    [InlineData(new[] { 0.6458, 1.3015, 0.0897, 0.0034 }, 3494 / (11.92 * 11.92), 1000 / (75.06166 * 11.92))]
    [InlineData(new[] { double.MinValue, 5 }, 0.546 / 25, 280 * 0.74 / 1000)]
    [InlineData(null, 0, 0)]
    public void EyepieceFormulas(double[] coefficients, double depthOfField, double resolution)
    {
        using (Microscope m = new Microscope())
        {
            MTBCtrlEyepieceREO eyepiece = m.Get<MTBCtrlEyepieceREO>("MTBEyepiece");
            double[] v = Watch(eyepiece);
            eyepiece.UpdateTotalMagnification(new MagnificationParameters
            {
                TotalMagnification = 4, ZoomMagnification = 6, ObjectiveMagnification = 2, ZoomCoefficients = coefficients
            });
            Assert.Equal(new[] { 40, 23 / 4.0, depthOfField, resolution }, v, new Close());
        }
    }

    /// <summary>total magnification, field of view, depth of field, resolution as reported</summary>
    static double[] Watch(MTBCtrlEyepieceREO eyepiece)
    {
        double[] v = new double[4];
        eyepiece.TotalMagnificationChanged += x => v[0] = x;
        eyepiece.TotalFieldOfViewChanged += x => v[1] = x;
        eyepiece.DepthOfFieldChanged += x => v[2] = x;
        eyepiece.ResolutionChanged += x => v[3] = x;
        return v;
    }

    class Close : IEqualityComparer<double>
    {
        public bool Equals(double a, double b) => Math.Abs(a - b) < 1e-6 * Math.Max(1, Math.Abs(a));
        public int GetHashCode(double x) => 0;
    }
}
