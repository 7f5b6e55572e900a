/*
 * Loads each example configuration into a Microscope and checks that it has components and that
 * every one reports Initialized.
 */
using Xunit;
using ZENLELIO.MTB.MicControl;

public class StartTests
{
    [Theory]
    [InlineData("REOMicroscope.xml")]
    [InlineData(Microscope.SyCop3)]
    public void ExampleConfigurationInitialisesEveryComponent(string file)
    {
        using (Microscope m = new Microscope(file))
        {
            Assert.NotEmpty(m.Root.Components);
            // If an assertion fails, its message is the component ID.
            foreach (MTBCtrlComponent component in m.Root.Components)
                Assert.True(component.Initialized, component.ID);
        }
    }
}
