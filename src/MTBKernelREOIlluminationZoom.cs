/*
 * REO zoom whose status bit is 3, so it reads the illumination range and position fields.
 */
namespace ZENLELIO.MTB.MicControl
{
	public class MTBCtrlIlluminationZoomREO : MTBCtrlZoomREO, ZENLELIO.MTB.Api.IMTBCoupledZoomZoom
	{
		public static byte StatusBitNr = 3;

		public MTBCtrlIlluminationZoomREO(MTBCtrlDevice device)
			: base(device)
		{
			m_BaseREOComponent.StatusBitNr = StatusBitNr;
		}
	}
}
