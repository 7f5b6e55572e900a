using System.Xml;
using Xunit;
using ZENLELIO.MTB.MicControl;

public class StartTests
{
    [Theory]
    [InlineData("REOMicroscope.xml")]
    [InlineData("REOMicroscopeSyCop3.xml")]
    public void ExampleConfigurationInitialisesEveryComponent(string file)
    {
        using (Microscope m = new Microscope(file))
        {
            Assert.NotEmpty(m.Root.Components);
            foreach (MTBCtrlComponent component in m.Root.Components)
                Assert.True(component.Initialized, component.ID);
        }
    }

    [Fact]
    public void ComponentWhoseNodeBitIsClearDoesNotInitialise()
    {
        // node 0x21 without bit 2, the observation zoom's
        using (Microscope m = new Microscope(edit: config =>
            ((XmlElement)config.SelectSingleNode("//Node[@Address='0x21']/Register[@Cmd='0x01']")).SetAttribute("Value", "FB")))
        {
            MTBCtrlComponent observation = m.Get<MTBCtrlComponent>("MTBObservationZoom");
            Assert.False(observation.Initialized);
            Assert.True(observation.ConfigurationHasChanged);
            Assert.True(m.Get<MTBCtrlComponent>("MTBIlluminationZoom").Initialized);
        }
    }
}
