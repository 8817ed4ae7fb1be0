/*
 * Stand-in for the Buttplug client library: a small client that speaks the Buttplug JSON protocol,
 * version 3, over a WebSocket. It learns the server's devices when it connects; each command waits
 * for the server's answer, and a refused one throws.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Buttplug
{
    public enum ActuatorType
    {
        Vibrate,
        Rotate,
        Oscillate,
        Constrict,
        Inflate,
        Position
    }

    public class ButtplugException : Exception
    {
        public ButtplugException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Turns messages, each a name and its fields, into the text of a frame and back.
    /// </summary>
    public abstract class ButtplugMessageJsonConverter
    {
        public abstract string Serialize(string name, JObject message);
        public abstract IEnumerable<(string Name, JObject Message)> Deserialize(string json);
    }

    public class ButtplugClient
    {
        private readonly string _name;
        private readonly ButtplugMessageJsonConverter _converter;
        private readonly ConcurrentDictionary<uint, TaskCompletionSource<(string Name, JObject Message)>> _waiting = new();
        private readonly SemaphoreSlim _sending = new(1, 1);
        private ClientWebSocket _socket;
        private int _lastId;

        public ButtplugClient(string name, ButtplugMessageJsonConverter converter)
        {
            _name = name;
            _converter = converter;
        }

        public bool IsConnected => _socket?.State == WebSocketState.Open;

        public ButtplugDevice[] Devices { get; private set; } = Array.Empty<ButtplugDevice>();

        public async Task ConnectAsync(Uri uri)
        {
            _socket = new ClientWebSocket();
            await _socket.ConnectAsync(uri, CancellationToken.None);
            _ = ReceiveAsync(_socket);
            // No ping is ever sent, even when the server's info sets a maximum ping time; the
            // Buttplug library pings on a timer in that case so the server keeps the connection.
            await SendAsync("RequestServerInfo", new JObject { ["ClientName"] = _name, ["MessageVersion"] = 3 });
            JObject deviceList = await SendAsync("RequestDeviceList", new JObject());
            Devices = deviceList["Devices"].Select(device => new ButtplugDevice(this, (JObject)device)).ToArray();
        }

        public async Task DisconnectAsync()
        {
            Devices = Array.Empty<ButtplugDevice>();
            await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
        }

        public Task StopAllDevicesAsync() => SendAsync("StopAllDevices", new JObject());

        internal async Task<JObject> SendAsync(string name, JObject message)
        {
            uint id = (uint)Interlocked.Increment(ref _lastId);
            message.AddFirst(new JProperty("Id", id));
            TaskCompletionSource<(string Name, JObject Message)> answer = new(TaskCreationOptions.RunContinuationsAsynchronously);
            _waiting[id] = answer;
            await _sending.WaitAsync();
            try
            {
                await ButtplugWebSocket.SendTextAsync(_socket, _converter.Serialize(name, message));
            }
            finally
            {
                _sending.Release();
            }
            (string answerName, JObject answerMessage) = await answer.Task;
            if (answerName == "Error")
                throw new ButtplugException((string)answerMessage["ErrorMessage"]);
            return answerMessage;
        }

        private async Task ReceiveAsync(WebSocket socket)
        {
            for (string frame; (frame = await ButtplugWebSocket.ReceiveTextAsync(socket)) != null;)
            {
                foreach ((string name, JObject message) in _converter.Deserialize(frame))
                {
                    // Messages the server sends unasked, such as device added or removed, match no
                    // waiting Id and are dropped, so Devices stays as ConnectAsync read it; the
                    // Buttplug library updates its device list from them.
                    if (_waiting.TryRemove((uint)message["Id"], out var answer))
                        answer.SetResult((name, message));
                }
            }
            foreach (uint id in _waiting.Keys)
            {
                if (_waiting.TryRemove(id, out var answer))
                    answer.SetException(new ButtplugException("Disconnected"));
            }
        }
    }

    /// <summary>
    /// The text frames that both sides of the protocol exchange.
    /// </summary>
    public static class ButtplugWebSocket
    {
        public static Task SendTextAsync(WebSocket socket, string text) =>
            socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);

        /// <summary>
        /// Returns the next whole text frame, or null once the other side has closed or is gone.
        /// </summary>
        public static async Task<string> ReceiveTextAsync(WebSocket socket)
        {
            byte[] buffer = new byte[4096];
            using MemoryStream frame = new();
            try
            {
                while (true)
                {
                    WebSocketReceiveResult result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                        return null;
                    frame.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage)
                        return Encoding.UTF8.GetString(frame.ToArray());
                }
            }
            catch (WebSocketException)
            {
                return null;
            }
        }
    }

    public class ButtplugDevice
    {
        internal ButtplugDevice(ButtplugClient client, JObject device)
        {
            uint index = (uint)device["DeviceIndex"];
            JToken messages = device["DeviceMessages"];
            ScalarActuators = (messages["ScalarCmd"] ?? new JArray())
                .Select((feature, i) => new ButtplugDeviceScalarActuator(client, index, i, Enum.Parse<ActuatorType>((string)feature["ActuatorType"])))
                .ToArray();
            RotateActuators = (messages["RotateCmd"] ?? new JArray())
                .Select((_, i) => new ButtplugDeviceRotateActuator(client, index, i))
                .ToArray();
        }

        public ButtplugDeviceScalarActuator[] ScalarActuators { get; }
        public ButtplugDeviceRotateActuator[] RotateActuators { get; }
    }

    public abstract class ButtplugDeviceActuator
    {
        private readonly ButtplugClient _client;
        private readonly uint _device;
        private readonly int _index;

        internal ButtplugDeviceActuator(ButtplugClient client, uint device, int index)
        {
            _client = client;
            _device = device;
            _index = index;
        }

        /// <summary>
        /// Sends a command for this actuator alone, as the one entry of the command's list.
        /// </summary>
        private protected Task Send(string name, string list, JObject entry)
        {
            entry.AddFirst(new JProperty("Index", _index));
            return _client.SendAsync(name, new JObject { ["DeviceIndex"] = _device, [list] = new JArray(entry) });
        }
    }

    public class ButtplugDeviceScalarActuator : ButtplugDeviceActuator
    {
        internal ButtplugDeviceScalarActuator(ButtplugClient client, uint device, int index, ActuatorType type) : base(client, device, index)
        {
            ActuatorType = type;
        }

        public ActuatorType ActuatorType { get; }

        public Task ScalarAsync(double scalar) =>
            Send("ScalarCmd", "Scalars", new JObject { ["Scalar"] = scalar, ["ActuatorType"] = ActuatorType.ToString() });
    }

    public class ButtplugDeviceRotateActuator : ButtplugDeviceActuator
    {
        internal ButtplugDeviceRotateActuator(ButtplugClient client, uint device, int index) : base(client, device, index)
        {
        }

        public Task RotateAsync(double speed) =>
            Send("RotateCmd", "Rotations", new JObject { ["Speed"] = speed, ["Clockwise"] = true });
    }
}

namespace Buttplug.NewtonsoftJson
{
    /// <summary>
    /// A frame is a JSON array of messages, each an object whose one key is the message's name.
    /// </summary>
    public class ButtplugNewtonsoftJsonConverter : ButtplugMessageJsonConverter
    {
        public override string Serialize(string name, JObject message) =>
            new JArray(new JObject { [name] = message }).ToString(Formatting.None);

        public override IEnumerable<(string Name, JObject Message)> Deserialize(string json) =>
            JArray.Parse(json).Cast<JObject>().Select(message => message.Properties().First())
                .Select(message => (message.Name, (JObject)message.Value));
    }
}
