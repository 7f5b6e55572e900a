/*
 * Inherits all REO queueing and monitoring; the constructor only forwards the root.
 */
namespace ZENLELIO.MTB.MicControl
{
    public class MTBCtrlElectronicModuleDeviceREO : MTBCtrlDeviceREO
    {
        public MTBCtrlElectronicModuleDeviceREO(MTBCtrlRoot root)
            : base(root)
        {

        }
    }
}
