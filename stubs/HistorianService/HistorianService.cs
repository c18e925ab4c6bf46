// Stand-in for the remote historian service that HistorianClientModule uses in remote mode.
// A small console program over HttpListener that keeps everything in memory:
//   POST api/v1/historian/ingest/batch  stores the batch's samples
//   GET  api/v1/historian/query?tagName=&startTimeMs=&endTimeMs=&maxRows=  answers from them
//   POST export/                        accepts export batches and keeps them apart
// Usage: dotnet run --project stubs/HistorianService -- [url, default http://localhost:8090/]
using System.Net;
using System.Text.Json;
using Shared.Historian.Contracts;

namespace HistorianServiceStandIn;

public sealed class HistorianService : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpListener _listener = new();
    private readonly List<HistorianSampleDto> _samples = new();
    private readonly List<HistorianSampleDto> _exported = new();

    public static void Main(string[] args)
    {
        var url = args.Length > 0 ? args[0] : "http://localhost:8090/";
        using var service = new HistorianService();
        service.Start(url);
        Console.WriteLine($"Historian service stand-in listening on {url} (Ctrl+C stops it)");
        var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.Wait();
    }

    public void Start(string url)
    {
        _listener.Prefixes.Add(url.EndsWith('/') ? url : url + "/");
        _listener.Start();
        _ = Task.Run(ListenAsync);
    }

    private async Task ListenAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception) when (!_listener.IsListening) { return; }
            try { Handle(ctx); }
            catch (Exception) { ctx.Response.StatusCode = 400; }
            finally { ctx.Response.Close(); }
        }
    }

    private void Handle(HttpListenerContext ctx)
    {
        var request = ctx.Request;
        var path = request.Url!.AbsolutePath.TrimEnd('/');
        if (request.HttpMethod == "POST" && (path.EndsWith("/api/v1/historian/ingest/batch") || path.EndsWith("/export")))
        {
            var batch = JsonSerializer.Deserialize<HistorianIngestBatchDto>(request.InputStream, Json);
            var store = path.EndsWith("/export") ? _exported : _samples;
            lock (store) store.AddRange(batch?.Samples ?? new());
            Console.WriteLine($"{request.HttpMethod} {path}: {batch?.Samples?.Count ?? 0} samples");
        }
        else if (request.HttpMethod == "GET" && path.EndsWith("/api/v1/historian/query"))
        {
            var q = request.QueryString;
            long start = long.Parse(q["startTimeMs"] ?? "0"), end = long.Parse(q["endTimeMs"] ?? long.MaxValue.ToString());
            int maxRows = int.Parse(q["maxRows"] ?? "0");
            List<HistorianPointDto> points;
            lock (_samples)
            {
                points = _samples.Where(s => s.TagName == q["tagName"] && s.TimestampMs >= start && s.TimestampMs <= end)
                    .OrderBy(s => s.TimestampMs)
                    .Take(maxRows > 0 ? maxRows : int.MaxValue)
                    .Select(s => new HistorianPointDto(s.TimestampMs, s.Value, s.Quality)).ToList();
            }
            ctx.Response.ContentType = "application/json";
            JsonSerializer.Serialize(ctx.Response.OutputStream, new HistorianQueryResponseDto(points), Json);
        }
        else
        {
            ctx.Response.StatusCode = 404;
        }
    }

    public void Dispose() => _listener.Close();
}
