/*
 * Passes the root straight to the REO device base, adding no behavior.
 */
namespace ZENLELIO.MTB.MicControl
{
    public class MTBCtrlAnalyzerIntermediateTubeDeviceREO : MTBCtrlDeviceREO
    {
        public MTBCtrlAnalyzerIntermediateTubeDeviceREO(MTBCtrlRoot root)
            : base(root)
        {

        }
    }
}
