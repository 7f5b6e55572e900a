/*
 * REO zoom whose status bit is 2, so the base reads the observation range and position fields, and
 * which also folds its zoom factor into the shared magnification parameters. After the base
 * hardware init it picks a coefficient set from the AD maximum. A position change rescales the
 * stored total magnification by the new zoom over the old one. UpdateTotalMagnification multiplies
 * an incoming total by the current zoom factor. Both work under the magnification lock before
 * handing on to the base.
 */
namespace ZENLELIO.MTB.MicControl
{
	public class MTBCtrlObservationZoomREO : MTBCtrlZoomREO
	{
		public static byte StatusBitNr = 2;

		protected double[] m_ZoomCoefficients;

		public MTBCtrlObservationZoomREO(MTBCtrlDevice device)
			: base(device)
		{
			m_BaseREOComponent.StatusBitNr = StatusBitNr;
		}		

		#region Overridden methods from base class MTBCtrlREO

		public override bool InitFromHardware()
		{
			if (!base.InitFromHardware())
				return false;

			// The AD maximum is read during base init, so a maximum above 10000 picks the first
			// coefficient set.
			if (m_MaxPositionADValue > 10000)
				m_ZoomCoefficients = new double[] { 0.6458, 1.3015, 0.0897, 0.0034 };
			else
				m_ZoomCoefficients = new double[] { 0.3031, 1.5889, 0.1032, 0.0056 };

			return true;
		}

		#endregion

		#region Overridden methods from base class MTBCtrlZoom

		public override void OnPositionChanged(int nPosition)
		{
			// An unchanged position returns early, so it makes neither a base notification nor a
			// magnification update.
			if (nPosition == m_Position)
				return;
			
			base.OnPositionChanged(nPosition);
			// A negative position, such as -1 from a failed read, skips the magnification update.
			if (nPosition >= 0)
			{
				// lock on m_MagnificationParameters while current zoom and total magnification are recalculated
				lock (MagnificationParametersSynchronizer)
				{
					double currentZoom = m_MagnificationParameters.ZoomMagnification;
					double newZoom = (double)nPosition / MTBCtrlZoom.m_ADToScaledFactor;
					// The old zoom is divided out and the new one applied: a total of 50 at zoom
					// 1.0 becomes 100 at zoom 2.0.
					double newTotalMagnification = m_MagnificationParameters.TotalMagnification / currentZoom * newZoom;
					// the order is important
					m_MagnificationParameters.TotalMagnification = newTotalMagnification;
					m_MagnificationParameters.ZoomMagnification = newZoom;
					m_MagnificationParameters.ZoomCoefficients = m_ZoomCoefficients;
					base.UpdateTotalMagnification(m_MagnificationParameters);
				}
			}
		}

		public override void UpdateTotalMagnification(MagnificationParameters magnParams)
		{
			// lock on m_MagnificationParameters while current zoom and total magnification are applied
			lock (MagnificationParametersSynchronizer)
			{
				// With no valid position the factor is 1.0, so the incoming total is left
				// unchanged.
				double zoomFactor = m_Position >= 0 ? (double)m_Position / MTBCtrlZoom.m_ADToScaledFactor : 1.0;
				magnParams.TotalMagnification *= zoomFactor;
				magnParams.ZoomMagnification = zoomFactor;
				magnParams.ZoomCoefficients = m_ZoomCoefficients;
				base.UpdateTotalMagnification(magnParams);
			}
		}

		#endregion

	}
}
