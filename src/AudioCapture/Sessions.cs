// Stand-in for per-application routing. NAudio 2.2.1 keeps process loopback capture internal,
// and such a capture would outgrow its callers, so none is made. This file records, restores and
// reports the session bindings; each application's sound still reaches the speakers through the
// one endpoint capture and the source sends.
using System.ComponentModel;

namespace AudioCapture;

/// <summary>
/// Holder of the session binding type.
/// </summary>
public static class AudioRouting
{
    /// <summary>
    /// What is kept about one audio session: whether it is routed and to which two speakers
    /// (TargetOutChannel values).
    /// </summary>
    public sealed class SessionSourceBinding
    {
        public string PairId { get; set; } = string.Empty;
        public uint ProcessId { get; set; }
        public string ExecutableName { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public bool Enabled { get; set; }
        public string RecordingDeviceId { get; set; } = string.Empty;
        public int Left { get; set; }
        public int Right { get; set; }
    }
}

/// <summary>
/// The session bindings by pair id.
/// </summary>
public sealed class SessionRoutingTable
{
    private readonly Dictionary<string, AudioRouting.SessionSourceBinding> bindings = new(StringComparer.Ordinal);

    public IReadOnlyDictionary<string, AudioRouting.SessionSourceBinding> Bindings => bindings;

    internal void Set(string pairId, AudioRouting.SessionSourceBinding binding) => bindings[pairId] = binding;

    internal void Remove(string pairId) => bindings.Remove(pairId);
}

/// <summary>
/// One audio session playing into the source endpoint.
/// </summary>
public sealed class SessionSource : INotifyPropertyChanged
{
    private bool isSelected;

    public SessionSource(uint sessionProcessId, string sessionName, string description)
    {
        SessionProcessId = sessionProcessId;
        SessionName = sessionName;
        Description = description;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool IsSelected
    {
        get => isSelected;
        set
        {
            if (isSelected == value)
            {
                return;
            }

            isSelected = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }

    public uint SessionProcessId { get; }

    /// <summary>
    /// The executable's name, without extension.
    /// </summary>
    public string SessionName { get; }
    public string Description { get; }

    /// <summary>
    /// Executable and process id, so a program started again gets a new pair id.
    /// </summary>
    public string PairId => $"{SessionName}:{SessionProcessId}";
}

/// <summary>
/// A row of the session list: the session and the two speakers it goes to. It reports the
/// source's IsSelected as its own, so one subscription sees every change of the row.
/// </summary>
public sealed class SessionMappingEntry : INotifyPropertyChanged
{
    private OutputChannelOption? leftTarget;
    private OutputChannelOption? rightTarget;

    public SessionMappingEntry(SessionSource source)
    {
        Source = source;
        PairId = source.PairId;
        source.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SessionSource.IsSelected))
            {
                OnPropertyChanged(nameof(SessionSource.IsSelected));
            }
        };
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string PairId { get; }
    public SessionSource Source { get; }

    public OutputChannelOption? LeftTarget
    {
        get => leftTarget;
        set
        {
            if (leftTarget == value)
            {
                return;
            }

            leftTarget = value;
            OnPropertyChanged(nameof(LeftTarget));
        }
    }

    public OutputChannelOption? RightTarget
    {
        get => rightTarget;
        set
        {
            if (rightTarget == value)
            {
                return;
            }

            rightTarget = value;
            OnPropertyChanged(nameof(RightTarget));
        }
    }

    private void OnPropertyChanged(string propertyName) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}

/// <summary>
/// A speaker a session can be sent to; shown by its label.
/// </summary>
public sealed class OutputChannelOption
{
    public OutputChannelOption(TargetOutChannel channel, string label)
    {
        Channel = channel;
        Label = label;
    }

    public TargetOutChannel Channel { get; }
    public string Label { get; }

    public override string ToString() => Label;

    /// <summary>
    /// One option per speaker, front left to side right.
    /// </summary>
    public static List<OutputChannelOption> GetOutputChannelOptions() =>
        Enum.GetValues<TargetOutChannel>()
            .Where(channel => channel != TargetOutChannel.CurrentSpeakerConfiguration)
            .Select(channel => new OutputChannelOption(channel, SpeakerTargetMapper.SpeakerLabel(channel)))
            .ToList();
}
