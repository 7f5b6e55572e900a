/*
 * Only forwards the root; all REO bus handling comes from the base.
 */
namespace ZENLELIO.MTB.MicControl
{
    public class MTBCtrlFocusDeviceREO : MTBCtrlDeviceREO
    {
        public MTBCtrlFocusDeviceREO(MTBCtrlRoot root)
            : base(root)
        {

        }
    }
}
