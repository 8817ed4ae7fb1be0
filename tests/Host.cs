using System.Net;
using System.Net.Sockets;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.CelesteButtplug;
using Celeste.Mod.CelesteNet.Client;
using Intiface;
using Microsoft.Xna.Framework;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CelesteButtplug.Tests;

/// <summary>
/// The host's part: the Intiface stand-in on a free port, a level with the player in it, and
/// Everest loading the mod with settings given as YAML. Dispose unloads every module.
/// </summary>
public sealed class Host : IDisposable
{
    public IntifaceServer Server { get; } = new();
    public string Address { get; }
    public Level Level { get; } = new() { Bounds = new Rectangle(0, 0, 320, 180) };
    public Player Player { get; } = new() { Position = new Vector2(20, 20) };

    public Host()
    {
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        Address = $"127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        Server.Start(Address);
        Level.Add(Player);
    }

    public void Load(string settingsYaml = "", bool celesteNet = false)
    {
        if (celesteNet)
            Everest.Register(new CelesteNetClientModule());
        Everest.Register(new CelesteButtplugModule(), $"IntifaceConnection: {Address}\n{settingsYaml}");
    }

    public void Dispose()
    {
        foreach (EverestModule module in Everest.Modules.ToList())
            Everest.Unregister(module);
        Server.Dispose();
    }

    public IntifaceServer.Command[] CommandsFor(int device, string type) =>
        Server.Commands.Where(command => command.Device == device && command.Type == type).ToArray();

    /// <summary>
    /// The actuator got at least one level above 0, and 0 last.
    /// </summary>
    public bool Buzzed(int device, string type)
    {
        IntifaceServer.Command[] commands = CommandsFor(device, type);
        return commands.Any(command => command.Level > 0) && commands.Last().Level == 0;
    }

    public static void WaitUntil(Func<bool> condition) => Assert.True(SpinWait.SpinUntil(condition, 10000));

    /// <summary>
    /// Gives a buzz that should not happen the time to show.
    /// </summary>
    public void AssertNoCommands()
    {
        Thread.Sleep(300);
        Assert.Empty(Server.Commands);
    }
}
