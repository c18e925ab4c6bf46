/*
 * Checks that the running Avalonia application can resolve four theme resource keys, writing a
 * trace line for each missing key rather than throwing.
 */
using System.Diagnostics;
using Avalonia.Media;
using Avalonia;
using Avalonia.Themes.Fluent;

namespace Runtime;

/// <summary>
/// Lightweight smoke checks to catch missing theme resources early.
/// </summary>
internal static class UiSmokeChecks
{
    public static void Run()
    {
        ValidateResource("RtBrushBgPrimary");
        ValidateResource("RtBrushSurface");
        ValidateResource("RtBrushTextPrimary");
        ValidateResource("RtBrushAccent");
    }

    private static void ValidateResource(string key)
    {
        // With no current application, the null-conditional yields null, which is not true, so
        // every key is reported missing.
        if (Avalonia.Application.Current?.TryGetResource(key, null, out _) != true)
        {
            Trace.WriteLine($"[UI Smoke] Missing theme resource: {key}");
        }
    }
}
