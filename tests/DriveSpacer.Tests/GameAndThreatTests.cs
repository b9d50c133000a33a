/*
 * Tests for how threat and game models turn raw fields into display text and flags, and for how an
 * uninstall command is split into a program and its arguments. Each case builds models through a
 * small local factory that varies only the fields under test and then compares the derived
 * properties.
 */
using DriveSpacer.Models;
using DriveSpacer.Services;

namespace DriveSpacer.Tests;

public class GameAndThreatTests
{
    [Fact]
    public void Threat_explains_itself_from_its_name_and_resources()
    {
        // Only the status id and the active flag vary between calls; the resource joins a local
        // download path and its source address with a bar after a prefix, which is where the
        // expected download host comes from.
        ThreatItem Threat(int status, bool active) => new()
        {
            Name = "Trojan:Win32/Wacatac.B!ml",
            StatusId = status,
            IsActive = active,
            Resources = [@"webfile:_C:\Users\me\Downloads\setup.exe|https://downloads.example.com/setup.exe"],
        };

        var x = Threat(1, true).Explanation;

        Assert.Equal("Trojan · Wacatac · Windows program", x.Summary);
        Assert.DoesNotContain("Platform:", x.WhatItIs);
        Assert.Contains(x.WhereFrom, line => line.StartsWith("It was downloaded from downloads.example.com"));
        // Status 5 with an inactive threat has to produce different advice from status 1 with an
        // active one.
        Assert.NotEqual(x.WhatToDo, Threat(5, false).Explanation.WhatToDo);
        Assert.StartsWith("You chose to allow", Threat(5, false).Explanation.WhatToDo);
    }

    [Fact]
    public void Game_unused_and_last_played_rules()
    {
        var longAgo = DateTime.UtcNow.AddDays(-400);
        // A fixed 400-day-old time is shared, so played and updated dates are compared against the
        // same point.
        GameItem Game(bool tracked, DateTime? played, DateTime? updated) => new()
        {
            Name = "g", Launcher = "Steam", InstallPath = "p",
            PlayTracked = tracked, LastPlayed = played, LastUpdated = updated,
        };

        var played = Game(true, longAgo, null);
        var neverPlayed = Game(true, null, longAgo);
        var freshInstall = Game(true, null, DateTime.UtcNow.AddDays(-3));
        var untracked = Game(false, null, longAgo);

        // Played 400 days ago is expected both to count as unused and to read as 13 months ago.
        Assert.Equal((true, "13 months ago"), (played.IsUnused, played.LastPlayedText));
        Assert.Equal((true, "never"), (neverPlayed.IsUnused, neverPlayed.LastPlayedText));
        // Never played but updated 3 days ago is not unused yet, so an update date alone is
        // checked for age.
        Assert.False(freshInstall.IsUnused);
        // Without play tracking a game is never unused, whatever its update date.
        Assert.Equal((false, "not tracked"), (untracked.IsUnused, untracked.LastPlayedText));
    }

    /// <summary>
    /// A quoted path splits at the closing quote; an unquoted path keeps its space and ends at the
    /// executable name; a bare command yields empty arguments.
    /// </summary>
    [Theory]
    [InlineData("\"C:\\Games\\X\\unins000.exe\" /SILENT", "C:\\Games\\X\\unins000.exe", "/SILENT")]
    [InlineData("C:\\Program Files\\Game\\uninstall.exe /S --all", "C:\\Program Files\\Game\\uninstall.exe", "/S --all")]
    [InlineData("msiexec", "msiexec", "")]
    public void Uninstall_command_splits_into_program_and_arguments(string command, string file, string args)
        => Assert.Equal((file, args), GameLibrary.SplitCommand(command));
}
