using NAudio.CoreAudioApi;

namespace AudioMapper;

/// <summary>
/// A source the mapper can capture from: a recording endpoint, or a render endpoint captured in
/// loopback. The device dialog's combo shows it through ToString.
/// </summary>
public sealed class SourceDeviceOption
{
    public SourceDeviceOption(MMDevice device, string displayName, bool useLoopback)
    {
        Device = device;
        DisplayName = displayName;
        UseLoopback = useLoopback;
    }

    public MMDevice Device { get; }

    public string DisplayName { get; }

    /// <summary>
    /// True when Device is a render endpoint whose output is captured in loopback.
    /// </summary>
    public bool UseLoopback { get; }

    public override string ToString() => DisplayName;
}

/// <summary>
/// One entry of the capture and output device combos: the endpoint id and the name shown.
/// </summary>
public sealed class DisplayDeviceItem
{
    public DisplayDeviceItem(string id, string name)
    {
        Id = id;
        Name = name;
    }

    public string Id { get; }

    public string Name { get; }

    public override string ToString() => Name;
}
