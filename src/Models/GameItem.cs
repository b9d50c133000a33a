using System;
using System.Collections.Generic;
using System.Windows.Media;
using DriveSpacer.Util;

namespace DriveSpacer.Models;

/// <summary>
/// One installed game. Only facts the store records are shown — no guessed badges.
/// </summary>
public sealed class GameItem
{
    /// <summary>Unplayed this long before it is flagged in the Games tab.</summary>
    public static readonly TimeSpan UnusedAfter = TimeSpan.FromDays(180);

    public required string Name { get; init; }
    public required string Launcher { get; init; }
    public required string InstallPath { get; init; }
    public long Size { get; set; }

    /// <summary>UTC; null where the store has no record of it.</summary>
    public DateTime? LastPlayed { get; init; }

    /// <summary>True when the launcher records play times.</summary>
    public bool PlayTracked { get; init; }

    /// <summary>UTC install/update time; null where a store does not record it.</summary>
    public DateTime? LastUpdated { get; init; }

    /// <summary>Settings link for store-installed games; null for classic games.</summary>
    public string? UninstallUri { get; init; }
    public string? UninstallCommand { get; init; }

    /// <summary>Shown when it cannot be removed from the app, naming that store's own uninstall.</summary>
    public string? UninstallNote { get; init; }

    public string SizeText => Fmt.Bytes(Size);
    public bool CanUninstall => UninstallUri != null
        || !string.IsNullOrWhiteSpace(UninstallCommand);

    /// <summary>Human string for the characteristic that matters most: how stale a game is.</summary>
    public string LastPlayedText => !PlayTracked ? "not tracked"
        : LastPlayed is { } d ? Ago(d) : "never";

    /// <summary>Sort key that puts never-played games at the oldest end and not-tracked ones at the newest.</summary>
    public DateTime LastPlayedSort => !PlayTracked ? DateTime.MaxValue : LastPlayed ?? DateTime.MinValue;

    /// <summary>True for a tracked game that has sat unplayed for a long time — or was never played and was installed long ago.</summary>
    public bool IsUnused
    {
        get
        {
            if (!PlayTracked) return false;
            // A game with no play record falls back to its install/update time, so a fresh install
            // is not flagged; with neither time it is never flagged.
            if (LastPlayed is { } d) return DateTime.UtcNow - d > UnusedAfter;
            if (LastUpdated is { } u) return DateTime.UtcNow - u > UnusedAfter;
            return false;
        }
    }

    /// <summary>
    /// Empty for untracked launchers, which also hides the badge through HasStatus.
    /// </summary>
    public string StatusText => PlayTracked ? (LastPlayed != null
        ? (IsUnused ? "Unused for " + Months(LastPlayed.Value) : "Played recently")
        : "Never played") : "";
    /// <summary>
    /// Untracked games have LastPlayed null too, but the PlayTracked check keeps them from the Info
    /// brush.
    /// </summary>
    public Brush StatusBrush => IsUnused ? StatusBrushes.Warning
        : (PlayTracked && LastPlayed == null ? StatusBrushes.Info : StatusBrushes.Good);
    public bool HasStatus => StatusText.Length > 0;

    public Brush LauncherBrush => Launcher switch
    {
        "Steam"       => Frozen(27, 40, 56),
        "Epic Games"  => Frozen(49, 49, 49),
        "Battle.net"  => Frozen(20, 142, 255),
        "GOG"         => Frozen(134, 50, 200),
        "Xbox"        => Frozen(16, 124, 16),
        _             => Frozen(107, 114, 128)
    };

    public static string Ago(DateTime utc)
    {
        // Elapsed days since the UTC time; a future time gives a negative count and reads as
        // "today".
        var d = (DateTime.UtcNow - utc).TotalDays;
        if (d < 1) return "today";
        if (d < 2) return "yesterday";
        // Below 45 days the count is whole days, eg 44.9 days gives "44 days ago"; from 45 on it
        // switches to months.
        return d < 45 ? $"{(int)d} days ago" : Months(utc) + " ago";
    }

    private static string Months(DateTime utc)
    {
        var d = (DateTime.UtcNow - utc).TotalDays;
        if (d < 45) return $"{(int)d} days";
        // 30.44 is the mean month length in days, eg 100 days rounds to 3 months.
        var m = (int)Math.Round(d / 30.44);
        // From 24 months on it shows years to one decimal, eg 800 days gives "2.2 years".
        return m >= 24 ? $"{d / 365.25:0.#} years" : $"{m} months";
    }

    // Made on first use in a nested class, so reading a game's play rules never loads WPF.
    private static Dictionary<int, Brush> Cache => BrushCache.Items;
    private static class BrushCache { public static readonly Dictionary<int, Brush> Items = new(); }
    private static Brush Frozen(byte r, byte g, byte b)
    {
        // Packs the three bytes into one int, eg (27, 40, 56) gives 0x1B2838, so each colour maps
        // to one key.
        var key = (r << 16) | (g << 8) | b;
        // The lock guards the shared dictionary in case brushes are read off the UI thread.
        lock (Cache)
        {
            if (!Cache.TryGetValue(key, out var cached))
            {
                cached = new SolidColorBrush(Color.FromRgb(r, g, b));
                // A frozen brush is read-only and can be shared between elements and threads.
                cached.Freeze();
                Cache[key] = cached;
            }
            return cached;
        }
    }
}
