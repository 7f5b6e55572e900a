/*
 * Forwards the root to the REO device base without adding behavior.
 */
namespace ZENLELIO.MTB.MicControl
{
    public class MTBCtrlObjectiveChangerDeviceREO : MTBCtrlDeviceREO
    {
        public MTBCtrlObjectiveChangerDeviceREO(MTBCtrlRoot root)
            : base(root)
        {

        }

    }
}
