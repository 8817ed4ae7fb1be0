using Celeste;
using Celeste.Mod.CelesteButtplug;
using Celeste.Mod.CelesteNet.Client.Entities;
using Celeste.Mod.CelesteNet.DataTypes;
using Microsoft.Xna.Framework;
using Xunit;

namespace CelesteButtplug.Tests;

public class ModTests : IDisposable
{
    private readonly Host _host = new();

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// Lets a settings method add its entry to an empty menu. Single throws unless exactly one item
    /// was added, and the cast throws unless that item is an OnOff, so every caller also checks
    /// that one on/off entry was made.
    /// </summary>
    private TextMenu.OnOff Entry(Action<TextMenu> create)
    {
        TextMenu menu = new();
        create(menu);
        return (TextMenu.OnOff)menu.Items.Single();
    }

    [Fact]
    public void ConnectEntryConnects()
    {
        _host.Load();
        TextMenu.OnOff connect = Entry(menu => CelesteButtplugModule.Settings.CreateConnectEntry(menu, false));

        // The stub menu flips Index from 0 to 1 and hands true to the entry's Change action, as a
        // player's confirm would.
        connect.ConfirmPressed();

        // Polls the label for up to WaitUntil's ten seconds, because the result shows only once
        // the connection attempt has finished.
        Host.WaitUntil(() => connect.Label == "Connect - Successful");
        Assert.True(CelesteButtplugModule.Manager.Connected());
        Assert.Equal(1, connect.Index);
        Assert.False(connect.Disabled);
    }

    [Fact]
    public void ConnectEntryWithoutServerReportsTheExceptionAndFlipsBack()
    {
        _host.Load();
        // Closing the listener before anything connects leaves the connect attempt nothing to
        // reach.
        _host.Server.Dispose();
        TextMenu.OnOff connect = Entry(menu => CelesteButtplugModule.Settings.CreateConnectEntry(menu, false));

        connect.ConfirmPressed();

        // The test treats Disabled turning false as the end of the attempt. A wrong label then
        // fails the next assert instead of timing out.
        Host.WaitUntil(() => !connect.Disabled);
        Assert.Equal("Connect - Exception occured, check logs...", connect.Label);
        // Index 0 means the entry was flipped back to off after the failure.
        Assert.Equal(0, connect.Index);
        Assert.False(CelesteButtplugModule.Manager.Connected());
    }

    [Fact]
    public void TryOutWithoutConnectionFlipsBackAndDrivesNothing()
    {
        _host.Load();
        TextMenu.OnOff tryOut = Entry(menu => CelesteButtplugModule.Settings.CreateTryOutEntry(menu, false));

        tryOut.ConfirmPressed();

        // Checked at once, with no wait: without a connection, label and index are expected to be
        // set before ConfirmPressed returns.
        Assert.Equal("Try out - Not connected", tryOut.Label);
        Assert.Equal(0, tryOut.Index);
        _host.AssertNoCommands();
    }

    [Fact]
    public void TryOutGivesEachDeviceALevelThenZero()
    {
        // Load connects by itself here. Vibrate and Constrict match the first actuator of device 0
        // and of device 1.
        _host.Load("AutomaticallyConnect: true\nActuatorTypes: { Vibrate: true, Constrict: true }");
        TextMenu.OnOff tryOut = Entry(menu => CelesteButtplugModule.Settings.CreateTryOutEntry(menu, false));

        tryOut.ConfirmPressed();

        Host.WaitUntil(() => tryOut.Label == "Try out - Done");
        Assert.Equal(0, tryOut.Index);
        Assert.True(_host.Buzzed(0, "Vibrate"));
        Assert.True(_host.Buzzed(1, "Constrict"));
        // The try-out levels are expected to stay at or below 0.25 on every actuator.
        Assert.All(_host.Server.Commands, command => Assert.True(command.Level <= 0.25));
    }

    [Fact]
    public void EnabledGameEventBuzzesAndDisabledOneDoesNot()
    {
        // Only OnDash is on. The jump must send nothing within AssertNoCommands' 300 ms, and the
        // dash must buzz device 0's Vibrate actuator, with no ActuatorTypes given.
        _host.Load("AutomaticallyConnect: true\nOnDash: { Enabled: true }");

        _host.Player.Jump();
        _host.AssertNoCommands();

        _host.Player.DashBegin();
        Host.WaitUntil(() => _host.Buzzed(0, "Vibrate"));
    }

