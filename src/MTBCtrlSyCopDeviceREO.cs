/*
 * Forwards the root to the REO base, then overwrites the empty application name it set.
 */
namespace ZENLELIO.MTB.MicControl
{
    public class MTBCtrlSyCopDeviceREO : MTBCtrlDeviceREO
    {
        public MTBCtrlSyCopDeviceREO(MTBCtrlRoot root)
            : base(root)
        {
            m_ApplicationNameDefine = "Sycop";
        }
    }
}
