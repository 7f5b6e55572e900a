/*
 * Passes the root through; queueing and monitoring come from the base.
 */
namespace ZENLELIO.MTB.MicControl
{
    public class MTBCtrlPhotoIntermediateTubeDeviceREO : MTBCtrlDeviceREO
    {
        public MTBCtrlPhotoIntermediateTubeDeviceREO(MTBCtrlRoot root)
            : base(root)
        {

        }
    }
}
