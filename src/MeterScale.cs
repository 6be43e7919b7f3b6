namespace AudioMapper;

/// <summary>
/// Scales for the monitor readouts: the pair monitors work on 0..MeterMaximum.
/// </summary>
public static class MeterScale
{
    public const double MeterMaximum = 100;

    /// <summary>
    /// A 0..1 peak as a device meter shows it, on the 0..MeterMaximum scale. Negative peaks read 0.
    /// </summary>
    public static double ApproximateDeviceMeterFromRelative(double relative) =>
        Math.Max(0, relative) * MeterMaximum;

    /// <summary>
    /// A 0..1 level on a scale of the given size, to one decimal. For example 0.5 on 256 is 128.
    /// Negative levels read 0.
    /// </summary>
    public static double MeterValueFromLevel(double level, double scale) =>
        Math.Round(Math.Max(0, level) * scale, 1);
}
