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
    /// <param name="startTicks">Range start ticks.</param>
    /// <param name="endTicks">Range end ticks.</param>
    /// <param name="maxPoints">Optional max point count.</param>
    IReadOnlyList<(DateTime Timestamp, object? Value, int Quality)> QueryTagValues(
        string tagName,
        long startTicks,
        long endTicks,
        int maxPoints = 0);
}
