/*
 * Ties MultiplayerEvents.OnDash to the toggle: enabling subscribes a static handler, disabling
 * removes it, and each event buzzes the global OnDash setting as multiplayer.
 */
namespace Celeste.Mod.CelesteButtplug.Settings.Multiplayer;

[SettingSubMenu]
public class MultiplayerDashTriggerSubMenu : MultiplayerTriggerSubMenu
{
    internal override void OnEnabled()
    {
        MultiplayerEvents.OnDash += OnDash;
    }

    internal override void OnDisabled()
    {
        MultiplayerEvents.OnDash -= OnDash;
    }

    private static void OnDash()
    {
        CelesteButtplugModule.Settings.OnDash.Buzz(true);
    }
}
