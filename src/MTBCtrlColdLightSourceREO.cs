namespace ZENLELIO.MTB.MicControl
{
  using ZENLELIO.MTB.Api;

  /// <summary>
  /// REO cold light source
  /// </summary>
  public class MTBCtrlColdLightSourceREO : MTBCtrlLampREO
  {
    /// <summary>
    /// Constructor
    /// </summary>
    public MTBCtrlColdLightSourceREO(MTBCtrlDevice device)
      : base(device)
    {
    }
  }
}
