/*
 * Serves the tag store over HTTP with an HttpListener. Initialize tears down any running listener
 * and reads the `api_gateway.rest` settings. Start opens the listener only when REST is enabled
 * and a TagManager has been supplied through SetTagManager, then runs an accept loop on a
 * background task. Each accepted request is handled on its own task by ProcessRequest, which adds
 * CORS headers, answers preflight, checks the key and routes to health, list, read or update. Stop
 * and StopListener cancel the loop, close the listener and wait briefly for the loop task to end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Runtime.Modules.ExecutionEngine;
using Runtime.Modules.TagsEngine;

namespace Runtime.Modules.ApiGateway
{
    /// <summary>
    /// REST gateway for tags: list tags, read one, update one.
    /// Configured from communications.json "api_gateway.rest".
    /// </summary>
    public sealed class ApiGatewayModule : ModuleBase
    {
        public override string ModuleName => "ApiGatewayModule";
        public override IReadOnlyList<string> Dependencies => new[] { "TagsModule" };

        /// <summary>
        /// Supplied from outside through SetTagManager. While it is null, Start does not listen.
        /// Handlers copy it to a local before the null check so that one value is used for the
        /// whole request.
        /// </summary>
        private TagManager? _tagManager;
        private HttpListener? _listener;
        private CancellationTokenSource? _listenCts;
        private Task? _listenTask;
        private bool _restEnabled;
        private string _listenPrefix = string.Empty;
        /// <summary>
        /// An empty key turns authorization off entirely (see Authorize).
        /// </summary>
        private string _apiKey = string.Empty;
        private bool _enableCors;

        public void SetTagManager(TagManager? tagManager) => _tagManager = tagManager;

        /// <summary>
        /// Stops any running listener first so that re-initializing never leaves the old prefix
        /// served, then resets every setting so a missing section means REST is off. It returns
        /// false only when REST is enabled with a blank listenUrl; each disabled case still returns
        /// true.
        /// </summary>
        public override bool Initialize(JsonObject? config = null)
        {
            StopListener();
            _restEnabled = false;
            _listenPrefix = string.Empty;
            _apiKey = string.Empty;
            _enableCors = false;

            JsonObject? api = config?["api_gateway"] as JsonObject;
            if (api == null)
            {
                SetStatus("Disabled (no api_gateway in communications.json)");
                RaiseInitialized();
                return true;
            }

            JsonObject? rest = api["rest"] as JsonObject;
            if (rest == null)
            {
                SetStatus("Disabled (no rest section)");
                RaiseInitialized();
                return true;
            }

            _restEnabled = rest["enabled"]?.GetValue<bool>() ?? false;
            _listenPrefix = NormalizePrefix(rest["listenUrl"]?.GetValue<string>() ?? "http://localhost:8080/");
            _apiKey = rest["apiKey"]?.GetValue<string>() ?? string.Empty;
            _enableCors = rest["enableCors"]?.GetValue<bool>() ?? true;

            if (!_restEnabled)
            {
                SetStatus("REST disabled");
                RaiseInitialized();
                return true;
            }

            // Only reachable when listenUrl is given explicitly as blank text, since the default
            // is non-empty.
            if (string.IsNullOrWhiteSpace(_listenPrefix))
            {
                SetStatus("Invalid listenUrl");
                RaiseError("ApiGateway: listenUrl is empty");
                RaiseInitialized();
                return false;
            }

            SetStatus("REST configured (" + _listenPrefix + ")");
            RaiseInitialized();
            return true;
        }

        public override bool Start()
        {
            // Returns true without listening, so a disabled gateway or a missing tag manager does
            // not count as a start failure.
            if (!_restEnabled || _tagManager == null)
            {
                SetRunning(false);
                return true;
            }

            // Clears a previous listener so a second Start does not leave two listeners on the
            // same prefix.
            StopListener();
            try
            {
                var listener = new HttpListener();
                listener.Prefixes.Add(_listenPrefix);
                listener.Start();
                // Fields are assigned only after listener.Start succeeds, so a failed start (for
                // example, the prefix is already in use) leaves them null.
                _listener = listener;
                _listenCts = new CancellationTokenSource();
                var token = _listenCts.Token;
                // The listener is passed as an argument, so the loop keeps its own reference after
                // StopListener nulls the field.
                _listenTask = Task.Run(() => ListenAsync(listener, token), token);
                SetRunning(true);
                Trace.WriteLine("[ApiGatewayModule] Listening on " + _listenPrefix);
                return true;
            }
            catch (Exception ex)
            {
                RaiseError("ApiGateway start failed: " + ex.Message);
                Trace.TraceError("[ApiGatewayModule] Start: {0}", ex);
                SetRunning(false);
                return false;
            }
        }

        public override void Stop()
        {
            StopListener();
            SetRunning(false);
        }

        /// <summary>
        /// Cancelling the token alone would not end the loop, because GetContextAsync takes no
        /// token. Stop and Close make the pending accept throw, which breaks the loop. Each step
        /// swallows errors so teardown always reaches the wait and the disposal.
        /// </summary>
        private void StopListener()
        {
            try { _listenCts?.Cancel(); } catch { }
            try { _listener?.Stop(); } catch { }
            try { _listener?.Close(); } catch { }
            _listener = null;
            if (_listenTask != null)
            {
                // Waits at most 3 seconds. A loop that has not finished by then is abandoned, not
                // awaited.
                try { _listenTask.Wait(TimeSpan.FromSeconds(3)); } catch { }
                _listenTask = null;
            }
            // Disposed only after the wait, so the loop never observes a disposed token source.
            _listenCts?.Dispose();
            _listenCts = null;
        }

        private async Task ListenAsync(HttpListener listener, CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                HttpListenerContext? ctx = null;
                try
                {
                    // This is the only await in the loop. It ends when a client connects or when
                    // the listener is stopped or closed.
                    ctx = await listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (HttpListenerException)
                {
                    break;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Any other accept error is logged and the loop continues, unless shutdown has
                    // already been requested.
                    if (cancellationToken.IsCancellationRequested) break;
                    Trace.WriteLine("[ApiGatewayModule] Accept error: " + ex.Message);
                    continue;
                }

                if (ctx == null) continue;
                // Fire-and-forget with CancellationToken.None, so a slow handler never blocks
                // accepting and an in-flight request still finishes after Stop.
                _ = Task.Run(() =>
                {
                    try
                    {
                        ProcessRequest(ctx);
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine("[ApiGatewayModule] Request error: " + ex.Message);
                        try
                        {
                            // Best-effort 500. If a response was already sent, these calls throw
                            // and the error is ignored.
                            ctx.Response.StatusCode = 500;
                            ctx.Response.Close();
                        }
                        catch { }
                    }
                }, CancellationToken.None);
            }
        }

        private void ProcessRequest(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            var res = ctx.Response;

            // Added before any branch, so CORS headers appear on every response, including 401 and
            // preflight.
            if (_enableCors)
            {
                res.Headers.Add("Access-Control-Allow-Origin", "*");
                res.Headers.Add("Access-Control-Allow-Methods", "GET, PUT, OPTIONS");
                res.Headers.Add("Access-Control-Allow-Headers", "Content-Type, X-Api-Key, Authorization");
            }

            // Preflight is answered before Authorize because browsers send it without the
            // X-Api-Key or Authorization header.
            if (string.Equals(req.HttpMethod, "OPTIONS", StringComparison.OrdinalIgnoreCase))
            {
                res.StatusCode = 204;
                res.Close();
                return;
            }

            if (!Authorize(req))
            {
                WriteJson(res, 401, new JsonObject { ["error"] = "Unauthorized" });
                return;
            }

            // Trailing slashes are trimmed: "/api/v1/tags/" becomes "/api/v1/tags" and matches the
            // list route, and "/" becomes "" and then "/" again.
            string path = req.Url?.AbsolutePath ?? "/";
            path = path.TrimEnd('/');
            if (string.IsNullOrEmpty(path)) path = "/";

            // Health sits after Authorize, so it also needs the key when one is configured.
            if (string.Equals(path, "/health", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(path, "/api/v1/health", StringComparison.OrdinalIgnoreCase))
            {
                WriteJson(res, 200, new JsonObject { ["status"] = "ok", ["module"] = "ApiGatewayModule" });
                return;
            }

            // Only GET lists tags. Any other method on this path falls through to 404.
            if (string.Equals(path, "/api/v1/tags", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(req.HttpMethod, "GET", StringComparison.OrdinalIgnoreCase))
            {
                ListTags(res);
                return;
            }

            const string prefix = "/api/v1/tags/";
            if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                string name = Uri.UnescapeDataString(path.Substring(prefix.Length));
                if (string.IsNullOrEmpty(name))
                {
                    WriteJson(res, 404, new JsonObject { ["error"] = "Tag name required" });
                    return;
                }

                if (string.Equals(req.HttpMethod, "GET", StringComparison.OrdinalIgnoreCase))
                {
                    GetOneTag(res, name);
                    return;
                }

                // Methods other than GET and PUT on a tag path get the generic 404, not 405.
                if (string.Equals(req.HttpMethod, "PUT", StringComparison.OrdinalIgnoreCase))
                {
                    PutTag(req, res, name);
                    return;
                }
            }

            WriteJson(res, 404, new JsonObject { ["error"] = "Not found" });
        }

        /// <summary>
        /// Accepts the key from either header. X-Api-Key is checked first with a case-sensitive
        /// comparison. The Bearer scheme is matched case-insensitively and the token is trimmed, so
        /// "bearer abc " compares "abc".
        /// </summary>
        private bool Authorize(HttpListenerRequest req)
        {
            if (string.IsNullOrEmpty(_apiKey)) return true;
            string? key = req.Headers["X-Api-Key"];
            if (!string.IsNullOrEmpty(key) && string.Equals(key, _apiKey, StringComparison.Ordinal))
                return true;
            string? auth = req.Headers["Authorization"];
            if (!string.IsNullOrEmpty(auth) && auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                string token = auth.Substring("Bearer ".Length).Trim();
                if (string.Equals(token, _apiKey, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        /// <summary>
        /// Builds {"tags":[{name,value,quality},...]} from GetTagNames. Names for which GetTag
        /// returns null are left out.
        /// </summary>
        private void ListTags(HttpListenerResponse res)
        {
            TagManager? tm = _tagManager;
            if (tm == null)
            {
                WriteJson(res, 503, new JsonObject { ["error"] = "Tag manager not available" });
                return;
            }

            var arr = new JsonArray();
            foreach (var name in tm.GetTagNames())
            {
                var tag = tm.GetTag(name);
                if (tag == null) continue;
                arr.Add(new JsonObject
                {
                    ["name"] = name,
                    ["value"] = JsonValue.Create(tag.GetValue()),
                    ["quality"] = tag.GetQuality().ToString()
                });
            }

            WriteJson(res, 200, new JsonObject { ["tags"] = arr });
        }

        /// <summary>
        /// HasTag decides the 404. If GetTag then returns null, the reply still carries 200 with a
        /// null value and an empty quality.
        /// </summary>
        private void GetOneTag(HttpListenerResponse res, string name)
        {
            TagManager? tm = _tagManager;
            if (tm == null)
            {
                WriteJson(res, 503, new JsonObject { ["error"] = "Tag manager not available" });
                return;
            }

            if (!tm.HasTag(name))
            {
                WriteJson(res, 404, new JsonObject { ["error"] = "Tag not found" });
                return;
            }

            var tag = tm.GetTag(name);
            WriteJson(res, 200, new JsonObject
            {
                ["name"] = name,
                ["value"] = JsonValue.Create(tag?.GetValue()),
                ["quality"] = tag?.GetQuality().ToString() ?? ""
            });
        }

        /// <summary>
        /// Checks run in order: tag manager (503), tag existence (404), body parse (400), and store
        /// result (500 when SetExternalTagValue returns false). The body is read only after the tag
        /// is known to exist.
        /// </summary>
        private void PutTag(HttpListenerRequest req, HttpListenerResponse res, string name)
        {
            TagManager? tm = _tagManager;
            if (tm == null)
            {
                WriteJson(res, 503, new JsonObject { ["error"] = "Tag manager not available" });
                return;
            }

            if (!tm.HasTag(name))
            {
                WriteJson(res, 404, new JsonObject { ["error"] = "Tag not found" });
                return;
            }

            string body;
            // ContentEncoding comes from the request's Content-Type charset.
            using (var reader = new StreamReader(req.InputStream, req.ContentEncoding))
                body = reader.ReadToEnd();

            object? newValue;
            try
            {
                // An empty or blank body is parsed as "{}", so it yields the missing-"value" 400
                // rather than "Invalid JSON".
                using var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(body) ? "{}" : body);
                var root = doc.RootElement;
                if (!root.TryGetProperty("value", out var valueEl))
                {
                    WriteJson(res, 400, new JsonObject { ["error"] = "JSON body must contain \"value\"" });
                    return;
                }

                // Converted while the JsonDocument is still alive, because its elements become
                // invalid once it is disposed.
                newValue = JsonElementToObject(valueEl);
            }
            catch (JsonException)
            {
                WriteJson(res, 400, new JsonObject { ["error"] = "Invalid JSON" });
                return;
            }

            if (!tm.SetExternalTagValue(name, newValue))
            {
                WriteJson(res, 500, new JsonObject { ["error"] = "Update failed" });
                return;
            }

            // Echoes the converted request value, not a value read back from the tag.
            WriteJson(res, 200, new JsonObject
            {
                ["name"] = name,
                ["value"] = JsonValue.Create(newValue),
                ["ok"] = true
            });
        }

        /// <summary>
        /// Maps JSON to CLR values: strings to string, true and false to bool, null to null.
        /// Numbers become long when they parse as one, otherwise double: "42" gives 42L, while
        /// "4.5" and "1e3" give 4.5 and 1000.0. Arrays and objects are passed on as their raw JSON
        /// text.
        /// </summary>
        private static object? JsonElementToObject(JsonElement el)
        {
            switch (el.ValueKind)
            {
                case JsonValueKind.String:
                    return el.GetString();
                case JsonValueKind.Number:
                    return el.TryGetInt64(out long l) ? l : el.GetDouble();
                case JsonValueKind.True:
                    return true;
                case JsonValueKind.False:
                    return false;
                case JsonValueKind.Null:
                    return null;
                case JsonValueKind.Array:
                    return el.GetRawText();
                case JsonValueKind.Object:
                    return el.GetRawText();
                default:
                    return el.GetRawText();
            }
        }

        /// <summary>
        /// Sets the status, content type and exact UTF-8 byte length before writing, because
        /// headers go out with the first write. The response is closed, so callers must return
        /// right after.
        /// </summary>
        private static void WriteJson(HttpListenerResponse res, int statusCode, JsonNode body)
        {
            res.StatusCode = statusCode;
            res.ContentType = "application/json; charset=utf-8";
            byte[] buf = Encoding.UTF8.GetBytes(body.ToJsonString());
            res.ContentLength64 = buf.Length;
            res.OutputStream.Write(buf, 0, buf.Length);
            res.Close();
        }

        /// <summary>
        /// Null or blank input becomes empty, which Initialize reports as an invalid listenUrl when
        /// REST is enabled.
        /// </summary>
        private static string NormalizePrefix(string url)
        {
            url = (url ?? "").Trim();
            if (string.IsNullOrEmpty(url)) return string.Empty;
            if (!url.EndsWith('/')) url += "/";
            return url;
        }
    }
}
