/*
 * Runs every sample read from the wrapped provider through ten peaking filters in series, one per
 * fixed centre frequency, with a separate set for each channel. Gains are stored per band and
 * shared by all channels. Every gain change rebuilds all the filters from the stored gains, the
 * sample rate and a fixed Q of 0.9.
 */
using NAudio.Dsp;
using NAudio.Wave;

namespace AudioMapper;

/// <summary>
/// A 10-band peaking-filter equalizer as a sample provider, so gains can
/// change live without tearing the stream down and rebuilding it.
/// </summary>
public sealed class Equalizer : ISampleProvider
{
    public static readonly int[] BandFrequencies =
        [31, 62, 125, 250, 500, 1000, 2000, 4000, 8000, 16000];

    private readonly ISampleProvider source;
    private readonly BiQuadFilter[,] filters;
    private readonly float[] bandGains = new float[BandFrequencies.Length];

    public Equalizer(ISampleProvider source)
    {
        this.source = source;
        // Filters form a channel-by-band grid, so stereo gets 2 × 10 = 20 filters, each keeping
        // its own history.
        filters = new BiQuadFilter[source.WaveFormat.Channels, BandFrequencies.Length];
        RebuildFilters();
    }

    public WaveFormat WaveFormat => source.WaveFormat;

    public void SetBandGain(int bandIndex, float gain)
    {
        // The gain is passed to PeakingEQ as decibels. Rebuilding replaces every filter object, so
        // all filter history restarts.
        bandGains[bandIndex] = gain;
        RebuildFilters();
    }

    public float GetBandGain(int bandIndex) => bandGains[bandIndex];

    public int Read(float[] buffer, int offset, int count)
    {
        int read = source.Read(buffer, offset, count);
        int channels = WaveFormat.Channels;

        for (int i = 0; i < read; i++)
        {
            // The channel comes from the position within this read, so a read must start on a
            // frame boundary. In stereo, i = 3 maps to channel 1.
            int ch = i % channels;
            float sample = buffer[offset + i];
            for (int band = 0; band < BandFrequencies.Length; band++)
            {
                // Each band's output feeds the next band, so the band gains add up in decibels
                // where bands overlap.
                sample = filters[ch, band].Transform(sample);
            }
            buffer[offset + i] = sample;
        }

        return read;
    }

    private void RebuildFilters()
    {
        for (int ch = 0; ch < WaveFormat.Channels; ch++)
        {
            for (int band = 0; band < BandFrequencies.Length; band++)
            {
                filters[ch, band] = BiQuadFilter.PeakingEQ(
                    WaveFormat.SampleRate,
                    BandFrequencies[band],
                    0.9f,
                    bandGains[band]);
            }
        }
    }
}
