/*
 * Defines the historian's runtime settings and the records it exchanges. HistorianRuntimeConfig is
 * the root of a tree of settings objects, and each property has a default, so an empty
 * configuration still yields usable values. Nested sections are read-only properties created with
 * their parent, so they are filled in place rather than replaced. The records carry samples into
 * an ingest batch and points back from a query.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Shared.Historian.Contracts;

public sealed class HistorianRuntimeConfig
{
    public string Mode { get; set; } = "local";
    public RemoteServiceConfig RemoteService { get; } = new();
    public ExportConfig Export { get; } = new();
}

public sealed class RemoteServiceConfig
{
    public string BaseUrl { get; set; } = "http://localhost:8090/";
    public string ApiKey { get; set; } = string.Empty;
    public int TimeoutMs { get; set; } = 5000;
    public int BatchSize { get; set; } = 100;
    public int FlushIntervalMs { get; set; } = 1000;
    /// <summary>
    /// RemoteService and Export each own a separate RetryPolicyConfig, so changing one's retry
    /// settings leaves the other at its defaults.
    /// </summary>
    public RetryPolicyConfig Retry { get; } = new();
    public OfflineBufferConfig OfflineBuffer { get; } = new();
}

public sealed class RetryPolicyConfig
{
    public int MaxAttempts { get; set; } = 6;
    public int BaseDelayMs { get; set; } = 250;
    public int MaxDelayMs { get; set; } = 5000;
    public bool Jitter { get; set; } = true;
}

public sealed class OfflineBufferConfig
{
    public string Path { get; set; } = "data/historian_offline_queue.jsonl";
    public int MaxMb { get; set; } = 128;
}

public sealed class ExportConfig
{
    /// <summary>
    /// Export is off by default, since a bool property starts false and has no initializer.
    /// </summary>
    public bool Enabled { get; set; }
    public string TargetUrl { get; set; } = string.Empty;
    public ExportAuthConfig Auth { get; } = new();
    public string Format { get; set; } = "json";
    public int BatchSize { get; set; } = 100;
    public int FlushIntervalMs { get; set; } = 1000;
    public RetryPolicyConfig Retry { get; } = new();
    public string DeadLetterPath { get; set; } = "data/historian_export_dlq.jsonl";
}

public sealed class ExportAuthConfig
{
    public string Type { get; set; } = "none";
    public string HeaderName { get; set; } = "Authorization";
    public string Token { get; set; } = string.Empty;
}

/// <summary>
/// Only the first four members are required; the other six default to null.
/// </summary>
public sealed record HistorianSampleDto(
    string TagName,
    object? Value,
    int Quality,
    long TimestampMs,
    string? Source = null,
    string? SampleId = null,
    string? SourceType = null,
    string? SourceName = null,
    string? TagKey = null,
    string? TagAlias = null);

public sealed record HistorianIngestBatchDto(List<HistorianSampleDto> Samples);

public sealed record HistorianPointDto(long TimestampMs, object? Value, int Quality);
public sealed record HistorianQueryResponseDto(List<HistorianPointDto> Points);
