/*
 * Wraps one Buttplug client that sends output levels to devices, and turns a trigger's settings
 * into a timed run of such levels. Connect and Disconnect drive the link directly, while
 * TryReconnect lets a trigger connect on demand when the settings allow it. The public
 * TriggerBuzzAsync makes sure there is a link and cancels the run that the shared token source
 * still guards. It then keeps handing an eased level to the private overload, which sends it to
 * the chosen actuator kinds, and ends by sending zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Buttplug;
using Buttplug.NewtonsoftJson;
using Celeste.Mod.CelesteButtplug.Settings;

namespace Celeste.Mod.CelesteButtplug.Managers
{
    public class ButtplugClientManager
    {
        private readonly Settings.CelesteButtplugModuleSettings _settings;
        /// <summary>
        /// One source is shared by every call of the public TriggerBuzzAsync, on any device; each
        /// call cancels the token of the call before it and then replaces the source.
        /// </summary>
        private CancellationTokenSource _tokenSource;

        public ButtplugClientManager(Settings.CelesteButtplugModuleSettings settings)
        {
            _settings = settings;
            Client = new ButtplugClient("CelesteButtplug", new ButtplugNewtonsoftJsonConverter());
        }

        private ButtplugClient Client { get; }

        public async Task Connect(Uri uri)
        {
            try
            {
                await Client.ConnectAsync(uri);

                Logger.Info("CelesteButtplugModule",
                    "Successfully connected to " + uri?.ToString());
            }
            catch (Exception e)
            {
                // The error is logged and rethrown, so TryReconnect and the Connect menu entry
                // each decide how to handle the failure.
                Logger.Error("CelesteButtplugModule",
                    "Unable to connect, perhaps Initface Central hasn't started yet?");
                throw;
            }
        }

        public async Task Disconnect()
        {
            if (!Connected())
                return;

            // Devices are stopped first, while the link can still carry the command.
            await Client.StopAllDevicesAsync();
            Logger.Debug("CelesteButtplugModule", "All devices: off");

            await Client.DisconnectAsync();
            Logger.Info("CelesteButtplugModule", "Successfully disconnected");
        }

        public ICollection<ButtplugDevice> Devices()
        {
            if (!Connected()) return new List<ButtplugDevice>();
            return Client.Devices;
        }

        public bool Connected()
        {
            return Client.IsConnected;
        }

        public async Task<bool> TryReconnect()
        {
            if (Connected())
                return true;

            if (!_settings.AutomaticallyConnect)
                // Only connect automatically if configured to
                return false;

            // Any connect failure becomes false, so a trigger then does nothing instead of
            // throwing.
            try
            {
                await Connect(_settings.GetUri());
                return true;
            }
            catch (Exception e)
            {
                // The device is not connected, no idea why though
                return false;
            }
        }

        public async Task TriggerBuzzAsync(ButtplugDevice device, TriggerSubMenu triggerSubMenu)
        {
            if (!await TryReconnect())
                return; // We could not connect

            if (_tokenSource != null)
            {
                Logger.Verbose("CelesteButtplugModule",
                    "Cancel anything still running");
                await _tokenSource.CancelAsync();
            }


            _tokenSource = new CancellationTokenSource();
            // Strength arrives as 0 to 100 and becomes a 0 to 1 factor, so 25 gives 0.25; stopAt
            // fixes the end of the run, for example 2000 ms after now.
            int millis = triggerSubMenu.GetFinalMillis();
            double strength = triggerSubMenu.GetFinalStrength() / 100D;
            DateTime stopAt = DateTime.Now.AddMilliseconds(millis);
            
            // While the end time still lies ahead, each pass recomputes the level from the time
            // left and sends it; the token lets a later trigger cut this loop short.
            await Task.Run(() => TaskFunctions.WaitWhile(
                () =>
                {
                    return stopAt > DateTime.Now;
                },
                async () =>
                {
                    double scalar = GetScalar(strength, triggerSubMenu.EasingCurve, stopAt, millis);
                    
                    await TriggerBuzzAsync(device, scalar);
                }, 2, token: _tokenSource.Token));

            // Once the loop ends the device gets zero, so it does not stay at the last level sent.
            await TriggerBuzzAsync(device, 0);
        }

        private async Task TriggerBuzzAsync(ButtplugDevice device, double scalar)
        {
            if (!Connected())
                return;

            List<ActuatorType> types = _settings.ActuatorTypes.GetActuatorTypes().ToList();
            
            string typesString = string.Join(", ", types);
            // Rotate never comes back from GetActuatorTypes, so it is appended by hand for the log
            // line; with Vibrate and Rotate on, this logs "Vibrate, Rotate: 0.5".
            if (_settings.ActuatorTypes.Rotate) typesString += (typesString != "" ? ", " : "") + "Rotate";
            
            if (typesString != "") Logger.Verbose("CelesteButtplugModule", $"{typesString}: {scalar}");

            if (_settings.ActuatorTypes.Rotate)
                foreach (var actuator in device.RotateActuators)
                {
                    try
                    {
                        await actuator.RotateAsync(scalar);
                    }
                    catch (Exception e)
                    {
                        Logger.Error("CelesteButtplugModule", "Rotate failed:");
                        // A cancellation ends the whole call and skips the remaining actuators;
                        // any other error is logged and the loop goes on. The scalar loop below
                        // does the same.
                        if (e is TaskCanceledException or OperationCanceledException)
                        {
                            Logger.Debug("CelesteButtplugModule", "Task cancelled");
                            return;
                        }

                        Logger.LogDetailed(e);
                    }
                }

            foreach (var actuator in
                     device.ScalarActuators.Where(actuator => types.Contains(actuator.ActuatorType)))
            {
                try
                {
                    await actuator.ScalarAsync(scalar);
                }
                catch (Exception e)
                {
                    Logger.Error("CelesteButtplugModule", actuator.ActuatorType + " failed:");
                    if (e is TaskCanceledException or OperationCanceledException)
                    {
                        Logger.Debug("CelesteButtplugModule", "Task cancelled");
                        return;
                    }

                    Logger.LogDetailed(e);
                }
            }
        }

        private static double GetScalar(double strength, EasingFunction easingCurve, DateTime stopAt, int millis)
        {
            // time is the fraction of the run still left, going from 1 at the start to 0 at the
            // end: with millis 2000 and 500 ms left it is 0.25. The curve is therefore read
            // backwards in time, and its value is scaled by strength.
            double time = (stopAt - DateTime.Now).TotalMilliseconds / millis;
            return easingCurve.GetEasedValue((float)time) * strength;
        }
    }
}
