/*
 * Turns tag value changes into MQTT messages. Initialize resets and reloads the broker settings,
 * and Start then builds a client, connects synchronously and subscribes to every tag name the tag
 * manager reports. Each tag callback publishes through whatever client is current at that moment.
 * Stop, a failed Start and every new Initialize or Start tear down through one routine: it
 * unsubscribes the tags, then disconnects and disposes the client. The subscription list is
 * guarded by _subLock, and SetTagManager must be called before Start or no tags get subscribed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MQTTnet;
using MQTTnet.Formatter;
using MQTTnet.Protocol;
using Runtime.Modules.ExecutionEngine;
using Runtime.Modules.TagsEngine;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Runtime.Modules.Messaging
{
    public sealed class MessagingModule : ModuleBase
    {
        /// <summary>
        /// Kept so every subscription can be handed back to the tag manager on teardown. Only read
        /// or changed under _subLock.
        /// </summary>
        private readonly List<TagSubscription> _tagSubscriptions = new();
        private readonly object _subLock = new();

        /// <summary>
        /// If this is still null at Start, the broker connection is made but no tag is subscribed.
        /// </summary>
        private TagManager? _tagManager;
        /// <summary>
        /// Replaced on each Start and set to null on teardown, so callbacks copy it into a local
        /// before using it.
        /// </summary>
        private IMqttClient? _mqttClient;

        private string _brokerHost = string.Empty;
        private int _brokerPort = MqttPorts.Default;
        private string _username = string.Empty;
        private string _password = string.Empty;
        private string _clientId = string.Empty;
        private bool _managerEnabled;
        private bool _useTls;
        private bool _sparkplugEnabled;

        public override string ModuleName => "MessagingModule";

        public override IReadOnlyList<string> Dependencies => ["TagsModule"];

        public void SetTagManager(TagManager manager) => _tagManager = manager;

        public override bool Initialize(JsonObject? config = null)
        {
            // Settings are cleared here so that a key missing from a new config cannot keep its
            // value from an earlier one.
            DisconnectAndClearSubscriptions();
            SetRunning(false);
            _managerEnabled = false;
            _brokerHost = string.Empty;
            _brokerPort = MqttPorts.Default;
            _useTls = false;
            _username = string.Empty;
            _password = string.Empty;
            _clientId = string.Empty;
            _sparkplugEnabled = false;

            // A missing config or section means the module is off, which is not an error, so it
            // returns true.
            if (config is null
                || config["messaging_manager"] is not JsonObject messagingManager)
            {
                SetStatus("Disabled (no messaging_manager in communications.json)");
                RaiseInitialized();
                return true;
            }

            // A key whose JSON kind does not match makes GetValue throw instead of falling back to
            // the default.
            _managerEnabled = messagingManager["enabled"]?.GetValue<bool>() ?? false;

            // Without an mqtt section the host stays empty, which fails the check below when the
            // module is enabled.
            if (messagingManager["mqtt"] is JsonObject mqtt)
            {
                _brokerHost = mqtt["brokerHost"]?.GetValue<string>() ?? string.Empty;
                _brokerPort = mqtt["brokerPort"]?.GetValue<int>() ?? MqttPorts.Default;
                _useTls = mqtt["useTls"]?.GetValue<bool>() ?? false;
                _clientId = mqtt["clientId"]?.GetValue<string>() ?? string.Empty;
                _username = mqtt["username"]?.GetValue<string>() ?? string.Empty;
                _password = mqtt["password"]?.GetValue<string>() ?? string.Empty;
            }

            if (messagingManager["sparkplug"] is JsonObject sparkplug)
                _sparkplugEnabled = sparkplug["enabled"]?.GetValue<bool>() ?? false;

            if (!_managerEnabled)
            {
                SetStatus("Messaging manager disabled");
                RaiseInitialized();
                return true;
            }

            // This is the only path that returns false, and it still raises the initialized event.
            if (string.IsNullOrWhiteSpace(_brokerHost))
            {
                SetStatus("Enabled but broker host is empty");
                RaiseError("MessagingModule: mqtt.brokerHost is required when enabled");
                RaiseInitialized();
                return false;
            }

            if (_sparkplugEnabled)
                Trace.WriteLine("[MessagingModule] Sparkplug B is enabled in config but not implemented in runtime yet.");

            SetStatus($"Configured (MQTT {_brokerHost}:{_brokerPort})");
            RaiseInitialized();
            return true;
        }

        public override bool Start()
        {
            // A disabled or unconfigured module counts as a successful start that is simply not
            // running.
            if (!_managerEnabled || string.IsNullOrWhiteSpace(_brokerHost))
            {
                SetRunning(false);
                return true;
            }

            // Clears any client and subscriptions from an earlier Start so that a repeated call
            // does not leave them behind.
            DisconnectAndClearSubscriptions();

            try
            {
                var factory = new MqttClientFactory();
                _mqttClient = factory.CreateMqttClient();

                // The N format gives 32 hex digits without hyphens, so each start without a
                // configured id gets a fresh random id.
                var clientId = !string.IsNullOrWhiteSpace(_clientId)
                    ? _clientId
                    : $"NorviRel-{Guid.NewGuid():N}";

                var builder = new MqttClientOptionsBuilder()
                    .WithProtocolVersion(MqttProtocolVersion.V311)
                    .WithTcpServer(_brokerHost, _brokerPort)
                    .WithClientId(clientId);

                if (_useTls)
                    builder.WithTlsOptions(o => o.UseTls(true));

                if (!string.IsNullOrEmpty(_username))
                    builder.WithCredentials(_username, _password);

                var options = builder.Build();
                // Blocks the calling thread until the broker answers or the connect throws into
                // the catch below.
                var connectResult = _mqttClient.ConnectAsync(options, CancellationToken.None).GetAwaiter().GetResult();
                if (connectResult.ResultCode != MqttClientConnectResultCode.Success)
                {
                    RaiseError($"MQTT connect failed: {connectResult.ResultCode}");
                    Trace.TraceError("[MessagingModule] Connect failed: {0}", connectResult.ResultCode);
                    DisconnectAndClearSubscriptions();
                    SetRunning(false);
                    return false;
                }

                Trace.WriteLine($"[MessagingModule] Connected to MQTT {_brokerHost}:{_brokerPort}");
                // Runs only after a successful connect, because the subscribe routine returns
                // early when the client is not connected.
                SubscribeAllTagsForPublish();
                SetRunning(true);
                return true;
            }
            catch (Exception ex)
            {
                RaiseError("Messaging start failed: " + ex.Message);
                Trace.TraceError("[MessagingModule] Start: {0}", ex);
                DisconnectAndClearSubscriptions();
                SetRunning(false);
                return false;
            }
        }

        public override void Stop()
        {
            DisconnectAndClearSubscriptions();
            SetRunning(false);
        }

        private void DisconnectAndClearSubscriptions()
        {
            // Unsubscribing before the client is dropped stops new callbacks from arriving. Each
            // call has its own try, so one failure does not skip the rest, and the list is cleared
            // either way.
            lock (_subLock)
            {
                foreach (var sub in _tagSubscriptions)
                {
                    try
                    {
                        _tagManager?.Unsubscribe(sub);
                    }
                    catch
                    {
                        /* ignore */
                    }
                }

                _tagSubscriptions.Clear();
            }

            // The field is set to null before disconnecting, so callbacks that fire during
            // teardown see no client and skip the publish.
            var client = _mqttClient;
            _mqttClient = null;
            if (client is null)
                return;

            try
            {
                // Disconnect runs only for a connected client, but Dispose runs in every case.
                if (client.IsConnected)
                    client.DisconnectAsync().GetAwaiter().GetResult();
            }
            catch
            {
                /* ignore */
            }

            try
            {
                client.Dispose();
            }
            catch
            {
                /* ignore */
            }
        }

        private void SubscribeAllTagsForPublish()
        {
            var tagManager = _tagManager;
            var client = _mqttClient;
            if (tagManager is null || client is null || !client.IsConnected)
                return;

            lock (_subLock)
            {
                // Only the names returned at this call get a subscription.
                foreach (var name in tagManager.GetTagNames())
                {
                    TagSubscription sub =
                        tagManager.Subscribe(name, (_, value, quality) =>
                            OnTagValueForMqtt(name, value, quality));
                    _tagSubscriptions.Add(sub);
                }
            }
        }

        private void OnTagValueForMqtt(string name, object? value, TagQuality quality)
        {
            // The local copy keeps a teardown running at the same time from nulling the client
            // partway through this method.
            var client = _mqttClient;
            if (client is null || !client.IsConnected)
                return;

            try
            {
                // For example, "Tank 1.Level" becomes the topic segment "Tank_1_Level".
                var topic = $"norvirel/tags/{SanitizeTopicSegment(name)}";
                // With a value of 42.5 the payload is {"value":42.5,"quality":"<enum name>"}, and
                // the property names stay lowercase as written.
                var payload = JsonSerializer.Serialize(new { value, quality = quality.ToString() });
                var message = new MqttApplicationMessageBuilder()
                    .WithTopic(topic)
                    .WithPayload(payload)
                    .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce)
                    .WithRetainFlag(false)
                    .Build();
                // The returned task is not awaited, so the tag callback does not wait for the
                // broker's acknowledgement; a later failure is logged when the task faults.
                client.PublishAsync(message, CancellationToken.None).ContinueWith(
                    t => Trace.WriteLine($"[MessagingModule] Publish failed for '{name}': {t.Exception?.GetBaseException().Message}"),
                    TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[MessagingModule] Publish failed for '{name}': {ex.Message}");
            }
        }

        private static string SanitizeTopicSegment(string name)
        {
            if (string.IsNullOrEmpty(name))
                return "_";
            // Every character other than a letter, digit, '-' or '_' becomes '_', including the
            // MQTT separators '/', '+' and '#', so a name always fills exactly one topic level.
            // Different names can therefore share a topic, for example "a.b" and "a b" both become
            // "a_b".
            var chars = name.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray();
            return new string(chars);
        }
    }
}
