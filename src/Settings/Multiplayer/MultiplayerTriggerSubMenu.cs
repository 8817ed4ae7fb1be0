/*
 * Adds a multiplayer toggle to a trigger. Its menu entry switches the subclass's event
 * subscription on and off, and Buzz(bool) tells local calls apart from multiplayer ones.
 */
using System.Linq;
using System.Threading.Tasks;

namespace Celeste.Mod.CelesteButtplug.Settings.Multiplayer;

[SettingSubMenu]
public abstract class MultiplayerTriggerSubMenu : TriggerSubMenu
{
    internal abstract void OnEnabled();
    internal abstract void OnDisabled();

    public new void CreateMultiplayerEntry(TextMenuExt.SubMenu menu, bool inGame)
    {
        // When the hooks are not compatible, the entry is shown off and locked, whatever
        // Multiplayer holds.
        bool canUseMultiplayer = CelesteButtplugModule.MultiplayerHooksManager.IsCompatible;
        bool state = canUseMultiplayer && Multiplayer;

        TextMenu.OnOff multiplayerEntry = new TextMenu.OnOff("Multiplayer activated", state)
        {
            Disabled = !canUseMultiplayer,
        };
        menu.Add(multiplayerEntry);

        Logger.Debug("CelesteButtplugModule",
            $"Added multiplayer option for {CelesteButtplugModule.Settings.GetType().GetProperties().First(info => info.GetValue(CelesteButtplugModule.Settings) == this).Name} (state: {state})");
        multiplayerEntry.Change(newValue =>
        {
            // Each change calls OnEnabled or OnDisabled once, so the subclass's event subscription
            // follows the toggle.
            Multiplayer = newValue;

            if (Multiplayer) OnEnabled();
            else OnDisabled();
        });
    }

    public void Buzz(bool multiplayer)
    {
        if (!Enabled)
            return; // This setting is not enabled

        // Local events pass false and run the plain Buzz; multiplayer events pass true and also
        // need Multiplayer to be set.
        if (!multiplayer) Buzz();
        else
        {
            if (!Multiplayer)
                return; // This setting is not for multiplayer
            
            Logger.Debug("CelesteButtplugModule",
                $"Trigger for {CelesteButtplugModule.Settings.GetType().GetProperties().First(info => info.GetValue(CelesteButtplugModule.Settings) == this).Name} (Multiplayer)");

            // Not awaited, as in the plain Buzz, so the call returns before the devices finish.
            Task.WhenAll(
                CelesteButtplugModule.Manager.Devices().Select(async device =>
                {
                    await CelesteButtplugModule.Manager.TriggerBuzzAsync(device, this);
                }));
        }
    }
}
