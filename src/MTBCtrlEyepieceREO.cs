using ZENLELIO.MTB.Api;


namespace ZENLELIO.MTB.MicControl
{

  /// <summary>Definition of the MTB Micorscope Controller eyepiece component class.</summary>
  public class MTBCtrlEyepieceREO : MTBCtrlEyepiece
  {

    #region constructor
    /// <summary>Constructs a MTBEyepiece.</summary>
    /// <param name="device">Controlls the device level parameters.</param>
    public MTBCtrlEyepieceREO(MTBCtrlDevice device)
      : base(device)
    {
    }
    #endregion constructor

    #region public functions

    /// <summary>Calculates the real total magnification</summary>
    /// <param name="magnParams">Magnification parameters to calculate the total magnification</param>
    public override void UpdateTotalMagnification(MagnificationParameters magnParams)
    {
      //  total magnification
      double newTotalMagnification = magnParams.TotalMagnification * m_Magnification;
      // Each event here fires before its field is stored, so handlers reading the fields still get
      // the old values.
      OnMTBTotalMagnificationChanged(newTotalMagnification);
      m_MagnificationParameters.TotalMagnification = newTotalMagnification;

      // field of view
      double newTotalFOV = m_FieldOfView / magnParams.TotalMagnification;
      // This divides by the incoming total, not by the one scaled by this eyepiece. For example,
      // 23 / 10 gives 2.3.
      OnMTBTotalFieldOfViewChanged(newTotalFOV);
      m_TotalFieldOfView = newTotalFOV;

      // depth of field
      double newDepthOfField = 0.0;
      // resolution
      double newResolution = 0.0;

      // Without coefficients, depth of field and resolution are reported as 0.
      if( magnParams.ZoomCoefficients != null )
      {
        // hier wird das Gesamt-ZoomFactor ausgerechnet
        if( magnParams.ZoomCoefficients[0] != double.MinValue )
        {
          // This is the Horner form of c0 + c1·z − c2·z² + c3·z³, scaled by the objective. For
          // example, coefficients 1,0,0,0 with objective 10 give 10, a depth of 34.94 and a
          // resolution of about 1.33. A zero factor yields infinity.
          double zoomFactor =
            (
              magnParams.ZoomCoefficients[0] +
              magnParams.ZoomMagnification * (magnParams.ZoomCoefficients[1] - magnParams.ZoomMagnification *
              (magnParams.ZoomCoefficients[2] - magnParams.ZoomMagnification * magnParams.ZoomCoefficients[3]))
            ) * magnParams.ObjectiveMagnification;

          // depth of field
          newDepthOfField = 3494.0 / (zoomFactor * zoomFactor);
          // resolution
          newResolution = 1 * 1000 / (75.06166076660156 * zoomFactor);
        }
        else
        {
          // für DICII und CA
          // depth of field
          newDepthOfField = 0.546 / (magnParams.ZoomCoefficients[1] * magnParams.ZoomCoefficients[1]);
          // This branch is used when the first coefficient is double.MinValue. For example, a
          // second coefficient of 0 gives 280 * 0.75 / 1000 = 0.21.
          newResolution = (560.0 / 2 * (0.75 - (0.002 * magnParams.ZoomCoefficients[1]))) / 1000;
        }
      }
      OnMTBDepthOfFieldChanged(newDepthOfField);
      m_DepthOfField = newDepthOfField;
      OnMTBResolutionChanged(newResolution);
      m_Resolution = newResolution;
    }
    #endregion public functions


  }
}
