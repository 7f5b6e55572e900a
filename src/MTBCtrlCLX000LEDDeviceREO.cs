/*
 * Forwards the root to the REO device base; adds nothing else.
 */
namespace ZENLELIO.MTB.MicControl
{
    public class MTBCtrlCLX000LEDDeviceREO : MTBCtrlDeviceREO
    {
        public MTBCtrlCLX000LEDDeviceREO(MTBCtrlRoot root)
            : base(root)
        {

        }

    }
}
