/*
 * Observation zoom on status bit 2 that also implements the coupled-zoom interface.
 */
namespace ZENLELIO.MTB.MicControl
{
	public class MTBCtrlObservationZoomCoupledREO : MTBCtrlObservationZoomREO, ZENLELIO.MTB.Api.IMTBCoupledZoomZoom
	{
		public MTBCtrlObservationZoomCoupledREO(MTBCtrlDevice device)
			: base(device)
		{
		}
	}
}
