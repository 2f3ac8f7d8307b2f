/*
 * Checks the alert overlay raised when the Drabeno spawn signal names the local player. For each
 * HUD theme the overlay sits under a different parent and contains a theme-specific part. It ducks
 * game audio to -13 and takes over the HUD, and after its run everything returns. UiThemeState is
 * static, so Dispose resets it to Vanilla before ending the world, and no theme leaks into the
 * next test.
 */
using System;
using System.Linq;
using StandIns;
using TMPro;
using UnityEngine;
using Xunit;
using ZENRIRIXCompany.Experience.UITheme;
using ZENRIRIXCore.Modules.Drabeno;
using ZENRIRIXCore.Modules.Hud;

namespace Program.Tests;

public sealed class OverlayTests : IDisposable
{
    public void Dispose()
    {
        UiThemeState.CurrentHudTheme = HudTheme.Vanilla;
        World.End();
    }

    /// <summary>
    /// The overlay appears under one of two names depending on theme, so both are tried.
    /// </summary>
    private static GameObject Overlay() =>
        GameObject.Find("ZENRIRIX_DrabenoSpawnOverlay") ?? GameObject.Find("ZENRIRIX_DrabenoImmersiveAlert");

    [Theory]
    [InlineData(HudTheme.Vanilla, "HeaderBar", "Canvas")]
    [InlineData(HudTheme.Hairline, "HairlineBand", "Canvas")]
    [InlineData(HudTheme.Immersive, "VisorScatter", "SuitGlassPlane")]
    public void J5_He_found_you_plays_in_the_theme_with_the_audio_ducked_then_ends(HudTheme theme, string themePart, string parent)
    {
        World.Host();
        UiThemeState.CurrentHudTheme = theme;
        DrabenoSpawnedSignal.Raise(0);
        // After one second the overlay is fully visible.
        World.Run(1f);

        var overlay = Overlay();
        Assert.Equal(parent, overlay.transform.parent.name);
        Assert.Contains(overlay.GetComponentsInChildren<Transform>(true), t => t.name == themePart);
        Assert.Equal("HE FOUND YOU", overlay.GetComponentsInChildren<TextMeshProUGUI>(true).First(t => t.name == "Headline").text);
        Assert.Equal(1f, overlay.GetComponent<CanvasGroup>().alpha);
        Assert.Equal(-13f, SoundManager.Instance.DiageticMasterVolume);
        Assert.True(AlertTakeoverHudSignal.IsActive);
        // Only the Immersive theme hides every HUD element.
        Assert.Equal(theme == HudTheme.Immersive, HUDManager.Instance.HUDElements.All(e => e.canvasGroup.alpha == 0f));

        // Four seconds in total is enough for the overlay to end and everything to be restored.
        World.Run(3f);
        Assert.Null(Overlay());
        Assert.Equal(0f, SoundManager.Instance.DiageticMasterVolume);
        Assert.False(AlertTakeoverHudSignal.IsActive);
        Assert.All(HUDManager.Instance.HUDElements, e => Assert.Equal(1f, e.canvasGroup.alpha));
    }

    [Fact]
    public void No_overlay_for_another_player_or_a_dead_one_and_it_stops_when_the_player_dies()
    {
        World.Host();
        // The signal names player 1 while player 0 is local, so nothing is shown.
        DrabenoSpawnedSignal.Raise(1);
        Frames.Step();
        Assert.Null(Overlay());

        DrabenoSpawnedSignal.Raise(0);
        World.Run(0.5f);
        // Dying halfway through removes the overlay and restores the audio within 0.1 s.
        GameScene.Kill(0);
        World.Run(0.1f);
        Assert.Null(Overlay());
        Assert.Equal(0f, SoundManager.Instance.DiageticMasterVolume);

        // A dead player gets no overlay at all.
        DrabenoSpawnedSignal.Raise(0);
        Frames.Step();
        Assert.Null(Overlay());
    }
}
