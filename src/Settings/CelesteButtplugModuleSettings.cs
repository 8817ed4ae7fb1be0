/*
 * Holds the mod's settings and builds the custom menu entries for connecting and for a test buzz.
 * The global Millis and Strength apply to every TriggerSubMenu unless that trigger overrides them.
 * Each trigger's Buzz sends its final values through the shared Manager to every device.
 * Properties marked YamlIgnore are left out of serialization and start from their defaults, and
 * ActuatorTypeSubMenu picks which kinds of device output receive the level.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using System.Threading.Tasks;
using Buttplug;
using Celeste.Mod.CelesteButtplug.Settings.Multiplayer;
using YamlDotNet.Serialization;

namespace Celeste.Mod.CelesteButtplug.Settings
{
    public class CelesteButtplugModuleSettings : EverestModuleSettings
    {
        /// <summary>
        /// Not serialized; the entry built below starts from the live connection state, not from
        /// this value.
        /// </summary>
        [YamlIgnore] public bool Connect { get; set; } = false;

        public void CreateConnectEntry(TextMenu menu, bool inGame)
        {
            TextMenu.OnOff connectEntry =
                new TextMenu.OnOff("Connect", CelesteButtplugModule.Manager.Connected());
            menu.Add(connectEntry);

            connectEntry.Change(newValue =>
            {
                connectEntry.Label = "Connect - ...";
                // The entry is locked and shows a pending label while the connect or disconnect
                // runs on a background task, so it can't be toggled again partway through.
                connectEntry.Disabled = true;
                Task.Run(async () =>
                {
                    try
                    {
                        if (newValue)
                        {
                            await CelesteButtplugModule.Manager.Connect(GetUri());

                            connectEntry.Label = "Connect - Successful";
                        }
                        else
                        {
                            await CelesteButtplugModule.Manager.Disconnect();

                            connectEntry.Label = "Connect - Disconnected";
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.LogDetailed(e);

                        connectEntry.Label = "Connect - Exception occured, check logs...";
                        // On failure the toggle is flipped back. Index swaps between 0 and 1,
                        // lastDir points the slide animation the matching way, and the wiggler
                        // shakes the value.
                        connectEntry.PreviousIndex = connectEntry.Index;
                        connectEntry.Index = 1 - connectEntry.Index;
                        connectEntry.lastDir = (connectEntry.Index == 1 ? 1 : -1);
                        connectEntry.ValueWiggler.Start();
                        
                    }

                    // Reached after both success and failure, so the entry is unlocked either way.
                    connectEntry.Disabled = false;
                });
            });
        }

        [SettingMinLength(7)]
        [SettingMaxLength(21)]
        public string IntifaceConnection { get; set; } = "127.0.0.1:12345";

        /// <summary>
        /// Lets TryReconnect open a link by itself when a trigger fires while disconnected.
        /// </summary>
        public bool AutomaticallyConnect { get; set; }

        public Uri GetUri()
        {
            return new Uri("ws://" + IntifaceConnection + "/");
        }

        [YamlIgnore] public bool TryOut { get; set; } = false;

        public void CreateTryOutEntry(TextMenu menu, bool inGame)
        {
            TextMenu.OnOff tryOutEntry =
                new TextMenu.OnOff("Try out", false);
            menu.Add(tryOutEntry);

            tryOutEntry.Change(_ =>
            {
                // Without a link the toggle is flipped straight back, as in the Connect entry, and
                // nothing is sent.
                if (!CelesteButtplugModule.Manager.Connected())
                {
                    tryOutEntry.Label = "Try out - Not connected";
                    tryOutEntry.PreviousIndex = tryOutEntry.Index;
                    tryOutEntry.Index = 1 - tryOutEntry.Index;
                    tryOutEntry.lastDir = (tryOutEntry.Index == 1 ? 1 : -1);
                    tryOutEntry.ValueWiggler.Start();
                    return;
                }

                tryOutEntry.Disabled = true;
                Task.Run(async () =>
                {
                    // With the try-out defaults the label reads 25% strength and 2 seconds; the
                    // one-second delay comes before the run starts.
                    tryOutEntry.Label =
                        $"Try out - Starts in 1s! ({TryOutSettings.GetFinalStrength()}% strength, {TimeSpan.FromMilliseconds(TryOutSettings.GetFinalMillis()).TotalSeconds} seconds)";
                    await Task.Delay(1000);

                    // Buzz everything for a while
                    await Task.WhenAll(
                        CelesteButtplugModule.Manager.Devices().Select(async device =>
                        {
                            await CelesteButtplugModule.Manager.TriggerBuzzAsync(device, TryOutSettings);
                        }));

                    // Reached only after every device's run has finished; the toggle is then
                    // flipped back to its former position, ready for the next try.
                    tryOutEntry.PreviousIndex = tryOutEntry.Index;
                    tryOutEntry.Index = 1 - tryOutEntry.Index;
                    tryOutEntry.lastDir = (tryOutEntry.Index == 1 ? 1 : -1);
                    tryOutEntry.Disabled = false;
                    tryOutEntry.ValueWiggler.Start();

                    tryOutEntry.Label = "Try out - Done";
                });
            });
        }

        [SettingSubMenu]
        public class ActuatorTypeSubMenu
        {
            public bool Vibrate { get; set; } = true;
            public bool Rotate { get; set; } = false;
            public bool Oscillate { get; set; } = false;
            public bool Constrict { get; set; } = false;
            public bool Inflate { get; set; } = false;

            /// <summary>
            /// Rotate never enters this set, because the manager drives rotation through separate
            /// rotate actuators; the HashSet holds each type at most once.
            /// </summary>
            public IEnumerable<ActuatorType> GetActuatorTypes()
            {
                HashSet<ActuatorType> actuatorTypes = new HashSet<ActuatorType>();
                if (Vibrate) actuatorTypes.Add(ActuatorType.Vibrate);
                if (Oscillate) actuatorTypes.Add(ActuatorType.Oscillate);
                if (Constrict) actuatorTypes.Add(ActuatorType.Constrict);
                if (Inflate) actuatorTypes.Add(ActuatorType.Inflate);
                return actuatorTypes;
            }
        }

        public ActuatorTypeSubMenu ActuatorTypes { get; set; } = new ActuatorTypeSubMenu();

        /// <summary>
        /// Death is the only trigger enabled by default.
        /// </summary>
        public MultiplayerDeathTriggerSubMenu OnDie { get; set; } = new MultiplayerDeathTriggerSubMenu
        {
            Enabled = true
        };

        public MultiplayerDashTriggerSubMenu OnDash { get; set; } = new MultiplayerDashTriggerSubMenu();
        public MultiplayerJumpTriggerSubMenu OnJump { get; set; } = new MultiplayerJumpTriggerSubMenu();

        [SettingSubText("Recommended to keep settings low on this one")]
        public MultiplayerSqueeshTriggerSubMenu OnSqueesh { get; set; } = new MultiplayerSqueeshTriggerSubMenu();

        public MultiplayerPickupTriggerSubMenu OnPickup { get; set; } = new MultiplayerPickupTriggerSubMenu();
        public MultiplayerThrowTriggerSubMenu OnThrow { get; set; } = new MultiplayerThrowTriggerSubMenu();

        public TriggerSubMenu OnScreenTransition { get; set; } = new TriggerSubMenu();
        public TriggerSubMenu OnBerryCollected { get; set; } = new TriggerSubMenu();

        /// <summary>
        /// Overrides the global length with 1 ms, so each climbing event gives only a very short
        /// run.
        /// </summary>
        [SettingSubText("THIS ONE TRIGGERS A LOT: Recommended to keep settings REALLY low on this one")]
        public TriggerSubMenu WhileClimbing { get; set; } = new TriggerSubMenu
        {
            OverrideGlobalMillis = true,
            Millis = 1
        };

        /// <summary>
        /// Global values for every trigger that doesn't override them: length in milliseconds,
        /// strength in percent.
        /// </summary>
        [SettingRange(1, 2000, true)] public int Millis { get; set; } = 1000;
        [SettingRange(0, 100, true)] public int Strength { get; set; } = 100;

        /// <summary>
        /// Not serialized; only the Try out entry uses it, and it overrides both global values.
        /// </summary>
        [YamlIgnore]
        public TriggerSubMenu TryOutSettings { get; set; } = new TriggerSubMenu
        {
            OverrideGlobalMillis = true,
            OverrideGlobalStrength = true,
            Millis = 2000,
            Strength = 25
        };
    }

    /// <summary>
    /// A trigger's own options: whether it fires, its curve, and an optional length and strength
    /// that replace the global ones.
    /// </summary>
    [SettingSubMenu]
    public class TriggerSubMenu
    {
        public bool Enabled { get; set; } = false;

        [SettingSubText("Requires CelesteNet to be enabled.")]
        public bool Multiplayer { get; set; } = false;

        /// <summary>
        /// Empty for single-player triggers. MultiplayerTriggerSubMenu hides it with new rather
        /// than overriding it, so the body that runs depends on the declared type it is called
        /// through.
        /// </summary>
        public void CreateMultiplayerEntry(TextMenuExt.SubMenu menu, bool inGame)
        {
        }

        [SettingSubText("Look at https://easings.net/")]
        public EasingFunction EasingCurve { get; set; }

        public bool OverrideGlobalMillis { get; set; } = false;
        public bool OverrideGlobalStrength { get; set; } = false;
        [SettingRange(0, 100, true)] public int Strength { get; set; }
        [SettingRange(1, 2000, true)] public int Millis { get; set; } = 1000;

        /// <summary>
        /// With no override and a global Strength of 100 this gives 100; TryOutSettings gives its
        /// own 25.
        /// </summary>
        public int GetFinalStrength() => OverrideGlobalStrength ? Strength : CelesteButtplugModule.Settings.Strength;
        public int GetFinalMillis() => OverrideGlobalMillis ? Millis : CelesteButtplugModule.Settings.Millis;

        public void Buzz()
        {
            if (!Enabled) return; // This setting is not enabled

            // The log name comes from reflection: the first settings property whose value is this
            // very instance by reference. First throws if no property holds it.
            Logger.Debug("CelesteButtplugModule",
                $"Trigger for {CelesteButtplugModule.Settings.GetType().GetProperties().First(info => info.GetValue(CelesteButtplugModule.Settings) == this).Name}");

            // The combined task is not awaited, so Buzz returns at once while the devices run in
            // the background.
            Task.WhenAll(
                CelesteButtplugModule.Manager.Devices().Select(async device =>
                {
                    await CelesteButtplugModule.Manager.TriggerBuzzAsync(device, this);
                }));
        }
    }
}
