/*
 * Base constructor, given this root, starts the REO message dispatch thread.
 */
namespace ZENLELIO.MTB.MicControl
{
    public class MTBCtrlFlLEDIntermediateTubeDeviceREO : MTBCtrlDeviceREO
    {
        public MTBCtrlFlLEDIntermediateTubeDeviceREO(MTBCtrlRoot root)
            : base(root)
        {

        }
    }
}
