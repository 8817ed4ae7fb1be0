/*
 * Ties MultiplayerEvents.OnDeath to the toggle: enabling subscribes a static handler, disabling
 * removes it, and each event buzzes the global OnDie setting as multiplayer.
 */
namespace Celeste.Mod.CelesteButtplug.Settings.Multiplayer;

[SettingSubMenu]
public class MultiplayerDeathTriggerSubMenu : MultiplayerTriggerSubMenu
{
    internal override void OnEnabled()
    {
        MultiplayerEvents.OnDeath += OnDeath;
    }

    internal override void OnDisabled()
    {
        MultiplayerEvents.OnDeath -= OnDeath;
    }

    private static void OnDeath()
    {
        CelesteButtplugModule.Settings.OnDie.Buzz(true);
    }
}
