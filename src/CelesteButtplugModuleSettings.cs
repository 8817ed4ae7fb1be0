/*
 * Defines the saved options that Everest turns into the mod's menu, plus two entries built by
 * hand. The Connect entry connects or disconnects on a worker task and flips its own toggle back
 * if that throws. The Try out entry runs the trigger routine on every device using its own fixed
 * submenu. Each game-event submenu falls back to the global Millis and Strength unless its
 * override flags are set. The actuator submenu supplies the set of scalar types to drive, and
 * rotation is handled separately.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Buttplug;
using YamlDotNet.Serialization;

namespace Celeste.Mod.CelesteButtplug
{
    public class CelesteButtplugModuleSettings : EverestModuleSettings
    {
        /// <summary>
        /// Excluded from YAML, so the toggle is never saved. Its menu row comes from
        /// CreateConnectEntry, which starts from the live connection state instead.
        /// </summary>
        [YamlIgnore]
        public bool Connect { get; set; }

        public void CreateConnectEntry(TextMenu menu, bool inGame)
        {
            TextMenu.OnOff connectEntry = new("Connect", CelesteButtplugModule.Connected());
            menu.Add(connectEntry);

            // The handler only starts a task, so the menu stays responsive. The entry stays
            // disabled until the task ends, so the toggle cannot be pressed again mid-connect.
            connectEntry.Change(newValue =>
            {
                connectEntry.Label = "Connect - ...";
                connectEntry.Disabled = true;
                Task.Run(async () =>
                {
                    try
                    {
                        if (newValue)
                        {
                            await CelesteButtplugModule.Connect(GetUri());
                            connectEntry.Label = "Connect - Successful";
                        }
                        else
                        {
                            await CelesteButtplugModule.Disconnect();
                            connectEntry.Label = "Connect - Disconnected";
                        }
                    }
                    catch (Exception)
                    {
                        // Flips Index back (1 - 0 = 1, 1 - 1 = 0) so the toggle shows the real
                        // state after a failed connect or disconnect. lastDir and the wiggler
                        // animate the change.
                        connectEntry.Label = "Connect - Exception occured, check logs...";
                        connectEntry.PreviousIndex = connectEntry.Index;
                        connectEntry.Index = (1 - connectEntry.Index);
                        connectEntry.lastDir = connectEntry.Index == 1 ? 1 : -1;
                        connectEntry.ValueWiggler.Start();
                    }
                    
                    connectEntry.Disabled = false;
                });
            });
        }

        public bool AutomaticallyConnect { get; set; } = false;
        public Uri GetUri() => new("ws://" + IntifaceConnection + "/");

        /// <summary>
        /// Not saved, so the test toggle always starts off.
        /// </summary>
        [YamlIgnore]
        public bool TryOut { get; set; }

        public void CreateTryOutEntry(TextMenu menu, bool inGame)
        {
            TextMenu.OnOff tryOutEntry = new("Try out", false);
            menu.Add(tryOutEntry);

            tryOutEntry.Change(x =>
            {
                // Without a connection the toggle is flipped straight back and nothing runs.
                if (!CelesteButtplugModule.Connected())
                {
                    tryOutEntry.Label = "Try out - Not connected";
                    tryOutEntry.PreviousIndex = tryOutEntry.Index;
                    tryOutEntry.Index = 1 - tryOutEntry.Index;
                    tryOutEntry.lastDir = tryOutEntry.Index == 1 ? 1 : -1;
                    tryOutEntry.ValueWiggler.Start();
                    return;
                }
                tryOutEntry.Disabled = true;

                Task.Run(async () =>
                {
                    // Shows the resolved values first, for example 25% and 2 seconds with the
                    // TryOutSettings defaults, then waits one second before starting.
                    tryOutEntry.Label = $"Try out - Starts in 1s! ({TryOutSettings.GetFinalStrength()}% strength, {TimeSpan.FromMilliseconds(TryOutSettings.GetFinalMillis()).TotalSeconds} seconds)";
                    await Task.Delay(1000);
                    
                    // Starts one trigger per device at once and waits for all of them. With no
                    // devices the wait ends immediately.
                    await Task.WhenAll(CelesteButtplugModule.Devices().Select(async device =>
                    {
                        await CelesteButtplugModule.TriggerBuzzAsync(device, TryOutSettings);
                    }));
                    
                    // Flips the toggle back to off so the entry can be used again.
                    tryOutEntry.PreviousIndex = tryOutEntry.Index;
                    tryOutEntry.Index = 1 - tryOutEntry.Index;
                    tryOutEntry.lastDir = tryOutEntry.Index == 1 ? 1 : -1;
                    tryOutEntry.Disabled = false;
                    tryOutEntry.ValueWiggler.Start();
                    tryOutEntry.Label = "Try out - Done";
                });
            });
        }
        
        /// <summary>
        /// Length bounds for the menu's text entry.
        /// </summary>
        [SettingMinLength(7), SettingMaxLength(21)]
        public string IntifaceConnection { get; set; } = "127.0.0.1:12345";

        [SettingSubMenu]
        public class ActuatorTypeSubMenu
        {
            public bool Vibrate { get; set; } = true;
            public bool Rotate { get; set; } = false;
            public bool Oscillate { get; set; } = false;
            public bool Constrict { get; set; } = false;
            public bool Inflate { get; set; } = false;

            /// <summary>
            /// Rotate is never added, because rotation goes through the device's rotate actuators
            /// rather than its scalar ones. With every flag off the set is empty and no scalar
            /// actuator is driven.
            /// </summary>
            public IEnumerable<ActuatorType> GetActuatorTypes()
            {
                HashSet<ActuatorType> actuatorTypes = new HashSet<ActuatorType>();

                if (Vibrate)
                    actuatorTypes.Add(ActuatorType.Vibrate);
                
                if (Oscillate)
                    actuatorTypes.Add(ActuatorType.Oscillate);
                
                if (Constrict)
                    actuatorTypes.Add(ActuatorType.Constrict);
                
                if (Inflate)
                    actuatorTypes.Add(ActuatorType.Inflate);

                return actuatorTypes;
            }
        }

        public ActuatorTypeSubMenu ActuatorTypes { get; set; } = new ActuatorTypeSubMenu();

        /// <summary>
        /// Settings for a single game event. EasingCurve shapes the level over the duration, as
        /// computed in the module's GetScalar.
        /// </summary>
        [SettingSubMenu]
        public class TriggerSubMenu
        {
            public bool Enabled { get; set; } = false;

            [SettingSubText("Look at https://easings.net/")]
            public EasingFunction EasingCurve { get; set; }

            public bool OverrideGlobalMillis { get; set; }
            public bool OverrideGlobalStrength { get; set; }

            [SettingRange(1, 2000, true)]
            public int Millis { get; set; } = 1000;

            [SettingRange(0, 100, true)]
            public int Strength { get; set; }

            /// <summary>
            /// Each override flag chooses this submenu's value; otherwise the global value is used.
            /// Example: with OverrideGlobalStrength off and a global Strength of 100, the result is
            /// 100 whatever Strength holds here.
            /// </summary>
            public int GetFinalStrength() => OverrideGlobalStrength ? Strength : CelesteButtplugModule.Settings.Strength;
            public int GetFinalMillis() => OverrideGlobalMillis ? Millis : CelesteButtplugModule.Settings.Millis;
        }

        /// <summary>
        /// Only the death trigger starts enabled. The others start with Enabled false and a local
        /// Strength of 0, which matters only once their override is switched on.
        /// </summary>
        public TriggerSubMenu OnDie { get; set; } = new() { Enabled = true };
        public TriggerSubMenu OnDash { get; set; } = new();
        public TriggerSubMenu OnJump { get; set; } = new();

        [SettingSubText("Recommended to keep settings low on this one")]
        public TriggerSubMenu OnSqueesh { get; set; } = new();
            
        public TriggerSubMenu OnPickup { get; set; } = new();
        public TriggerSubMenu OnThrow { get; set; } = new();
        public TriggerSubMenu OnScreenTransition { get; set; } = new();
        public TriggerSubMenu OnBerryCollected { get; set; } = new();
        
        [SettingSubText("Recommended to keep settings low on this one")]
        public TriggerSubMenu WhileClimbing { get; set; } = new();

        /// <summary>
        /// Global fallbacks. The global duration floor is 100 ms, while a per-event override allows
        /// values down to 1 ms.
        /// </summary>
        [SettingRange(100, 2000, true)]
        public int Millis { get; set; } = 1000;
        
        [SettingRange(0, 100, true)]
        public int Strength { get; set; } = 100;

        /// <summary>
        /// Not saved. Both overrides are on, so the test always runs at 25% strength for 2000 ms
        /// whatever the global values are.
        /// </summary>
        [YamlIgnore]
        public TriggerSubMenu TryOutSettings { get; set; } = new()
        {
            OverrideGlobalMillis = true,
            OverrideGlobalStrength = true,
            Millis = 2000,
            Strength = 25
        };
    }
}
