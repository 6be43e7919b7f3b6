// Stand-in for loudness correction: it keeps the correction state and computes no correction.
namespace AudioCapture;

/// <summary>
/// The loudness-correction state: its switches, the metadata fingerprint of the loaded preset,
/// and whether a correction is still due.
/// </summary>
public sealed class LoudnessController
{
    public bool AutoEnabled { get; private set; }
    public bool SwitchPrewarmEnabled { get; private set; }
    public bool BenefitsFromConvolution { get; private set; }
    public bool ConvolutionPending { get; private set; }
    public string? MetadataFingerprint { get; private set; }

    public void ApplyUiState(bool autoEnabled, bool switchPrewarmEnabled, bool benefitsFromConvolution, bool convolutionPending, string? metadataFingerprint)
    {
        AutoEnabled = autoEnabled;
        SwitchPrewarmEnabled = switchPrewarmEnabled;
        BenefitsFromConvolution = benefitsFromConvolution;
        ConvolutionPending = convolutionPending;
        MetadataFingerprint = metadataFingerprint;
    }

    /// <summary>
    /// Marks a correction as due after a change that moves the loudness, such as a balance.
    /// </summary>
    public void MarkPending()
    {
        ConvolutionPending = true;
    }
}
