/*
 * Tests the speaker-layout registry: finding layouts by id, adding and updating user definitions,
 * finding an equivalent speaker set on another layout, and mapping between targets, speaker ids
 * and channels. The registry and the selected layout are shared static state, so the registration
 * test removes its own definition and the equivalence test selects the layouts it needs.
 */
using AudioCapture;
using Xunit;

namespace AudioMapper.Tests;

public class SpeakerConfigTests
{
    [Fact]
    public void LayoutsAreFoundByIdAndAnUnknownIdGivesNothing()
    {
        // The 5.1 layout has six speakers, and mono has only the front left.
        Assert.Equal(6, SpeakerConfigFactory.GetLayout("5.1")!.Speakers.Count);
        Assert.Equal(new[] { TargetOutChannel.FrontLeft }, SpeakerConfigFactory.GetLayout("mono")!.Speakers);
        Assert.Null(SpeakerConfigFactory.GetLayout("9.2"));
    }

    [Fact]
    public void RegisterOrUpdateAddsANewDefinitionAndUpdatesAnExistingOneInPlace()
    {
        // A freshly created id, so the definition cannot clash with ones already registered.
        var id = SpeakerConfigDefs.CreateUserDefinitionId();
        var count = SpeakerConfigDefs.GetDefinitions().Count;
        SpeakerConfigFactory.RegisterOrUpdate(new SpeakerConfigDefinition { Id = id, Label = "Quad", LayoutId = "5.1", ActiveSpeakers = new() { "FL", "FR", "RL", "RR" } });
        var added = SpeakerConfigDefs.GetDefinition(id)!;

        // The same id again: the existing object is updated and nothing new is added.
        SpeakerConfigFactory.RegisterOrUpdate(new SpeakerConfigDefinition { Id = id, Label = "Front", LayoutId = "5.1", ActiveSpeakers = new() { "FL", "FR" } });

        Assert.Equal(count + 1, SpeakerConfigDefs.GetDefinitions().Count);
        // The definition must be the same instance as before, updated in place.
        Assert.Same(added, SpeakerConfigDefs.GetDefinition(id));
        Assert.Equal("Front", added.Label);
        // The layout built from the definition follows the update, with two speakers instead of
        // four.
        Assert.Equal(new[] { TargetOutChannel.FrontLeft, TargetOutChannel.FrontRight }, SpeakerConfigFactory.GetLayout(id)!.Speakers);
        Assert.Contains(added, SpeakerConfigDefs.GetUserDefinitions());
        Assert.True(SpeakerConfigDefs.RemoveUserDefinition(id));
        // The built-in stereo definition cannot be removed.
        Assert.False(SpeakerConfigDefs.RemoveUserDefinition(SpeakerConfigDefs.StereoId));
    }

    [Fact]
    public void AnEquivalentSpeakerSetIsFoundOnlyOnAnotherLayout()
    {
        // Equivalence looks only at layouts other than the selected one. With 7.1 selected, FL and
        // FR in either order match Stereo.
        SpeakerConfigFactory.SelectLayout("7.1");
        Assert.Equal((true, "Stereo"), SpeakerConfigFactory.HasEquivalentSpeakerSetAcrossLayouts(new[] { TargetOutChannel.FrontRight, TargetOutChannel.FrontLeft }));
        Assert.False(SpeakerConfigFactory.HasEquivalentSpeakerSetAcrossLayouts(new[] { TargetOutChannel.FrontLeft, TargetOutChannel.Center }).found);

        SpeakerConfigFactory.SelectLayout(SpeakerConfigDefs.StereoId);
        // With Stereo itself selected, the same pair finds no match on another layout.
        Assert.False(SpeakerConfigFactory.HasEquivalentSpeakerSetAcrossLayouts(new[] { TargetOutChannel.FrontLeft, TargetOutChannel.FrontRight }).found);
    }

    [Fact]
    public void SpeakerIdsAndDefinitionChannelsFollowTheTargets()
    {
        // Duplicates are dropped and the result comes out in a fixed order, whatever the input
        // order: SR, FL, LFE, FL gives FL, LFE, SR.
        Assert.Equal(new[] { "FL", "LFE", "SR" }, SpeakerTargetMapper.SpeakerIdsFor(new[] { TargetOutChannel.SideRight, TargetOutChannel.FrontLeft, TargetOutChannel.Lfe, TargetOutChannel.FrontLeft }));
        // The first three definitions have 2, 6 and 8 output channels.
        Assert.Equal(new[] { 2, 6, 8 }, SpeakerConfigDefs.GetDefinitions().Take(3).Select(d => d.GetOutChannels().Count));

        // Turning IncludeLfe off drops LFE, leaving seven of the 7.1 layout's eight channels.
        var withoutLfe = new SpeakerConfigDefinition { LayoutId = "7.1", IncludeLfe = false };
        Assert.Equal(7, withoutLfe.GetOutChannels().Count);
        Assert.DoesNotContain(TargetOutChannel.Lfe, withoutLfe.GetOutChannels());
    }
}
