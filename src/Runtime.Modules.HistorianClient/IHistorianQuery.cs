using System;
using System.Collections.Generic;

namespace Runtime.Modules.HistorianClient;

/// <summary>
/// Read-only query interface for historian tag values.
/// Provides tag value history.
/// </summary>
public interface IHistorianQuery
{
    /// <summary>
    /// Gets historical tag values for a time range.
    /// Returns: Timestamp, Value, Quality
    /// </summary>
    /// <param name="tagName">Tag path.</param>
    /// <param name="startTimeMs">Range start, Unix milliseconds.</param>
    /// <param name="endTimeMs">Range end, Unix milliseconds.</param>
    /// <param name="maxRows">Optional max row count.</param>
    IReadOnlyList<(DateTime Timestamp, object? Value, int Quality)> QueryTagValues(
        string tagName,
        long startTimeMs,
        long endTimeMs,
        int maxRows = 0);
}
