/*
 * Ties MultiplayerEvents.OnJump to the toggle: enabling subscribes a static handler, disabling
 * removes it, and each event buzzes the global OnJump setting as multiplayer.
 */
namespace Celeste.Mod.CelesteButtplug.Settings.Multiplayer;

[SettingSubMenu]
public class MultiplayerJumpTriggerSubMenu : MultiplayerTriggerSubMenu
{
    internal override void OnEnabled()
    {
        MultiplayerEvents.OnJump += OnJump;
    }

    internal override void OnDisabled()
    {
        MultiplayerEvents.OnJump -= OnJump;
    }

    private static void OnJump()
    {
        CelesteButtplugModule.Settings.OnJump.Buzz(true);
    }
}
