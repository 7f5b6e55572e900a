/*
 * Adds nothing to the REO device base beyond forwarding the root.
 */
namespace ZENLELIO.MTB.MicControl
{
    public class MTBCtrlOpticsDeviceREO : MTBCtrlDeviceREO
    {
        public MTBCtrlOpticsDeviceREO(MTBCtrlRoot root)
            : base(root)
        {

        }
    }
}
