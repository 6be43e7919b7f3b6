using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AudioCapture;

/// <summary>
/// The eight speaker outputs in channel order (FL, FR, C, LFE, RL, RR, SL, SR), so a value cast to int is
/// the output channel index. CurrentSpeakerConfiguration is not a speaker: it names the whole current set.
/// </summary>
public enum TargetOutChannel
{
    FrontLeft = 0,
    FrontRight,
    Center,
    Lfe,
    RearLeft,
    RearRight,
    SideLeft,
    SideRight,
    CurrentSpeakerConfiguration
}

/// <summary>
/// A named speaker set: one of the built-in layouts, or the speakers of a speaker configuration.
/// </summary>
public sealed class SpeakerLayout
{
    public string Id { get; init; } = string.Empty;

    public string Name { get; init; } = string.Empty;

    public IReadOnlyList<TargetOutChannel> Speakers { get; init; } = Array.Empty<TargetOutChannel>();
}

/// <summary>
/// A speaker configuration as the layout combo lists it. User definitions are stored as JSON with the
/// settings, so every property a user can change has a setter.
/// </summary>
public sealed class SpeakerConfigDefinition
{
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// The combo's SelectedValuePath, which is the definition id.
    /// </summary>
    [JsonIgnore]
    public string Value => Id;

    public string Label { get; set; } = string.Empty;

    public string LayoutId { get; set; } = SpeakerConfigDefs.StereoId;

    public bool IncludeLfe { get; set; } = true;

    /// <summary>
    /// Speaker ids ("FL", "FR", "C", "LFE", "RL", "RR", "SL", "SR"). Empty means every speaker of the layout.
    /// </summary>
    public List<string> ActiveSpeakers { get; set; } = new();

    /// <summary>
    /// The speakers this configuration plays on: the active speakers, or the layout's when none are set,
    /// without the LFE when IncludeLfe is false.
    /// </summary>
    public HashSet<TargetOutChannel> GetOutChannels()
    {
        var targets = ActiveSpeakers.Count > 0
            ? SpeakerTargetMapper.TargetsFor(ActiveSpeakers)
            : SpeakerConfigFactory.GetBuiltInLayout(LayoutId)?.Speakers.ToHashSet() ?? new HashSet<TargetOutChannel>();
        if (!IncludeLfe)
        {
            targets.Remove(TargetOutChannel.Lfe);
        }

        return targets;
    }
}

/// <summary>
/// The speaker configurations: the built-in Stereo, 5.1 and 7.1 (in that order, which the preset code
/// selects by index), then the user's own.
/// </summary>
public static class SpeakerConfigDefs
{
    public const string StereoId = "stereo";

    private const int BuiltInCount = 3;

    private static readonly ObservableCollection<SpeakerConfigDefinition> Definitions = new()
    {
        new SpeakerConfigDefinition { Id = StereoId, Label = "Stereo", LayoutId = "stereo", ActiveSpeakers = new() { "FL", "FR" } },
        new SpeakerConfigDefinition { Id = "5.1", Label = "5.1 Surround", LayoutId = "5.1", ActiveSpeakers = new() { "FL", "FR", "C", "LFE", "RL", "RR" } },
        new SpeakerConfigDefinition { Id = "7.1", Label = "7.1 Surround", LayoutId = "7.1", ActiveSpeakers = new() { "FL", "FR", "C", "LFE", "RL", "RR", "SL", "SR" } }
    };

    private static readonly ReadOnlyObservableCollection<SpeakerConfigDefinition> ReadOnlyDefinitions = new(Definitions);

    private static readonly JsonSerializerOptions ExportOptions = new() { WriteIndented = true };

    /// <summary>
    /// One live list: a combo bound to it follows every add, import and delete.
    /// </summary>
    public static IReadOnlyList<SpeakerConfigDefinition> GetDefinitions() => ReadOnlyDefinitions;

    public static SpeakerConfigDefinition? GetDefinition(string? id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return null;
        }