    [Fact]
    public void EveryGameEventBuzzesItsSetting()
    {
        string[] settings = { "OnDie", "OnDash", "OnJump", "OnSqueesh", "OnPickup", "OnThrow", "OnScreenTransition", "OnBerryCollected", "WhileClimbing" };
        Action[] events =
        {
            () => _host.Player.Die(Vector2.Zero),
            () => _host.Player.DashBegin(),
            () => _host.Player.Jump(),
            () => _host.Player.Ducking = true,
            () => _host.Player.Pickup(new Holdable()),
            () => _host.Player.Throw(),
            () => _host.Level.TransitionTo(new LevelData(), Vector2.UnitX),
            () => new Strawberry().OnCollect(),
            () => _host.Player.ClimbUpdate()
        };
        // Each event gets its own strength, so the level tells which setting buzzed.
        _host.Load("AutomaticallyConnect: true\n" + string.Concat(settings.Select((setting, i) =>
            $"{setting}: {{ Enabled: true, OverrideGlobalStrength: true, Strength: {10 * (i + 1)} }}\n")));

        for (int i = 0; i < events.Length; i++)
        {
            // Clearing first keeps earlier events' levels out of Buzzed and out of the maximum
            // below.
            _host.Server.Commands.Clear();
            events[i]();
            Host.WaitUntil(() => _host.Buzzed(0, "Vibrate"));
            double highest = _host.CommandsFor(0, "Vibrate").Max(command => command.Level);
            // Setting i has Strength 10 × (i + 1). For example, OnDie (i = 0, Strength 10) must
            // peak in [0.05, 0.1], and WhileClimbing (i = 8, Strength 90) must peak in [0.85,
            // 0.9]. The half-step lower bound keeps neighbouring strengths apart.
            Assert.InRange(highest, 0.1 * i + 0.05, 0.1 * (i + 1));
        }
    }

    [Fact]
    public void ActuatorTypesChooseWhatIsDriven()
    {
        // Only device 1 has a rotator and an Inflate actuator, so only device 1 should be driven.
        // Vibrate off keeps device 0 silent.
        _host.Load("AutomaticallyConnect: true\nOnDash: { Enabled: true }\nActuatorTypes: { Vibrate: false, Rotate: true, Inflate: true }");

        _host.Player.DashBegin();

        Host.WaitUntil(() => _host.Buzzed(1, "Rotate") && _host.Buzzed(1, "Inflate"));
        Assert.Empty(_host.CommandsFor(0, "Vibrate"));
        Assert.Empty(_host.CommandsFor(1, "Constrict"));
    }

    /// <summary>
    /// Puts a ghost into the player's level, so the level then holds two entities.
    /// </summary>
    private static Ghost AddGhost(Host host)
    {
        Ghost ghost = new() { PlayerInfo = new DataPlayerInfo { FullName = "Theo" }, Position = new Vector2(100, 100) };
        host.Level.Add(ghost);
        return ghost;
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void GhostAnimationBuzzesOnlyWithMultiplayerOn(bool multiplayer)
    {
        _host.Load($"AutomaticallyConnect: true\nOnJump: {{ Enabled: true, Multiplayer: {multiplayer} }}", celesteNet: true);
        Ghost ghost = AddGhost(_host);

        ghost.Play("jumpFast");
        // The update follows the animation change, so the test expects the mod to notice the
        // animation during the level's update.
        _host.Level.Update();

        if (multiplayer)
            Host.WaitUntil(() => _host.Buzzed(0, "Vibrate"));
        else
            _host.AssertNoCommands();
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void GhostDeathBuzzesOnlyWithMultiplayerOn(bool multiplayer)
    {
        _host.Load($"AutomaticallyConnect: true\nOnDie: {{ Enabled: true, Multiplayer: {multiplayer} }}", celesteNet: true);
        Ghost ghost = AddGhost(_host);

        ghost.Die();

        // The three entities are the player, the ghost and the PlayerDeadBody that the stub
        // ghost's Die adds. Three proves that the ghost's own death ran.
        Assert.Equal(3, _host.Level.Entities.Count);
        if (multiplayer)
            Host.WaitUntil(() => _host.Buzzed(0, "Vibrate"));
        else
            _host.AssertNoCommands();
    }

    [Fact]
    public void MultiplayerEntryIsOffWithoutCelesteNetAndSwitchesGhostsOnWithIt()
    {
        _host.Load("AutomaticallyConnect: true\nOnDash: { Enabled: true }");
        TextMenuExt.SubMenu subMenu = new("OnDash", false);
        CelesteButtplugModule.Settings.OnDash.CreateMultiplayerEntry(subMenu, false);
        Assert.True(subMenu.Items.Single().Disabled);
        // Disposed early so the second Host starts with no module registered. The class's Dispose
        // runs on it again after the test.
        _host.Dispose();

        using Host host = new();
        host.Load("AutomaticallyConnect: true\nOnDash: { Enabled: true }", celesteNet: true);
        subMenu = new TextMenuExt.SubMenu("OnDash", false);
        CelesteButtplugModule.Settings.OnDash.CreateMultiplayerEntry(subMenu, false);
        // Confirming turns the entry on, which is expected to set OnDash.Multiplayer.
        subMenu.Items.Single().ConfirmPressed();
        AddGhost(host).Play("dash");
        host.Level.Update();

        Assert.True(CelesteButtplugModule.Settings.OnDash.Multiplayer);
        Host.WaitUntil(() => host.Buzzed(0, "Vibrate"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void LoadConnectsOnlyWithAutomaticallyConnect(bool automaticallyConnect)
    {
        // The bool is written as True or False in the YAML.
        _host.Load($"AutomaticallyConnect: {automaticallyConnect}");

        Assert.Equal(automaticallyConnect, CelesteButtplugModule.Manager.Connected());
    }

    [Fact]
    public void UnloadStopsTheDevicesAndDisconnects()
    {
        _host.Load("AutomaticallyConnect: true");

        // Host.Dispose unregisters the mod before it closes the server. The unload can therefore
        // still send its one StopAllDevices.
        _host.Dispose();

        Assert.Equal(1, _host.Server.StopAllCount);
        Assert.False(CelesteButtplugModule.Manager.Connected());
    }
}
