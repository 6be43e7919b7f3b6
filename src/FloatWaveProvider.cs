using NAudio.Wave;

namespace AudioMapper;

/// <summary>
/// Converts float samples from an ISampleProvider into the raw byte stream
/// WasapiOut expects. The buffer grows whenever a read needs more room, and
/// never shrinks.
/// </summary>
public sealed class FloatWaveProvider : IWaveProvider
{
    private readonly ISampleProvider source;
    private float[] sampleBuffer;

    public FloatWaveProvider(ISampleProvider source, WaveFormat waveFormat)
    {
        this.source = source;
        WaveFormat = waveFormat;
        sampleBuffer = new float[4096];
    }

    public WaveFormat WaveFormat { get; }

    public int Read(byte[] buffer, int offset, int count)
    {
        // count is in bytes, so 4096 bytes asks for 1024 samples; leftover bytes short of a whole
        // sample are not filled.
        int required = count / 4; // float -> 4 bytes per sample
        if (sampleBuffer.Length < required)
        {
            sampleBuffer = new float[required];
        }

        int samples = source.Read(sampleBuffer, 0, required);
        // Copies raw float bits, so WaveFormat must be 32-bit IEEE float.
        Buffer.BlockCopy(sampleBuffer, 0, buffer, offset, samples * 4);
        return samples * 4;
    }
}
