/*
 * Tests the mod's smaller rules one at a time. They cover the easing curves, the fallback from a
 * trigger's own strength and duration to the global ones, and TaskFunctions.WaitWhile's loop,
 * timeout and cancellation. They also cover game hooks that must buzz only when the game's own
 * method acted.
 */
using System.Diagnostics;
using Celeste;
using Celeste.Mod.CelesteButtplug;
using Microsoft.Xna.Framework;
using Xunit;
using NewSettings = Celeste.Mod.CelesteButtplug.Settings;

namespace CelesteButtplug.Tests;

public class RuleTests
{
    [Theory]
    [InlineData(EasingFunction.Linear, 0.75f, 0.75)]
    [InlineData(EasingFunction.EaseInOutCubic, 0.25f, 0.0625)]
    [InlineData(EasingFunction.EaseInOutCubic, 0.75f, 0.9375)]
    [InlineData(EasingFunction.EaseOutBounce, 0.2f, 0.3025)]
    [InlineData(EasingFunction.EaseOutBounce, 0.5f, 0.765625)]
    [InlineData(EasingFunction.EaseInBounce, 0.8f, 0.6975)]
    [InlineData(EasingFunction.EaseInBack, 0.5f, -0.0876975)]
    [InlineData(EasingFunction.EaseOutElastic, 1f, 1)]
    [InlineData(EasingFunction.EaseInExpo, 0f, 0)]
    [InlineData((EasingFunction)99, 0.3f, 0.3)]
    public void EasingCurves(EasingFunction curve, float x, double expected)
    {
        // For example, 0.0625 equals 4 × 0.25³, and 0.9375 equals 1 − 0.0625. The undefined value
        // 99 is expected to pass x through unchanged, like Linear.
        Assert.Equal(expected, curve.GetEasedValue(x), 0.00001);
    }

    [Fact]
    public void FinalStrengthAndMillisFallBackToTheGlobalValues()
    {
        // Building the module with these settings supplies the global 60 and 500 that the second
        // trigger falls back to. The object itself is discarded.
        _ = new CelesteButtplugModule { _Settings = new NewSettings.CelesteButtplugModuleSettings { Strength = 60, Millis = 500 } };
        NewSettings.TriggerSubMenu own = new() { Strength = 10, Millis = 20, OverrideGlobalStrength = true, OverrideGlobalMillis = true };
        NewSettings.TriggerSubMenu global = new() { Strength = 10, Millis = 20 };

        Assert.Equal((10, 20), (own.GetFinalStrength(), own.GetFinalMillis()));
        Assert.Equal((60, 500), (global.GetFinalStrength(), global.GetFinalMillis()));
    }

    [Fact]
    public async Task WaitWhileRunsWhileTheConditionHolds()
    {
        int runs = 0;
        // With a 1 ms interval, the action is expected to run exactly three times, for runs 1, 2
        // and 3.
        await TaskFunctions.WaitWhile(() => runs < 3, () => Task.FromResult(++runs), 1);
        Assert.Equal(3, runs);
    }

    [Fact]
    public async Task WaitWhileEndsAtTheTimeout()
    {
        Stopwatch watch = Stopwatch.StartNew();
        // The condition never turns false, so only the 100 ms timeout can end the wait.
        await TaskFunctions.WaitWhile(() => true, () => Task.CompletedTask, 5, 100);
        Assert.InRange(watch.ElapsedMilliseconds, 90, 2000);
    }

    [Fact]
    public async Task WaitWhileEndsWithoutThrowingWhenCancelled()
    {
        int runs = 0;
        using CancellationTokenSource source = new();
        await source.CancelAsync();
        // The token is already cancelled, yet the action is expected to run once and the await
        // must not throw.
        await TaskFunctions.WaitWhile(() => true, () => Task.FromResult(++runs), 5, Timeout.Infinite, source.Token);
        Assert.Equal(1, runs);
    }

    [Fact]
    public void GameHooksBuzzOnlyWhenTheGameDidIt()
    {
        using Host host = new();
        host.Load("AutomaticallyConnect: true\nOnSqueesh: { Enabled: true }\nOnPickup: { Enabled: true }");
        Player player = host.Player;

        // Each call below is one the game refuses: a dead player's Die gives null, and a player
        // already holding something cannot pick up. Ducking set to false is no squish either.
        player.Dead = true;
        Assert.Null(player.Die(Vector2.Zero));
        player.Holding = new Holdable();
        Assert.False(player.Pickup(new Holdable()));
        player.Ducking = false;
        host.AssertNoCommands();

        player.Ducking = true;
        Host.WaitUntil(() => host.Buzzed(0, "Vibrate"));
        host.Server.Commands.Clear();
        // Setting Ducking to true while already ducking must not buzz again.
        player.Ducking = true;
        host.AssertNoCommands();
    }
}
