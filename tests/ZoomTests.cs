/*
 * Drives the zoom, coupled-zoom and eyepiece controls of a simulated microscope, and checks both
 * what they report and what reaches node 0x21. Each test builds a Microscope, sometimes editing
 * its XML configuration first, and then talks to the node in three ways: Send for events, Set for
 * values that reads return, and Handler for answers to commands. Got(0x21, 0x19, 0xA0) gives what
 * the node received as space-separated sub-number:hex-data entries, so each expected string fixes
 * both order and payload. Asynchronous calls are checked through WaitFor, and synchronous ones are
 * asserted at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml;
using REOBus;
using Xunit;
using ZENLELIO.MTB.Api;
using ZENLELIO.MTB.MicControl;

public class ZoomTests
{
    /// <summary>
    /// Packs an observation position and an illumination position into one data block, which tests
    /// send or set as index 6, the value both zooms take their positions from.
    /// </summary>
    static byte[] AD(short observation, short illumination)
    {
        return MTBTool.ConvertCan29Data(observation, illumination);
    }

    /// <summary>
    /// Subscribes the list before returning, so that every coupling change from then on is recorded
    /// in order.
    /// </summary>
    static MTBCtrlCoupledZoomREO Coupled(Microscope m, List<MTBOnOff> seen)
    {
        MTBCtrlCoupledZoomREO coupled = m.Get<MTBCtrlCoupledZoomREO>("MTBCoupledZoom");
        coupled.ZoomCouplingChanged += seen.Add;
        return coupled;
    }

    /// <summary>
    /// Returns a configuration edit that replaces the value of register 0x0D on node 0x21; the
    /// zooms read their ranges from it as 16-bit hex words, so 03E8 2EE0 means 1000 to 12000.
    /// </summary>
    static Action<XmlDocument> Range(string value)
    {
        return c => ((XmlElement)c.SelectSingleNode("//Node[@Address='0x21']/Register[@Sub='0x0D']")).SetAttribute("Value", value);
    }

    [Fact]
    public void ObservationZoomMovesToPositionAndSettles()
    {
        using (Microscope m = new Microscope())
        {
            REONode node = m.Node(0x21);
            MTBCtrlZoomREO zoom = m.Get<MTBCtrlZoomREO>("MTBObservationZoom");
            List<int> settled = new List<int>();
            zoom.Settled += settled.Add;
            // Answers a position command with busy (8) on index 1, then the target on index 6 with
            // the command data doubled so both halves carry it, then settled (0).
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
            // 8000 is 0x1F40, the data expected in the record below.
            Assert.True(zoom.SetPositionCmd(8000, Microscope.Sync, 0));
            Assert.Equal(8000, zoom.Position);
            Assert.Equal(new[] { 8000 }, settled);
            Assert.False(zoom.IsBusy);
            // coupled: nothing selected
            Assert.Equal("9:1F40", m.Got(0x21, 0x19, 0xA0));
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
            // In the first case the range decodes as 1000 to 12000 for observation and 1000 to
            // 8000 for illumination, so 999 and 8001 are refused, and 8000 goes out as 9:1F40.
            Assert.False(illumination.SetPositionCmd(999, Microscope.Async, 0));
            Assert.False(illumination.SetPositionCmd(illuminationMax + 1, Microscope.Async, 0));
            Assert.True(illumination.SetPositionCmd(illuminationMax, Microscope.Async, 0));
            Assert.True(Microscope.WaitFor(() => m.Got(0x21, 0x19, 0xA0) == "9:" + illuminationMax.ToString("X4")));
        }
    }

    [Fact]
    public void ZoomIsSelectedBeforeItMovesUnlessCoupled()
    {
        using (Microscope m = new Microscope())
        {
            MTBCtrlZoomREO illumination = m.Get<MTBCtrlZoomREO>("MTBIlluminationZoom");
            // Coupling is on by default, so the position goes out with no selection before it;
            // 3000 is 0x0BB8.
            Assert.True(illumination.SetPositionCmd(3000, Microscope.Async, 0));
            Assert.True(Microscope.WaitFor(() => m.Got(0x21, 0x19, 0xA0) == "9:0BB8"));
            m.Node(0x21).Send(7, 0xA0, 3, new byte[] { 1 }); // uncoupled, observation zoom selected
            // Once uncoupled with observation selected, the move is preceded by selecting
            // illumination (2:02); 3500 is 0x0DAC.
            Assert.True(illumination.SetPositionCmd(3500, Microscope.Async, 0));
            Assert.True(Microscope.WaitFor(() => m.Got(0x21, 0x19, 0xA0) == "9:0BB8 2:02 9:0DAC"));
            // Selection switches back to observation (2:01) before the drive command, whose data
            // starts with the signed step 5.
            m.Get<MTBCtrlZoomREO>("MTBObservationZoom").MoveCmd(5);
            Assert.True(Microscope.WaitFor(() => m.Got(0x21, 0x19, 0xA0) == "9:0BB8 2:02 9:0DAC 2:01 B:0500"));
        }
    }

    [Fact]
    public void SelectionGoesOutBeforeASynchronousMoveOrAStopWhileTheNodeIsSlow()
    {
        using (Microscope m = new Microscope())
        {
            REONode node = m.Node(0x21);
            MTBCtrlZoomREO observation = m.Get<MTBCtrlZoomREO>("MTBObservationZoom");
            MTBCtrlZoomREO illumination = m.Get<MTBCtrlZoomREO>("MTBIlluminationZoom");
            node.Send(7, 0xA0, 3, new byte[] { 1 }); // uncoupled
            // the node is slow to answer a drive; a move settles at once
            node.Handler = msg =>
            {
                // The 300 ms delay on each drive command keeps the node answering slowly while the
                // following commands are issued.
                if (msg.CmdClass == 0x19 && msg.CmdSubNr == 0x0B)
                    Thread.Sleep(300);
                // Answering a position command with settled lets the synchronous SetPositionCmd
                // below complete within its timeout of 1000.
                if (msg.CmdClass == 0x19 && msg.CmdSubNr == 9)
                    node.Send(7, 0xA0, 1, new byte[] { 0 });
                return null;
            };
            Assert.True(observation.MoveCmd(7));
            Assert.True(Microscope.WaitFor(() => m.Got(0x21, 0x19, 0xA0).EndsWith("B:0700")));
            Assert.True(illumination.SetPositionCmd(4000, Microscope.Sync, 1000));
            // A step of -3 goes out as the byte FD, its two's complement.
            Assert.True(illumination.MoveCmd(-3));
            Assert.True(Microscope.WaitFor(() => m.Got(0x21, 0x19, 0xA0).EndsWith("B:FD00")));
            Assert.True(observation.StopCmd());
            // Every command is preceded by the selection of its own zoom, including the stop,
            // which reselects observation after the illumination commands; C: carries no data. The
            // record is read straight after StopCmd returns, without WaitFor.
            Assert.Equal("2:01 B:0700 2:02 9:0FA0 2:02 B:FD00 2:01 C:", m.Got(0x21, 0x19, 0xA0));
        }
    }

    [Fact]
    public void UnmotorisedZoomRefusesStopAndKeepsItsPosition()
    {
        // Turns off motorisation of the observation zoom in the configuration before the
        // Microscope is built.
        using (Microscope m = new Microscope(edit: c =>
            ((XmlElement)c.SelectSingleNode("//Component[@ID='MTBObservationZoom']")).SetAttribute("Motorization", "Off")))
        {
            MTBCtrlZoomREO zoom = m.Get<MTBCtrlZoomREO>("MTBObservationZoom");
            // A position event still updates an unmotorised zoom; only commands are withheld,
            // which leaves the record empty.
            m.Node(0x21).Send(7, 0xA0, 6, AD(6000, 3000));
            Assert.Equal(6000, zoom.ReadPosition());
            Assert.False(zoom.StopCmd());
            Assert.Equal("", m.Got(0x21, 0x19, 0xA0));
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
            // Set stores the index 6 value that reads return; each zoom takes its own half, 7000
            // for observation and 2000 for illumination.
            node.Set(0xA0, 6, null, AD(7000, 2000));
            Assert.Equal(7000, observation.ReadPosition());
            Assert.Equal(2000, illumination.ReadPosition());
            node.Send(7, 0xA0, 1, new byte[] { 0 });
            Assert.Empty(settled); // was not searching
            // Busy (8) starts a search, so the next settled (0) raises Settled with the last
            // position received, 6000.
            node.Send(7, 0xA0, 1, new byte[] { 8 });
            Assert.True(observation.IsBusy);
            node.Send(7, 0xA0, 6, AD(6000, 3000));
            // Illumination takes the second value of the same event.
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
            Assert.True(Microscope.WaitFor(() => m.Got(0x21, 0x19, 0xA0) == "C:"));
            // Uncoupling restores the selection remembered from the stop, observation (1), and
            // sends 2:01; coupling again sends 2:03.
            Assert.True(coupled.SetZoomCoupling(MTBOnOff.Off, Microscope.Sync, 0));
            Assert.Equal((byte)1, coupled.ZoomSelection);
            Assert.True(coupled.SetZoomCoupling(MTBOnOff.On, Microscope.Sync, 0));
            Assert.Equal((byte)3, coupled.ZoomSelection);
            Assert.Equal(new[] { MTBOnOff.Off, MTBOnOff.On }, seen);
            Assert.Equal("C: 2:01 2:03", m.Got(0x21, 0x19, 0xA0));
        }
    }

    [Fact]
    public void RefusedSelectionReportsNothing()
    {
        using (Microscope m = new Microscope())
        {
            List<MTBOnOff> seen = new List<MTBOnOff>();
            MTBCtrlCoupledZoomREO coupled = Coupled(m, seen);
            // Every class 0x19 command is answered with the single byte 1, which makes the
            // coupling change fail, so the selection keeps its coupled value 3 and no event is
            // raised.
            m.Node(0x21).Handler = msg => msg.CmdClass == 0x19 ? new byte[] { 1 } : null;
            Assert.False(coupled.SetZoomCoupling(MTBOnOff.Off, Microscope.Sync, 0));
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
            // With Async the call returns before the change completes and the event comes later,
            // so the test waits on the list instead of reading it at once.
            Assert.True(Coupled(m, seen).SetZoomCoupling(MTBOnOff.Off, Microscope.Async, 0));
            Assert.True(Microscope.WaitFor(() => seen.Count == 1));
            Assert.Equal(MTBOnOff.Off, seen[0]);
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
            // Selection 3 reads as coupled and 1 or 2 as uncoupled, as the reads and events below
            // show.
            Assert.Equal(MTBOnOff.On, coupled.ZoomCoupling);
            // Set changes only what a read returns, so ZoomCoupling reads Off but raises no event;
            // both entries in seen come from the Sends.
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
            // Total magnification is ten times the zoom, 60 for 6x, and z is the factor per range
            // that the expected depth of field and resolution depend on.
            double[] v = Watch(m.Get<MTBCtrlEyepieceREO>("MTBEyepiece"));
            m.Node(0x21).Send(7, 0xA0, 6, AD(6000, 4000)); // zoom 6x
            Assert.Equal(new[] { 60, 23 / 6.0, 3494 / (z * z), 1000 / (75.06166 * z) }, v, new Close());
            // The objective event on node 0x23 scales every derived value: the total goes from 60
            // to 90 and the field of view from 23/6 to 23/9.
            m.Node(0x23).Send(7, 0xE0, 6, new byte[] { 3 }); // objective 1.5x
            z *= 1.5;
            Assert.Equal(new[] { 90, 23 / 9.0, 3494 / (z * z), 1000 / (75.06166 * z) }, v, new Close());
        }
    }

    [Theory]
    [InlineData(new[] { double.MinValue, 5 }, 0.546 / 25, 280 * 0.74 / 1000)]
    [InlineData(null, 0, 0)]
    public void EyepieceFormulas(double[] coefficients, double depthOfField, double resolution)
    {
        using (Microscope m = new Microscope())
        {
            MTBCtrlEyepieceREO eyepiece = m.Get<MTBCtrlEyepieceREO>("MTBEyepiece");
            double[] v = Watch(eyepiece);
            // The reported total is ten times TotalMagnification, so 4 gives 40, and the field of
            // view is 23 divided by 4; with null coefficients, depth of field and resolution come
            // out as 0.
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
        // The handlers write into the array the caller keeps, and the asserts read it straight
        // after each Send, relying on the events having fired by then.
        double[] v = new double[4];
        eyepiece.TotalMagnificationChanged += x => v[0] = x;
        eyepiece.TotalFieldOfViewChanged += x => v[1] = x;
        eyepiece.DepthOfFieldChanged += x => v[2] = x;
        eyepiece.ResolutionChanged += x => v[3] = x;
        return v;
    }

    class Close : IEqualityComparer<double>
    {
        public bool Equals(double a, double b)
        {
            // The tolerance is 1e-6 relative for magnitudes above 1 and absolute below, so a value
            // of 90 accepts differences under 9e-5.
            return Math.Abs(a - b) < 1e-6 * Math.Max(1, Math.Abs(a));
        }

        public int GetHashCode(double x)
        {
            // A constant hash leaves the decision to Equals; a real hash could separate values
            // that are close but not identical.
            return 0;
        }
    }
}
