/*
 * Ties MultiplayerEvents.OnSqueesh to the toggle: enabling subscribes a static handler, disabling
 * removes it, and each event buzzes the global OnSqueesh setting as multiplayer.
 */
namespace Celeste.Mod.CelesteButtplug.Settings.Multiplayer;

[SettingSubMenu]
public class MultiplayerSqueeshTriggerSubMenu : MultiplayerTriggerSubMenu
{
    internal override void OnEnabled()
    {
        MultiplayerEvents.OnSqueesh += OnSqueesh;
    }

    internal override void OnDisabled()
    {
        MultiplayerEvents.OnSqueesh -= OnSqueesh;
    }

    private static void OnSqueesh()
    {
        CelesteButtplugModule.Settings.OnSqueesh.Buzz(true);
    }
}