        return Definitions.FirstOrDefault(definition => string.Equals(definition.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    public static bool IsBuiltIn(SpeakerConfigDefinition definition) => Definitions.IndexOf(definition) is >= 0 and < BuiltInCount;

    /// <summary>
    /// The user definitions, for the settings file.
    /// </summary>
    public static List<SpeakerConfigDefinition> GetUserDefinitions() => Definitions.Skip(BuiltInCount).ToList();

    /// <summary>
    /// Replaces the user definitions with those from the settings file. Entries without an id or label, or
    /// whose id is already taken, are left out.
    /// </summary>
    public static void LoadUserDefinitions(IEnumerable<SpeakerConfigDefinition>? definitions)
    {
        while (Definitions.Count > BuiltInCount)
        {
            Definitions.RemoveAt(Definitions.Count - 1);
        }

        foreach (var definition in definitions ?? Enumerable.Empty<SpeakerConfigDefinition>())
        {
            if (!string.IsNullOrWhiteSpace(definition.Id) &&
                !string.IsNullOrWhiteSpace(definition.Label) &&
                GetDefinition(definition.Id) == null)
            {
                Definitions.Add(definition);
            }
        }
    }

    /// <summary>
    /// Removes a user definition. Built-in definitions stay; the result tells whether one was removed.
    /// </summary>
    public static bool RemoveUserDefinition(string id)
    {
        var definition = GetDefinition(id);
        if (definition == null || IsBuiltIn(definition))
        {
            return false;
        }

        return Definitions.Remove(definition);
    }

    /// <summary>
    /// A new id no definition or layout uses: "user-1", "user-2", ...
    /// </summary>
    public static string CreateUserDefinitionId()
    {
        var number = 1;
        while (GetDefinition($"user-{number}") != null || SpeakerConfigFactory.GetBuiltInLayout($"user-{number}") != null)
        {
            number++;
        }

        return $"user-{number}";
    }

    public static string SerializeDefinition(SpeakerConfigDefinition definition) => JsonSerializer.Serialize(definition, ExportOptions);

    /// <summary>
    /// Reads an exported definition. Null when the text is not JSON, or has no label, an unknown layout
    /// or an unknown speaker id.
    /// </summary>
    public static SpeakerConfigDefinition? DeserializeDefinition(string json)
    {
        SpeakerConfigDefinition? definition;
        try
        {
            definition = JsonSerializer.Deserialize<SpeakerConfigDefinition>(json);
        }
        catch (JsonException)
        {
            return null;
        }

        if (definition == null ||
            string.IsNullOrWhiteSpace(definition.Label) ||
            SpeakerConfigFactory.GetBuiltInLayout(definition.LayoutId) == null ||
            definition.ActiveSpeakers == null ||
            definition.ActiveSpeakers.Any(id => !SpeakerTargetMapper.TryGetTarget(id, out _)))
        {
            return null;
        }

        return definition;
    }

    /// <summary>
    /// Adds a definition, or copies it onto the one with the same id, which keeps that instance (and a
    /// combo selection of it) in place.
    /// </summary>
    internal static void AddOrUpdate(SpeakerConfigDefinition definition)
    {
        var existing = GetDefinition(definition.Id);
        if (existing == null)
        {
            Definitions.Add(definition);
            return;
        }

        existing.Label = definition.Label;
        existing.LayoutId = definition.LayoutId;
        existing.IncludeLfe = definition.IncludeLfe;
        existing.ActiveSpeakers = definition.ActiveSpeakers.ToList();
    }
}

/// <summary>
/// The speaker layouts and the layout the output currently uses.
/// </summary>
public static class SpeakerConfigFactory
{
    private static readonly SpeakerLayout[] Layouts =
    {
        new() { Id = "mono", Name = "Mono", Speakers = new[] { TargetOutChannel.FrontLeft } },
        new() { Id = "stereo", Name = "Stereo", Speakers = new[] { TargetOutChannel.FrontLeft, TargetOutChannel.FrontRight } },
        new()
        {
            Id = "5.1",
            Name = "5.1",
            Speakers = new[]
            {
                TargetOutChannel.FrontLeft, TargetOutChannel.FrontRight, TargetOutChannel.Center, TargetOutChannel.Lfe,
                TargetOutChannel.RearLeft, TargetOutChannel.RearRight
            }
        },
        new()
        {
            Id = "7.1",
            Name = "7.1",
            Speakers = new[]
            {
                TargetOutChannel.FrontLeft, TargetOutChannel.FrontRight, TargetOutChannel.Center, TargetOutChannel.Lfe,
                TargetOutChannel.RearLeft, TargetOutChannel.RearRight, TargetOutChannel.SideLeft, TargetOutChannel.SideRight
            }
        }
    };

    public static SpeakerLayout CurrentOutputLayout { get; private set; } = Layouts[1];

    /// <summary>
    /// Makes the layout (or configuration) with this id the current one. An unknown id changes nothing.
    /// </summary>
    public static void SelectLayout(string id)
    {
        var layout = GetLayout(id);
        if (layout != null)
        {
            CurrentOutputLayout = layout;
        }
    }

    /// <summary>
    /// A speaker configuration id gives a layout of that configuration's speakers; otherwise the built-in
    /// layout with this id, or null.
    /// </summary>
    public static SpeakerLayout? GetLayout(string id)
    {
        var definition = SpeakerConfigDefs.GetDefinition(id);
        if (definition != null)
        {
            return new SpeakerLayout
            {
                Id = definition.Id,
                Name = definition.Label,
                Speakers = definition.GetOutChannels().Order().ToArray()
            };
        }

        return GetBuiltInLayout(id);
    }

    public static SpeakerLayout? GetBuiltInLayout(string? id) =>
        Layouts.FirstOrDefault(layout => string.Equals(layout.Id, id, StringComparison.OrdinalIgnoreCase));

    public static IReadOnlyList<SpeakerLayout> GetLayouts() => Layouts;

    public static HashSet<TargetOutChannel> GetActiveTargets() => CurrentOutputLayout.Speakers.ToHashSet();

    public static void RegisterOrUpdate(SpeakerConfigDefinition definition) => SpeakerConfigDefs.AddOrUpdate(definition);

    /// <summary>
    /// Looks for another layout, or a configuration built on another layout, with exactly this speaker set
    /// and gives its name. The current layout itself does not count.
    /// </summary>
    public static (bool found, string? altName) HasEquivalentSpeakerSetAcrossLayouts(IEnumerable<TargetOutChannel> targets)
    {
        var wanted = targets.ToHashSet();
        var currentId = CurrentOutputLayout.Id;
        foreach (var layout in Layouts)
        {
            if (!string.Equals(layout.Id, currentId, StringComparison.OrdinalIgnoreCase) && wanted.SetEquals(layout.Speakers))
            {
                return (true, layout.Name);
            }
        }

        foreach (var definition in SpeakerConfigDefs.GetDefinitions())
        {
            if (!string.Equals(definition.Id, currentId, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(definition.LayoutId, currentId, StringComparison.OrdinalIgnoreCase) &&
                wanted.SetEquals(definition.GetOutChannels()))
            {
                return (true, definition.Label);
            }
        }

        return (false, null);
    }
}

/// <summary>
/// Converts between speakers and their short ids and labels.
/// </summary>
public static class SpeakerTargetMapper
{
    private static readonly string[] SpeakerIds = { "FL", "FR", "C", "LFE", "RL", "RR", "SL", "SR" };

    private static readonly string[] SpeakerLabels =
    {
        "Front Left", "Front Right", "Center", "LFE", "Rear Left", "Rear Right", "Side Left", "Side Right"
    };

    /// <summary>
    /// The ids of the speakers among the targets, in channel order and without repeats.
    /// </summary>
    public static List<string> SpeakerIdsFor(IEnumerable<TargetOutChannel> targets) =>
        targets.Where(IsSpeaker).Distinct().Order().Select(TargetToSpeakerId).ToList();

    public static HashSet<TargetOutChannel> TargetsFor(IEnumerable<string> speakerIds)
    {
        var targets = new HashSet<TargetOutChannel>();
        foreach (var id in speakerIds)
        {
            if (TryGetTarget(id, out var target))
            {
                targets.Add(target);
            }
        }

        return targets;
    }

    public static bool TryGetTarget(string? speakerId, out TargetOutChannel target)
    {
        var index = Array.FindIndex(SpeakerIds, id => string.Equals(id, speakerId?.Trim(), StringComparison.OrdinalIgnoreCase));
        target = (TargetOutChannel)Math.Max(index, 0);
        return index >= 0;
    }

    public static string TargetToSpeakerId(TargetOutChannel target) => IsSpeaker(target) ? SpeakerIds[(int)target] : target.ToString();

    public static string SpeakerLabel(TargetOutChannel target) => IsSpeaker(target) ? SpeakerLabels[(int)target] : "Current configuration";

    private static bool IsSpeaker(TargetOutChannel target) => target is >= TargetOutChannel.FrontLeft and <= TargetOutChannel.SideRight;
}
