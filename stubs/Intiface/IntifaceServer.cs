/*
 * Stand-in for Intiface Central, the device server: it serves the Buttplug protocol, version 3, over
 * a WebSocket for two simulated devices, keeps each actuator's level, and prints a line for each
 * command it gets. Like the real server, it shares the protocol's message code with the client.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Buttplug;
using Buttplug.NewtonsoftJson;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Intiface
{
    public class IntifaceServer : IDisposable
    {
        public class Device
        {
            public Device(string name, string[] scalarTypes, int rotators)
            {
                Name = name;
                ScalarTypes = scalarTypes;
                ScalarLevels = new double[scalarTypes.Length];
                RotateLevels = new double[rotators];
            }

            public string Name { get; }
            public string[] ScalarTypes { get; }
            public double[] ScalarLevels { get; }
            public double[] RotateLevels { get; }
        }

        /// <summary>
        /// One level that a command set: the device's index, the actuator's index and type.
        /// </summary>
        public record Command(int Device, int Actuator, string Type, double Level);

        private readonly HttpListener _listener = new();
        private readonly ButtplugNewtonsoftJsonConverter _converter = new();

        /// <summary>
        /// The two devices are listed from the start, with no scan. The real server lists only the
        /// devices it has found.
        /// </summary>
        public Device[] Devices { get; } =
        {
            new("Vibrating Egg", new[] { "Vibrate", "Oscillate" }, 0),
            new("Milking Machine", new[] { "Constrict", "Inflate" }, 1)
        };

        /// <summary>
        /// Commands and StopAllCount record what the client sent, for tests to read. The real
        /// server keeps no such record.
        /// </summary>
        public ConcurrentQueue<Command> Commands { get; } = new();
        public int StopAllCount { get; private set; }

        public void Start(string address)
        {
            _listener.Prefixes.Add($"http://{address}/");
            _listener.Start();
            _ = AcceptAsync();
        }

        public void Dispose() => _listener.Close();

        private async Task AcceptAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception) when (!_listener.IsListening)
                {
                    return;
                }
                if (context.Request.IsWebSocketRequest)
                {
                    _ = ServeAsync((await context.AcceptWebSocketAsync(null)).WebSocket);
                    continue;
                }
                context.Response.StatusCode = 400;
                context.Response.Close();
            }
        }

        /// <summary>
        /// Answers each message of a frame in a frame of its own.
        /// </summary>
        private async Task ServeAsync(WebSocket socket)
        {
            for (string frame; (frame = await ButtplugWebSocket.ReceiveTextAsync(socket)) != null;)
            {
                foreach ((string name, JObject fields) in _converter.Deserialize(frame))
                {
                    (string answerName, JObject answer) = Answer(name, fields);
                    answer.AddFirst(new JProperty("Id", fields["Id"]));
                    await ButtplugWebSocket.SendTextAsync(socket, _converter.Serialize(answerName, answer));
                }
            }
            if (socket.State == WebSocketState.CloseReceived)
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        }

        private (string, JObject) Answer(string name, JObject fields) =>
            name switch
            {
                "RequestServerInfo" => ("ServerInfo", new JObject { ["ServerName"] = "Intiface stand-in", ["MessageVersion"] = 3, ["MaxPingTime"] = 0 }),
                "RequestDeviceList" => ("DeviceList", new JObject { ["Devices"] = new JArray(Devices.Select(Describe)) }),
                "ScalarCmd" => Set(fields, "Scalars", "Scalar"),
                "RotateCmd" => Set(fields, "Rotations", "Speed"),
                "StopAllDevices" => StopAll(),
                _ => Error(3, $"Unknown message {name}")
            };

        /// <summary>
        /// StepCount is fixed at 20 for every actuator here. The real server reports each device's
        /// own step count.
        /// </summary>
        private static JObject Describe(Device device, int index) => new()
        {
            ["DeviceName"] = device.Name,
            ["DeviceIndex"] = index,
            ["DeviceMessages"] = new JObject
            {
                ["ScalarCmd"] = new JArray(device.ScalarTypes.Select(type => new JObject { ["FeatureDescriptor"] = type, ["StepCount"] = 20, ["ActuatorType"] = type })),
                ["RotateCmd"] = new JArray(device.RotateLevels.Select(_ => new JObject { ["FeatureDescriptor"] = "Rotator", ["StepCount"] = 20 })),
                ["StopDeviceCmd"] = new JObject()
            }
        };

        /// <summary>
        /// Sets the levels of a ScalarCmd or RotateCmd, or none of them when one entry is wrong.
        /// </summary>
        private (string, JObject) Set(JObject fields, string list, string levelName)
        {
            lock (Devices)
            {
                int deviceIndex = (int)fields["DeviceIndex"];
                if (deviceIndex < 0 || deviceIndex >= Devices.Length)
                    return Error(4, $"No device {deviceIndex}");
                Device device = Devices[deviceIndex];
                double[] levels = list == "Scalars" ? device.ScalarLevels : device.RotateLevels;
                var entries = fields[list].Select(entry => (Index: (int)entry["Index"], Level: (double)entry[levelName])).ToList();
                if (entries.Any(entry => entry.Index < 0 || entry.Index >= levels.Length || entry.Level is < 0 or > 1))
                    return Error(4, $"Wrong {list} for device {deviceIndex}: {fields[list].ToString(Formatting.None)}");
                foreach ((int index, double level) in entries)
                {
                    levels[index] = level;
                    Command command = new(deviceIndex, index, list == "Scalars" ? device.ScalarTypes[index] : "Rotate", level);
                    Commands.Enqueue(command);
                    Console.WriteLine($"{device.Name} (device {deviceIndex}), actuator {index} {command.Type}: {level}");
                }
                return ("Ok", new JObject());
            }
        }

        private (string, JObject) StopAll()
        {
            lock (Devices)
            {
                foreach (Device device in Devices)
                {
                    Array.Clear(device.ScalarLevels);
                    Array.Clear(device.RotateLevels);
                }
                StopAllCount++;
                Console.WriteLine("StopAllDevices: every actuator at 0");
                return ("Ok", new JObject());
            }
        }

        private static (string, JObject) Error(int code, string message) =>
            ("Error", new JObject { ["ErrorMessage"] = message, ["ErrorCode"] = code });
    }
}
