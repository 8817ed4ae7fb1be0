/*
 * Ties MultiplayerEvents.OnPickup to the toggle: enabling subscribes a static handler, disabling
 * removes it, and each event buzzes the global OnPickup setting as multiplayer.
 */
namespace Celeste.Mod.CelesteButtplug.Settings.Multiplayer;

[SettingSubMenu]
public class MultiplayerPickupTriggerSubMenu : MultiplayerTriggerSubMenu
{
    internal override void OnEnabled()
    {
        MultiplayerEvents.OnPickup += OnPickup;
    }

    internal override void OnDisabled()
    {
        MultiplayerEvents.OnPickup -= OnPickup;
    }

    private static void OnPickup()
    {
        CelesteButtplugModule.Settings.OnPickup.Buzz(true);
    }
}
