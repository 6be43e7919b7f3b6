namespace AudioMapper;

/// <summary>
/// One snapshot of the mixer's readings for the speaker-pair monitors. Levels, peak risks and the
/// input peak are 0..1; the master meter and the density losses are on the meters' 0..100 scale.
/// </summary>
public sealed class LiveStats
{
    public double InputPeakAbs { get; init; }
    public double MasterMeter { get; init; }
    public double DensityLowLoss { get; init; }
    public double DensityMidLoss { get; init; }
    public double DensityHighLoss { get; init; }

    /// <summary>
    /// Each speaker's peak level after the mix and before the protection stages.
    /// </summary>
    public double PreNormalizationFrontLeftLevel { get; init; }
    public double PreNormalizationFrontRightLevel { get; init; }
    public double PreNormalizationCenterLevel { get; init; }
    public double PreNormalizationLfeLevel { get; init; }
    public double PreNormalizationRearLeftLevel { get; init; }
    public double PreNormalizationRearRightLevel { get; init; }
    public double PreNormalizationSideLeftLevel { get; init; }
    public double PreNormalizationSideRightLevel { get; init; }

    /// <summary>
    /// The largest gain reduction protection applied to each speaker; above 0 once it acted.
    /// </summary>
    public double FrontLeftPeakRisk { get; init; }
    public double FrontRightPeakRisk { get; init; }
    public double CenterPeakRisk { get; init; }
    public double LfePeakRisk { get; init; }
    public double RearLeftPeakRisk { get; init; }
    public double RearRightPeakRisk { get; init; }
    public double SideLeftPeakRisk { get; init; }
    public double SideRightPeakRisk { get; init; }

    public double RearLeftLevel { get; init; }
    public double RearRightLevel { get; init; }
}
