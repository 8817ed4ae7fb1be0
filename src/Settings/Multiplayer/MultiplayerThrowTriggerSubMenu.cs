/*
 * Ties MultiplayerEvents.OnThrow to the toggle: enabling subscribes a static handler, disabling
 * removes it, and each event buzzes the global OnThrow setting as multiplayer.
 */
namespace Celeste.Mod.CelesteButtplug.Settings.Multiplayer;

[SettingSubMenu]
public class MultiplayerThrowTriggerSubMenu : MultiplayerTriggerSubMenu
{
    internal override void OnEnabled()
    {
        MultiplayerEvents.OnThrow += OnThrow;
    }

    internal override void OnDisabled()
    {
        MultiplayerEvents.OnThrow -= OnThrow;
    }

    private static void OnThrow()
    {
        CelesteButtplugModule.Settings.OnThrow.Buzz(true);
    }
}
