/*
 * Holds one shared Buttplug client and uses it to drive connected devices according to the
 * settings. Load tries an automatic connection before it registers game events, and Unload stops
 * and disconnects the devices before it unregisters them. A trigger call reads strength and
 * duration from its settings submenu. It then keeps recomputing an eased level until the duration
 * ends, sends that level to each enabled actuator, and finishes by sending zero. Settings, session
 * and save data are all reached through the instance that the constructor stores.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Buttplug;
using Buttplug.NewtonsoftJson;
using Celeste.Mod.CelesteButtplug.Managers;
using Celeste.Mod.CelesteButtplug.Settings.Multiplayer;

namespace Celeste.Mod.CelesteButtplug
{
    public class CelesteButtplugModule : EverestModule
    {
        /// <summary>
        /// Null until the first trigger call, then shared by every call: each call cancels the
        /// current source and replaces it. It is never disposed.
        /// </summary>
        private static CancellationTokenSource _tokenSource;

        /// <summary>
        /// Set by the constructor. The static Settings, Session and SaveData accessors cast through
        /// it, so they throw a NullReferenceException until the module has been constructed.
        /// </summary>
        private static CelesteButtplugModule Instance { get; set; }

        public override Type SettingsType => typeof(Settings.CelesteButtplugModuleSettings);

        public static Settings.CelesteButtplugModuleSettings Settings => (Settings.CelesteButtplugModuleSettings)Instance._Settings;

        public override Type SessionType => typeof(CelesteButtplugModuleSession);

        public static CelesteButtplugModuleSession Session => (CelesteButtplugModuleSession)Instance._Session;

        public override Type SaveDataType => typeof(CelesteButtplugModuleSaveData);

        public static CelesteButtplugModuleSaveData SaveData => (CelesteButtplugModuleSaveData)Instance._SaveData;

        //Intiface Central in WebSocket "mode" would be on ws://localhost:12345
        private static readonly ButtplugMessageJsonConverter Converter = new ButtplugNewtonsoftJsonConverter();
        /// <summary>
        /// One client for the whole process. Connect, Disconnect and every device command go
        /// through it.
        /// </summary>
        private static ButtplugClient Client { get; } = new ButtplugClient("CelesteButtplug", Converter);

        /// <summary>
        /// Made by Load from the loaded settings. The menu entries and every trigger go through it.
        /// </summary>
        public static ButtplugClientManager Manager { get; private set; }

        public static MultiplayerHooksManager MultiplayerHooksManager { get; private set; }

        public CelesteButtplugModule()
        {
            Instance = this;
            Logger.SetLogLevel("CelesteButtplugModule", LogLevel.Verbose);
        }

        /// <summary>
        /// The connection attempt finishes before events are registered. TryReconnect turns
        /// failures into false, so events still register when auto-connect is off or the server is
        /// unreachable.
        /// </summary>
        public override async void Load()
        {
            Manager = new ButtplugClientManager(Settings);
            MultiplayerHooksManager = new MultiplayerHooksManager();
            await Manager.TryReconnect();
            Events.Register();
            MultiplayerHooksManager.Register();

            // A saved "Multiplayer activated" listens to the ghosts as switching it on in the menu does.
            foreach (MultiplayerTriggerSubMenu subMenu in new MultiplayerTriggerSubMenu[] { Settings.OnDie, Settings.OnDash, Settings.OnJump, Settings.OnSqueesh, Settings.OnPickup, Settings.OnThrow })
            {
                if (subMenu.Multiplayer)
                    subMenu.OnEnabled();
            }
        }

        /// <summary>
        /// Devices are stopped and the client disconnected before events are unregistered.
        /// Disconnect returns early when there is no connection.
        /// </summary>
        public override async void Unload()
        {
            await Manager.Disconnect();
            Events.Unregister();
            MultiplayerHooksManager.Unregister();
        }

        /// <summary>
        /// The exception is logged and then rethrown so each caller can react. TryReconnect turns
        /// it into false, and the Connect menu entry flips its toggle back.
        /// </summary>
        public static async Task Connect(Uri uri)
        {
            try
            {
                await Client.ConnectAsync(uri);
                Logger.Debug("CelesteButtplugModule", $"Successfully connected to {uri}");
            }
            catch (Exception e)
            {
                Logger.Error("CelesteButtplugModule", "Unable to connect, perhaps Initface Central hasn't started yet?");
                Logger.LogDetailed(e);
                throw;
            }
        }
        
        public static async Task Disconnect()
        {
            if (!Connected()) return;

            // Stopping every device before closing the link means nothing keeps running after the
            // disconnect.
            await Client.StopAllDevicesAsync();
            Logger.Debug("CelesteButtplugModule", "All devices: off");
            await Client.DisconnectAsync();
            Logger.Debug("CelesteButtplugModule", "Successfully disconnected");
        }

        /// <summary>
        /// Returns a new empty list when disconnected, so callers can enumerate the result without
        /// a null check.
        /// </summary>
        public static ICollection<ButtplugDevice> Devices() => !Connected() ? new List<ButtplugDevice>() : Client.Devices;

        public static bool Connected() => Client.IsConnected;

        /// <summary>
        /// Returns true at once if already connected. Otherwise it connects only when
        /// AutomaticallyConnect is set, and reports any failure as false instead of throwing.
        /// </summary>
        public static async Task<bool> TryReconnect()
        {
            if (Connected()) return true;

            if (!Settings.AutomaticallyConnect) return false;

            try
            {
                await Connect(Settings.GetUri());
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Because the token source is static, each call cancels whichever call set it last. The
        /// try-out entry starts one call per device at the same moment, so those calls share this
        /// state.
        /// </summary>
        public static async Task TriggerBuzzAsync(ButtplugDevice device, CelesteButtplugModuleSettings.TriggerSubMenu triggerSubMenu)
        {
            if (!await TryReconnect()) return;

            if (_tokenSource != null)
            {
                Logger.Verbose("CelesteButtplugModule", "Cancel anything still running");
                await _tokenSource.CancelAsync();
            }
            _tokenSource = new CancellationTokenSource();

            int millis = triggerSubMenu.GetFinalMillis();
            // Converts a percentage to a fraction: a final strength of 25 becomes 0.25.
            double strength = triggerSubMenu.GetFinalStrength() / 100d;
            DateTime stopAt = DateTime.Now.AddMilliseconds(millis);

            // Runs on the thread pool with two things: a condition that stays true until stopAt,
            // and an action that recomputes the eased level and sends it each time. The fresh
            // token is passed along so that a later trigger can cancel this one.
            await Task.Run(() => TaskFunctions.WaitWhile(() => stopAt > DateTime.Now, async () =>
            {
                double scalar = GetScalar(strength, triggerSubMenu.EasingCurve, stopAt, millis);
                await TriggerBuzzAsync(device, scalar);
            }, 2, Timeout.Infinite, _tokenSource.Token));

            // Once the wait completes, sends zero so the actuators do not stay at their last
            // level.
            await TriggerBuzzAsync(device, 0);
        }

        /// <summary>
        /// Sends one level to a device. Rotate actuators are driven first when Rotate is on, then
        /// every scalar actuator whose type is in the enabled set. A failure on one actuator is
        /// logged and the next actuator is tried. A cancellation during the rotate step returns,
        /// which also skips the scalar step; a cancellation during the scalar step stops that loop.
        /// </summary>
        private static async Task TriggerBuzzAsync(ButtplugDevice device, double scalar)
        {
            if (!Connected()) return;
            
            //Enum stuff
            List<ActuatorType> types = Settings.ActuatorTypes.GetActuatorTypes().ToList();
            // Rotate is appended by hand because GetActuatorTypes never includes it. This string
            // is used only for the log line, which is skipped when every type is off.
            string stringifiedTypes = string.Join(", ", types);
            if (Settings.ActuatorTypes.Rotate)
                stringifiedTypes += (stringifiedTypes != "" ? ", " : "") + "Rotate";
            
            if (stringifiedTypes != "")
                Logger.Verbose("CelesteButtplugModule", $"{stringifiedTypes}: {scalar}");

            if (Settings.ActuatorTypes.Rotate)
            {
                foreach (ButtplugDeviceRotateActuator actuator in device.RotateActuators)
                {
                    try
                    {
                        await actuator.RotateAsync(scalar);
                    }
                    catch (Exception e)
                    {
                        Logger.Error("CelesteButtplugModule", "Rotate failed:");
                        if (e is TaskCanceledException or OperationCanceledException)
                        {
                            Logger.Debug("CelesteButtplugModule", "Task cancelled");
                            return;
                        }
                        Logger.LogDetailed(e);
                    }
                }
            }
            
            foreach (ButtplugDeviceScalarActuator actuator in device.ScalarActuators.Where(actuator => types.Contains(actuator.ActuatorType)))
            {
                try
                {
                    await actuator.ScalarAsync(scalar);
                }
                catch (Exception e)
                {
                    Logger.Error("CelesteButtplugModule", $"{actuator.ActuatorType} failed:");
                    if (e is TaskCanceledException or OperationCanceledException)
                    {
                        Logger.Debug("CelesteButtplugModule", "Task cancelled");
                        break;
                    }
                    Logger.LogDetailed(e);
                }
            }
        }

        /// <summary>
        /// time is the fraction of the duration still remaining, so it falls from 1 toward 0.
        /// Example: with millis 2000 and 1500 ms left, time is 0.75; Linear gives 0.75, and a
        /// strength of 0.25 yields 0.1875. The value is not clamped before it is eased.
        /// </summary>
        private static double GetScalar(double strength, EasingFunction easingCurve, DateTime stopAt, int millis)
        {
            double time = (stopAt - DateTime.Now).TotalMilliseconds / millis;
            return easingCurve.GetEasedValue((float)time) * strength;
        }
    }
}
