/*
 * Records tag changes into a historian, either a local SQLite store through HistorianManager or a
 * remote HTTP service, and can also forward each sample to a separate export endpoint. Initialize
 * parses the config into _runtimeConfig, sets up the chosen backend, the export client and the
 * file paths, and only then subscribes to tags so OnTagChanged starts firing. In remote mode
 * OnTagChanged queues samples that a background thread posts in batches with retries; the export
 * queue has its own thread, which moves failed batches to a dead-letter file. Stop cancels the
 * shared token, joins both threads and writes leftover remote samples to the offline file, which a
 * later remote-mode Initialize reloads. QueryTagValues reads from the local store or from the
 * remote query endpoint.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using Runtime.Modules.ExecutionEngine;
using Runtime.Modules.Historian;
using Runtime.Modules.TagsEngine;
using Shared.Historian.Contracts;

namespace Runtime.Modules.HistorianClient
{
    public sealed class HistorianClientModule : ModuleBase, IHistorianQuery
    {
        private TagManager? _tagManager;
        private readonly HistorianManager _localManager = new();
        /// <summary>
        /// Case-insensitive, so "Pump1" and "pump1" count as one subscription.
        /// </summary>
        private readonly HashSet<string> _subscribedTags = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Filled by OnTagChanged and drained by the remote writer thread, so it must be a
        /// concurrent queue; samples reloaded from the offline file also land here.
        /// </summary>
        private readonly ConcurrentQueue<HistorianSampleDto> _remoteQueue = new();
        /// <summary>
        /// Filled by OnTagChanged in either mode when export is enabled, drained by the export
        /// writer thread, and emptied into the dead-letter file at Stop.
        /// </summary>
        private readonly ConcurrentQueue<HistorianSampleDto> _exportQueue = new();
        private HttpClient? _httpClient;
        private Thread? _remoteWriterThread;
        private Thread? _exportWriterThread;
        /// <summary>
        /// Volatile because Start and Stop set it on one thread while the writer loops read it on
        /// theirs; both loops test this single flag.
        /// </summary>
        private volatile bool _writerRunning;
        /// <summary>
        /// Cancelled at Stop, so both writers leave their retry waits and requests at once.
        /// </summary>
        private CancellationTokenSource _writerStop = new();
        private readonly JsonSerializerOptions _jsonOptions = new() { PropertyNameCaseInsensitive = true };
        private readonly Random _random = new();
        private HttpClient? _exportClient;
        private HistorianRuntimeConfig _runtimeConfig = new();
        /// <summary>
        /// AutoResetEvent wakes one waiter and then resets itself, so many Set calls made between
        /// two waits collapse into a single early wake-up.
        /// </summary>
        private readonly AutoResetEvent _writerWake = new(false);
        private readonly AutoResetEvent _exportWake = new(false);
        private string _offlinePath = string.Empty;
        private string _exportDlqPath = string.Empty;
        /// <summary>
        /// Keyed by local tag name, case-insensitively; rebuilt by ParseRuntimeConfig and read by
        /// OnTagChanged to tag each sample with its source project and key.
        /// </summary>
        private readonly Dictionary<string, SourceLinkMap> _sourceLinks = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// These three counters are updated only through Interlocked, because the export thread
        /// changes them.
        /// </summary>
        private long _exportSent;
        private long _exportFailed;
        private long _exportDlq;

        /// <summary>
        /// Describes where one local tag comes from; a missing entry makes OnTagChanged fall back
        /// to the tag name for both key and alias.
        /// </summary>
        private sealed class SourceLinkMap
        {
            public string SourceType { get; init; } = string.Empty;
            public string SourceName { get; init; } = string.Empty;
            public string TagKey { get; init; } = string.Empty;
            public string TagAlias { get; init; } = string.Empty;
        }

        public override string ModuleName => "HistorianClientModule";
        public override IReadOnlyList<string> Dependencies => new[] { "EventDispatcher", "TagsModule" };

        /// <summary>
        /// After ParseRuntimeConfig with a non-null config, Mode is either "local" or a case
        /// variant of "remote", so every other value behaves as local.
        /// </summary>
        public bool IsLocalMode => string.Equals(_runtimeConfig.Mode, "local", StringComparison.OrdinalIgnoreCase);

        public override bool Initialize(JsonObject? config = null)
        {
            // Parsed first, because IsLocalMode and every step below read _runtimeConfig.
            _runtimeConfig = ParseRuntimeConfig(config);
            var tagsModule = ExecutionEngine.ExecutionEngine.Instance.ModuleManager.GetModule("TagsModule") as TagsModule;
            _tagManager = tagsModule?.TagManager;

            if (IsLocalMode)
            {
                // A deep clone, so the storagePath written by PrepareLocalSqlitePath does not
                // change the caller's config object.
                var localConfig = config?.DeepClone() as JsonObject ?? new JsonObject();
                PrepareLocalSqlitePath(localConfig);
                _localManager.Initialize(localConfig);
                _localManager.LoadTagConfigurations();
            }
            else
            {
                ConfigureHttpClient();
                ConfigureOfflinePath();
                // Needs _offlinePath from the previous step; samples left by an earlier Stop go
                // back on the queue before any new tag values arrive.
                LoadOfflineQueue();
            }

            ConfigureExport();
            // Subscribing last means OnTagChanged cannot run before the HTTP clients, paths and
            // queues it relies on are ready.
            SubscribeTags(config);

            SetStatus(IsLocalMode ? "Initialized (local SQLite)" : "Initialized (remote service)");
            RaiseInitialized();
            return true;
        }

        public override bool Start()
        {
            // A cancelled CancellationTokenSource cannot be reset, so each Start creates a new one
            // for the writers to wait on.
            _writerStop = new CancellationTokenSource();
            if (IsLocalMode)
            {
                _localManager.Start();
            }
            else
            {
                _writerRunning = true;
                _remoteWriterThread = new Thread(RemoteWriterLoop)
                {
                    IsBackground = true,
                    Name = "HistorianRemoteWriter"
                };
                _remoteWriterThread.Start();
            }

            if (_runtimeConfig.Export.Enabled)
            {
                // The export thread shares _writerRunning with the remote writer, so clearing the
                // flag ends both loops.
                _writerRunning = true;
                _exportWriterThread = new Thread(ExportWriterLoop)
                {
                    IsBackground = true,
                    Name = "HistorianExportWriter"
                };
                _exportWriterThread.Start();
            }

            SetRunning(true);
            return true;
        }

        public override void Stop()
        {
            // Cancelling first makes any writer blocked in a retry wait or an HTTP Send return at
            // once, before the joins below.
            _writerStop.Cancel();
            if (IsLocalMode)
            {
                _localManager.Stop();
            }
            else
            {
                // Cleared and signalled so the writer leaves its wait; a batch it was retrying is
                // back on the queue when it ends. The join is bounded at 5 seconds, and whatever
                // is still queued is then written to disk.
                _writerRunning = false;
                _writerWake.Set();
                _remoteWriterThread?.Join(TimeSpan.FromSeconds(5));
                _remoteWriterThread = null;
                FlushQueueToDisk();
            }

            // Whether or not export is enabled, the export thread is then stopped the same way,
            // and whatever is still in the export queue goes to the dead-letter file.
            _writerRunning = false;
            _exportWake.Set();
            _exportWriterThread?.Join(TimeSpan.FromSeconds(5));
            _exportWriterThread = null;
            FlushExportDlq();

            SetRunning(false);
        }

        /// <summary>
        /// Returns timestamps as UTC DateTime values; in remote mode any failure (no client,
        /// non-success status, bad JSON, exception) yields an empty list, so callers cannot tell an
        /// error from an empty range.
        /// </summary>
        public IReadOnlyList<(DateTime Timestamp, object? Value, int Quality)> QueryTagValues(
            string tagName,
            long startTimeMs,
            long endTimeMs,
            int maxRows = 0)
        {
            if (IsLocalMode)
            {
                return _localManager.QueryTagValues(tagName, startTimeMs, endTimeMs, maxRows);
            }

            if (_httpClient is null)
            {
                return Array.Empty<(DateTime, object?, int)>();
            }

            var relativePath = $"api/v1/historian/query?tagName={Uri.EscapeDataString(tagName)}&startTimeMs={startTimeMs}&endTimeMs={endTimeMs}&maxRows={maxRows}";
            try
            {
                // Blocks the calling thread until the response arrives or the client timeout
                // elapses.
                var response = _httpClient.GetAsync(relativePath).GetAwaiter().GetResult();
                if (!response.IsSuccessStatusCode)
                {
                    return Array.Empty<(DateTime, object?, int)>();
                }

                var raw = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                var payload = JsonSerializer.Deserialize<HistorianQueryResponseDto>(raw, _jsonOptions);
                if (payload?.Points == null)
                {
                    return Array.Empty<(DateTime, object?, int)>();
                }

                var rows = new List<(DateTime, object?, int)>(payload.Points.Count);
                foreach (var point in payload.Points)
                {
                    // TimestampMs is Unix epoch milliseconds, so 0 maps to the epoch start and
                    // 1000 to one second after it, both as UTC.
                    var ts = DateTimeOffset.FromUnixTimeMilliseconds(point.TimestampMs).UtcDateTime;
                    rows.Add((ts, point.Value, point.Quality));
                }

                return rows;
            }
            catch
            {
                return Array.Empty<(DateTime, object?, int)>();
            }
        }

        /// <summary>
        /// Runs as the tag subscription callback; in local mode the value goes straight to the
        /// SQLite store and is never put on the remote queue, but the export queue gets it in both
        /// modes.
        /// </summary>
        private void OnTagChanged(string tagName, object? value, TagQuality quality)
        {
            if (IsLocalMode)
            {
                _localManager.RecordTagValue(tagName, value, (int)quality);
            }

            _sourceLinks.TryGetValue(tagName, out var sourceLink);

            // The timestamp is the moment this callback runs, not a time carried by the tag, and
            // SampleId is a GUID in "N" form, 32 hex digits with no hyphens.
            var sample = new HistorianSampleDto(
                TagName: tagName,
                Value: value,
                Quality: (int)quality,
                TimestampMs: DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                Source: "runtime",
                SampleId: Guid.NewGuid().ToString("N"),
                SourceType: sourceLink?.SourceType,
                SourceName: sourceLink?.SourceName,
                TagKey: sourceLink?.TagKey ?? tagName,
                TagAlias: sourceLink?.TagAlias ?? tagName
            );
            if (!IsLocalMode)
            {
                _remoteQueue.Enqueue(sample);
                _writerWake.Set();
            }

            if (_runtimeConfig.Export.Enabled)
            {
                _exportQueue.Enqueue(sample);
                _exportWake.Set();
            }
        }

        /// <summary>
        /// With no enabled tags listed in the config, every tag the TagManager knows is subscribed;
        /// listed names that the TagManager does not know are skipped without notice.
        /// </summary>
        private void SubscribeTags(JsonObject? config)
        {
            if (_tagManager == null)
            {
                return;
            }

            _subscribedTags.Clear();
            // Returns a new set each call, so the UnionWith below does not touch any shared state.
            var enabledTags = GetEnabledTags(config);
            var availableTags = _tagManager.GetTagNames();

            if (enabledTags.Count == 0)
            {
                enabledTags.UnionWith(availableTags);
            }

            foreach (var tagName in enabledTags)
            {
                if (!availableTags.Contains(tagName))
                {
                    continue;
                }

                // Guards against subscribing the same callback twice for one tag name.
                if (_subscribedTags.Contains(tagName))
                {
                    continue;
                }

                _tagManager.Subscribe(tagName, OnTagChanged);
                _subscribedTags.Add(tagName);
            }
        }

        /// <summary>
        /// A tag entry with no "enabled" field counts as enabled; entries that are not objects or
        /// have a blank tagName are ignored.
        /// </summary>
        private static HashSet<string> GetEnabledTags(JsonObject? config)
        {
            var tags = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (config?["tags"] is not JsonArray tagsArray)
            {
                return tags;
            }

            foreach (var node in tagsArray)
            {
                if (node is not JsonObject tagNode)
                {
                    continue;
                }

                var name = tagNode["tagName"]?.GetValue<string>();
                var enabled = tagNode["enabled"]?.GetValue<bool>() ?? true;
                if (!string.IsNullOrWhiteSpace(name) && enabled)
                {
                    tags.Add(name);
                }
            }

            return tags;
        }

        /// <summary>
        /// Also rebuilds _sourceLinks as a side effect. A null config returns the defaults at once,
        /// skipping the mode normalisation at the end; every field missing from the config keeps
        /// its default value.
        /// </summary>
        private HistorianRuntimeConfig ParseRuntimeConfig(JsonObject? config)
        {
            var parsed = new HistorianRuntimeConfig();

            _sourceLinks.Clear();

            if (config == null)
            {
                return parsed;
            }

            // A missing "mode" means local; the check at the end maps any other value except
            // "remote" to local too.
            parsed.Mode = config["mode"]?.GetValue<string>() ?? "local";
            var remote = config["remoteService"] as JsonObject;
            if (remote != null)
            {
                parsed.RemoteService.BaseUrl = remote["baseUrl"]?.GetValue<string>() ?? parsed.RemoteService.BaseUrl;
                parsed.RemoteService.ApiKey = remote["apiKey"]?.GetValue<string>() ?? parsed.RemoteService.ApiKey;
                parsed.RemoteService.TimeoutMs = remote["timeoutMs"]?.GetValue<int>() ?? parsed.RemoteService.TimeoutMs;
                parsed.RemoteService.BatchSize = remote["batchSize"]?.GetValue<int>() ?? parsed.RemoteService.BatchSize;
                parsed.RemoteService.FlushIntervalMs = remote["flushIntervalMs"]?.GetValue<int>() ?? parsed.RemoteService.FlushIntervalMs;

                if (remote["retry"] is JsonObject retry)
                {
                    parsed.RemoteService.Retry.MaxAttempts = retry["maxAttempts"]?.GetValue<int>() ?? parsed.RemoteService.Retry.MaxAttempts;
                    parsed.RemoteService.Retry.BaseDelayMs = retry["baseDelayMs"]?.GetValue<int>() ?? parsed.RemoteService.Retry.BaseDelayMs;
                    parsed.RemoteService.Retry.MaxDelayMs = retry["maxDelayMs"]?.GetValue<int>() ?? parsed.RemoteService.Retry.MaxDelayMs;
                    parsed.RemoteService.Retry.Jitter = retry["jitter"]?.GetValue<bool>() ?? parsed.RemoteService.Retry.Jitter;
                }

                if (remote["offlineBuffer"] is JsonObject offline)
                {
                    parsed.RemoteService.OfflineBuffer.Path = offline["path"]?.GetValue<string>() ?? parsed.RemoteService.OfflineBuffer.Path;
                    // The JSON key is "maxMB"; FlushQueueToDisk treats the value as mebibytes with
                    // a floor of 1.
                    parsed.RemoteService.OfflineBuffer.MaxMb = offline["maxMB"]?.GetValue<int>() ?? parsed.RemoteService.OfflineBuffer.MaxMb;
                }
            }

            if (config["export"] is JsonObject export)
            {
                parsed.Export.Enabled = export["enabled"]?.GetValue<bool>() ?? parsed.Export.Enabled;
                parsed.Export.TargetUrl = export["targetUrl"]?.GetValue<string>() ?? parsed.Export.TargetUrl;
                parsed.Export.Format = export["format"]?.GetValue<string>() ?? parsed.Export.Format;
                parsed.Export.BatchSize = export["batchSize"]?.GetValue<int>() ?? parsed.Export.BatchSize;
                parsed.Export.FlushIntervalMs = export["flushIntervalMs"]?.GetValue<int>() ?? parsed.Export.FlushIntervalMs;
                parsed.Export.DeadLetterPath = export["deadLetterPath"]?.GetValue<string>() ?? parsed.Export.DeadLetterPath;

                if (export["auth"] is JsonObject auth)
                {
                    parsed.Export.Auth.Type = auth["type"]?.GetValue<string>() ?? parsed.Export.Auth.Type;
                    parsed.Export.Auth.HeaderName = auth["headerName"]?.GetValue<string>() ?? parsed.Export.Auth.HeaderName;
                    parsed.Export.Auth.Token = auth["token"]?.GetValue<string>() ?? parsed.Export.Auth.Token;
                }

                if (export["retry"] is JsonObject retry)
                {
                    parsed.Export.Retry.MaxAttempts = retry["maxAttempts"]?.GetValue<int>() ?? parsed.Export.Retry.MaxAttempts;
                    parsed.Export.Retry.BaseDelayMs = retry["baseDelayMs"]?.GetValue<int>() ?? parsed.Export.Retry.BaseDelayMs;
                    parsed.Export.Retry.MaxDelayMs = retry["maxDelayMs"]?.GetValue<int>() ?? parsed.Export.Retry.MaxDelayMs;
                    parsed.Export.Retry.Jitter = retry["jitter"]?.GetValue<bool>() ?? parsed.Export.Retry.Jitter;
                }
            }

            if (config["sourceLinks"] is JsonArray sourceLinks)
            {
                foreach (var node in sourceLinks)
                {
                    if (node is not JsonObject item)
                    {
                        continue;
                    }

                    // Entries without a local tag name, or marked "enabled": false, are skipped; a
                    // later entry with the same name (ignoring case) replaces an earlier one.
                    var localTag = item["localTagName"]?.GetValue<string>();
                    if (string.IsNullOrWhiteSpace(localTag))
                    {
                        continue;
                    }

                    if (!(item["enabled"]?.GetValue<bool>() ?? true))
                    {
                        continue;
                    }

                    _sourceLinks[localTag] = new SourceLinkMap
                    {
                        SourceType = item["sourceProjectType"]?.GetValue<string>() ?? string.Empty,
                        SourceName = item["sourceProjectName"]?.GetValue<string>() ?? string.Empty,
                        TagKey = item["sourceKey"]?.GetValue<string>() ?? localTag,
                        TagAlias = item["sourceTagName"]?.GetValue<string>() ?? localTag,
                    };
                }
            }

            // Case-insensitive, so "Remote" is kept as written while "cloud" or "" becomes
            // "local".
            if (!string.Equals(parsed.Mode, "remote", StringComparison.OrdinalIgnoreCase))
            {
                parsed.Mode = "local";
            }

            return parsed;
        }

        /// <summary>
        /// Points the local store at &lt;project&gt;/database/historian.db, creating the folder;
        /// with no project path from either source, the config keeps whatever storagePath it
        /// already had.
        /// </summary>
        private void PrepareLocalSqlitePath(JsonObject config)
        {
            string? projectPath = null;
            try
            {
                // If reading the engine's project path throws, the "projectPath" value in the
                // config is used instead.
                projectPath = ExecutionEngine.ExecutionEngine.Instance.ProjectPath;
            }
            catch
            {
                projectPath = config["projectPath"]?.GetValue<string>();
            }

            if (string.IsNullOrWhiteSpace(projectPath))
            {
                return;
            }

            var dbDir = Path.Combine(projectPath, "database");
            Directory.CreateDirectory(dbDir);
            config["storagePath"] = Path.Combine(dbDir, "historian.db");
        }

        private void ConfigureHttpClient()
        {
            // Disposing the previous client lets repeated Initialize calls avoid keeping two
            // clients alive.
            _httpClient?.Dispose();
            _httpClient = new HttpClient
            {
                BaseAddress = new Uri(NormalizeBaseUrl(_runtimeConfig.RemoteService.BaseUrl)),
                Timeout = TimeSpan.FromMilliseconds(Math.Max(1000, _runtimeConfig.RemoteService.TimeoutMs))
            };

            if (!string.IsNullOrWhiteSpace(_runtimeConfig.RemoteService.ApiKey))
            {
                _httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _runtimeConfig.RemoteService.ApiKey);
            }
        }

        private static string NormalizeBaseUrl(string value)
        {
            var normalized = string.IsNullOrWhiteSpace(value) ? "http://localhost:8090/" : value.Trim();
            if (!normalized.EndsWith('/'))
            {
                normalized += "/";
            }

            return normalized;
        }

        private void ConfigureOfflinePath()
        {
            var pathValue = _runtimeConfig.RemoteService.OfflineBuffer.Path;
            if (Path.IsPathRooted(pathValue))
            {
                _offlinePath = pathValue;
            }
            else
            {
                // A relative path is resolved against the application's base directory, with
                // forward slashes turned into the platform separator.
                _offlinePath = Path.Combine(AppContext.BaseDirectory, pathValue.Replace('/', Path.DirectorySeparatorChar));
            }

            var dir = Path.GetDirectoryName(_offlinePath);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }
        }

        /// <summary>
        /// Lines that are blank or do not parse are skipped. The file is deleted after reading so
        /// the same samples are not loaded twice; until they are sent or flushed again they exist
        /// only in memory.
        /// </summary>
        private void LoadOfflineQueue()
        {
            if (string.IsNullOrWhiteSpace(_offlinePath) || !File.Exists(_offlinePath))
            {
                return;
            }

            foreach (var line in File.ReadLines(_offlinePath))
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                try
                {
                    var sample = JsonSerializer.Deserialize<HistorianSampleDto>(line, _jsonOptions);
                    if (sample != null)
                    {
                        _remoteQueue.Enqueue(sample);
                    }
                }
                catch
                {
                }
            }

            File.Delete(_offlinePath);
        }

        /// <summary>
        /// FileMode.Create truncates any existing file, so the file holds only what this call
        /// writes, capped at MaxMb mebibytes (0 or below counts as 1, i.e. 1048576 bytes).
        /// </summary>
        private void FlushQueueToDisk()
        {
            if (string.IsNullOrWhiteSpace(_offlinePath) || _remoteQueue.IsEmpty)
            {
                return;
            }

            var maxBytes = Math.Max(1, _runtimeConfig.RemoteService.OfflineBuffer.MaxMb) * 1024L * 1024L;
            using var stream = new FileStream(_offlinePath, FileMode.Create, FileAccess.Write, FileShare.Read);
            using var writer = new StreamWriter(stream, Encoding.UTF8) { AutoFlush = true };

            // Peek, then check size, then dequeue: a sample that would push the file past the cap
            // stays on the queue, and so do all samples behind it.
            while (_remoteQueue.TryPeek(out var sample))
            {
                var payload = JsonSerializer.Serialize(sample);
                // stream.Length already holds everything written so far, so the check is against
                // the running total plus this line and its line break.
                var payloadBytes = Encoding.UTF8.GetByteCount(payload + "\r\n");
                if (stream.Length + payloadBytes > maxBytes)
                {
                    break;
                }

                writer.WriteLine(payload);
                _remoteQueue.TryDequeue(out _);
            }
        }

        /// <summary>
        /// Wakes on a new sample or after the flush interval, with a floor of 250 ms; e.g. a
        /// configured 100 ms interval still waits up to 250 ms.
        /// </summary>
        private void RemoteWriterLoop()
        {
            while (_writerRunning)
            {
                _writerWake.WaitOne(Math.Max(250, _runtimeConfig.RemoteService.FlushIntervalMs));
                if (_remoteQueue.IsEmpty)
                {
                    continue;
                }

                var batch = DequeueBatch(Math.Max(1, _runtimeConfig.RemoteService.BatchSize));
                if (batch.Count == 0)
                {
                    continue;
                }

                // TryPostBatch has already made every configured attempt; on failure the batch
                // goes back at the tail of the queue, behind samples that arrived in the meantime.
                if (!TryPostBatch(batch))
                {
                    foreach (var item in batch)
                    {
                        _remoteQueue.Enqueue(item);
                    }

                    // ComputeRetryDelay(1) is always exactly the base delay, even with jitter on,
                    // since Next(base, base + 1) can only return base; a cancelled token ends the
                    // wait at once.
                    _writerStop.Token.WaitHandle.WaitOne(ComputeRetryDelay(1));
                }
            }
        }

        /// <summary>
        /// Takes up to batchSize samples in queue order; it returns fewer, even none, when the
        /// queue runs dry, which is why the caller checks Count.
        /// </summary>
        private List<HistorianSampleDto> DequeueBatch(int batchSize)
        {
            var batch = new List<HistorianSampleDto>(batchSize);
            while (batch.Count < batchSize && _remoteQueue.TryDequeue(out var sample))
            {
                batch.Add(sample);
            }

            return batch;
        }

        private bool TryPostBatch(List<HistorianSampleDto> batch)
        {
            if (_httpClient is null)
            {
                return false;
            }

            var request = new HistorianIngestBatchDto(batch);
            // Serialised once and reused; only the StringContent and request are rebuilt per
            // attempt, since both are disposed after each send.
            var json = JsonSerializer.Serialize(request);

            var attempts = Math.Max(1, _runtimeConfig.RemoteService.Retry.MaxAttempts);
            for (var attempt = 1; attempt <= attempts; attempt++)
            {
                try
                {
                    using var content = new StringContent(json, Encoding.UTF8, "application/json");
                    using var req = new HttpRequestMessage(HttpMethod.Post, "api/v1/historian/ingest/batch");
                    req.Content = content;
                    // Synchronous send on the writer thread; the stop token aborts it, and the
                    // exception is caught below like any other failure.
                    var response = _httpClient.Send(req, _writerStop.Token);

                    if (response.IsSuccessStatusCode)
                    {
                        return true;
                    }
                }
                catch
                {
                }

                // Runs after every failed attempt, the last one included, before returning false;
                // once the token is cancelled each wait returns at once, so the remaining attempts
                // pass quickly.
                _writerStop.Token.WaitHandle.WaitOne(ComputeRetryDelay(attempt));
            }

            return false;
        }

        /// <summary>
        /// Exponential backoff from the remote service policy: base * 2^(attempt-1) with the
        /// exponent capped at 10, then capped at the max delay. With base 500 and max 5000, attempt
        /// 3 gives 2000 and attempt 5 gives 5000; with jitter the result is picked from base up to
        /// that value.
        /// </summary>
        private int ComputeRetryDelay(int attempt)
        {
            var retry = _runtimeConfig.RemoteService.Retry;
            var baseDelay = Math.Max(1, retry.BaseDelayMs);
            var maxDelay = Math.Max(baseDelay, retry.MaxDelayMs);
            var pow = Math.Min(10, attempt - 1);
            var raw = Math.Min(maxDelay, baseDelay * (1 << pow));

            if (retry.Jitter)
            {
                // Random.Next excludes its upper bound, hence raw + 1 so raw itself can be chosen.
                return _random.Next(baseDelay, raw + 1);
            }

            return raw;
        }

        /// <summary>
        /// Same formula as the overload above, but with the caller's policy, which the export path
        /// uses for its own retry settings.
        /// </summary>
        private int ComputeRetryDelay(int attempt, RetryPolicyConfig retry)
        {
            var baseDelay = Math.Max(1, retry.BaseDelayMs);
            var maxDelay = Math.Max(baseDelay, retry.MaxDelayMs);
            var pow = Math.Min(10, attempt - 1);
            var raw = Math.Min(maxDelay, baseDelay * (1 << pow));

            if (retry.Jitter)
            {
                return _random.Next(baseDelay, raw + 1);
            }

            return raw;
        }

        /// <summary>
        /// With export disabled or a blank target URL no client is built and _exportDlqPath stays
        /// empty, so WriteExportDlq then writes nothing.
        /// </summary>
        private void ConfigureExport()
        {
            if (!_runtimeConfig.Export.Enabled)
            {
                return;
            }

            var targetUrl = _runtimeConfig.Export.TargetUrl;
            if (string.IsNullOrWhiteSpace(targetUrl))
            {
                return;
            }

            _exportClient?.Dispose();
            _exportClient = new HttpClient
            {
                BaseAddress = new Uri(NormalizeBaseUrl(targetUrl)),
                Timeout = TimeSpan.FromMilliseconds(Math.Max(1000, _runtimeConfig.RemoteService.TimeoutMs))
            };

            if (string.Equals(_runtimeConfig.Export.Auth.Type, "bearer", StringComparison.OrdinalIgnoreCase))
            {
                _exportClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _runtimeConfig.Export.Auth.Token);
            }
            else if (string.Equals(_runtimeConfig.Export.Auth.Type, "header", StringComparison.OrdinalIgnoreCase)
                     && !string.IsNullOrWhiteSpace(_runtimeConfig.Export.Auth.HeaderName))
            {
                // Removing first keeps a repeated Initialize from adding a second value to the
                // same header.
                _exportClient.DefaultRequestHeaders.Remove(_runtimeConfig.Export.Auth.HeaderName);
                _exportClient.DefaultRequestHeaders.Add(_runtimeConfig.Export.Auth.HeaderName, _runtimeConfig.Export.Auth.Token);
            }

            // Resolved the same way as the offline buffer path: a rooted path is used as written,
            // a relative one is taken from the application's base directory.
            _exportDlqPath = Path.IsPathRooted(_runtimeConfig.Export.DeadLetterPath)
                ? _runtimeConfig.Export.DeadLetterPath
                : Path.Combine(AppContext.BaseDirectory, _runtimeConfig.Export.DeadLetterPath.Replace('/', Path.DirectorySeparatorChar));

            var exportDlqDir = Path.GetDirectoryName(_exportDlqPath);
            if (!string.IsNullOrWhiteSpace(exportDlqDir))
            {
                Directory.CreateDirectory(exportDlqDir);
            }
        }

        /// <summary>
        /// Same pattern as the remote writer, but with the export queue, export batch size,
        /// interval and retry policy, and a failed batch goes to the dead-letter file instead.
        /// </summary>
        private void ExportWriterLoop()
        {
            while (_writerRunning)
            {
                _exportWake.WaitOne(Math.Max(250, _runtimeConfig.Export.FlushIntervalMs));

                if (_exportQueue.IsEmpty)
                {
                    continue;
                }

                var batch = DequeueExportBatch(Math.Max(1, _runtimeConfig.Export.BatchSize));
                if (batch.Count == 0)
                {
                    continue;
                }

                if (!TryExportBatch(batch))
                {
                    // Counted as failed whether the samples were written to the dead-letter file
                    // or put back on the queue.
                    Interlocked.Add(ref _exportFailed, batch.Count);
                    // A batch the target refused is already in the dead-letter file; only one that
                    // had no client to send it goes back on the queue.
                    if (_exportClient is null)
                    {
                        foreach (var item in batch)
                        {
                            _exportQueue.Enqueue(item);
                        }
                    }

                    // Waits one base export delay before the next batch; the stop token ends the
                    // wait early.
                    _writerStop.Token.WaitHandle.WaitOne(ComputeRetryDelay(1, _runtimeConfig.Export.Retry));
                }
            }
        }

        private List<HistorianSampleDto> DequeueExportBatch(int batchSize)
        {
            var batch = new List<HistorianSampleDto>(batchSize);
            while (batch.Count < batchSize && _exportQueue.TryDequeue(out var sample))
            {
                batch.Add(sample);
            }

            return batch;
        }

        /// <summary>
        /// Posts to the base address itself (empty relative path), so the configured target URL is
        /// the full endpoint. After the last failed attempt each sample is appended to the
        /// dead-letter file, so a false return with a client present means the batch has already
        /// been written there.
        /// </summary>
        private bool TryExportBatch(List<HistorianSampleDto> batch)
        {
            if (_exportClient is null)
            {
                return false;
            }

            var request = new HistorianIngestBatchDto(batch);
            var json = JsonSerializer.Serialize(request);
            var attempts = Math.Max(1, _runtimeConfig.Export.Retry.MaxAttempts);

            for (var attempt = 1; attempt <= attempts; attempt++)
            {
                try
                {
                    using var content = new StringContent(json, Encoding.UTF8, "application/json");
                    using var req = new HttpRequestMessage(HttpMethod.Post, string.Empty);
                    req.Content = content;
                    var response = _exportClient.Send(req, _writerStop.Token);
                    if (response.IsSuccessStatusCode)
                    {
                        // Interlocked, because the counters may be read from a thread other than
                        // the export writer.
                        Interlocked.Add(ref _exportSent, batch.Count);
                        Trace.WriteLine($"[HistorianClient] Export sent batch: {batch.Count} samples");
                        return true;
                    }
                }
                catch
                {
                }

                _writerStop.Token.WaitHandle.WaitOne(ComputeRetryDelay(attempt, _runtimeConfig.Export.Retry));
            }

            foreach (var sample in batch)
            {
                WriteExportDlq(sample);
            }

            Trace.WriteLine($"[HistorianClient] Export failed batch -> DLQ: {batch.Count} samples");

            return false;
        }

        /// <summary>
        /// Appends one JSON object per line with a CRLF ending; any write error is swallowed, and
        /// the counter goes up only when the append succeeds.
        /// </summary>
        private void WriteExportDlq(HistorianSampleDto sample)
        {
            if (string.IsNullOrWhiteSpace(_exportDlqPath))
            {
                return;
            }

            try
            {
                File.AppendAllText(_exportDlqPath, JsonSerializer.Serialize(sample) + "\r\n", Encoding.UTF8);
                Interlocked.Increment(ref _exportDlq);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Called from Stop after the export thread has been joined, so everything still queued for
        /// export goes to the dead-letter file.
        /// </summary>
        private void FlushExportDlq()
        {
            while (_exportQueue.TryDequeue(out var sample))
            {
                WriteExportDlq(sample);
            }
        }
    }
}
