/*
 * Checks two helpers directly: SettingsHelpers writing sections into a JSON settings file, and
 * CustomConsoleFormatter turning log entries into console lines. Both tests read back the written
 * text and compare it with literal expectations.
 */
using CimClient.Core.Loggers;
using CimClient.Core.Settings;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Logging.Console;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;

namespace CimClient.Tests;

/// <summary>Jobs B22 (the settings file) and B23 (the console log format).</summary>
public class SettingsAndLoggingTests
{
    [Fact]
    public void B22_ASectionIsWrittenIntoTheSettingsFile()
    {
        // The settings subfolder does not exist yet, so the helper has to create it along with the
        // file.
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "settings", "appsettings.json");

        SettingsHelpers.AddOrUpdateAppSetting("Artemis", new { ServiceUrl = "http://127.0.0.1:5080", ApiKey = "key" }, file);
        // A colon path adds a section nested under an existing one, and a missing path creates
        // every level. A plain value is written at the top level.
        SettingsHelpers.AddOrUpdateAppSetting("Artemis:Retry", new { Count = 3 }, file);
        SettingsHelpers.AddOrUpdateAppSetting("Missing:Section", new { Count = 3 }, file);
        SettingsHelpers.AddOrUpdateAppSetting("ApplicationRestarting", true, file);

        var settings = JObject.Parse(File.ReadAllText(file));
        Assert.Equal("key", (string)settings["Artemis"]!["ApiKey"]!);
        Assert.Equal(3, (int)settings["Artemis"]!["Retry"]!["Count"]!);
        Assert.Equal(3, (int)settings["Missing"]!["Section"]!["Count"]!);
        Assert.True((bool)settings["ApplicationRestarting"]!);
    }

    [Fact]
    public void B23_EachEntryIsOneLineOfTimeLevelCategoryAndMessage()
    {
        // UTC with an HH:mm timestamp lets the expected line be built from DateTime.UtcNow.
        var options = new SimpleConsoleFormatterOptions { TimestampFormat = "HH:mm", ColorBehavior = LoggerColorBehavior.Disabled, UseUtcTimestamp = true };
        var formatter = new CustomConsoleFormatter(new OptionsMonitor(options));
        var writer = new StringWriter();

        // The message's surrounding spaces and newline are trimmed, and even with colors off the
        // level is followed by a reset code.
        formatter.Write(new LogEntry<string>(LogLevel.Warning, "CimClient.Core.Vocal", default, "  board ready \n", null, (s, _) => s), null!, writer);
        // Changing the shared options object affects the next write, since the monitor hands out
        // that same instance.
        options.ColorBehavior = LoggerColorBehavior.Enabled;
        formatter.Write(new LogEntry<string>(LogLevel.Error, "Vocal", default, "failed", new InvalidOperationException("board gone"), (s, _) => s), null!, writer);

        var lines = writer.ToString().Split(Environment.NewLine);
        Assert.Equal($"{DateTime.UtcNow:HH:mm}|WARN\x1b[0m|CimClient.Core.Vocal|board ready", lines[0]);
        Assert.EndsWith("|\x1b[48;5;9m\x1b[38;5;0mFAIL\x1b[0m|Vocal|failed", lines[1]);
        // The exception is printed on its own line after the entry.
        Assert.Equal("System.InvalidOperationException: board gone", lines[2]);
    }

    /// <summary>
    /// Returns the one options instance for every name and never signals a change.
    /// </summary>
    private sealed class OptionsMonitor(SimpleConsoleFormatterOptions options) : IOptionsMonitor<SimpleConsoleFormatterOptions>
    {
        public SimpleConsoleFormatterOptions CurrentValue => options;
        public SimpleConsoleFormatterOptions Get(string? name) => options;
        public IDisposable? OnChange(Action<SimpleConsoleFormatterOptions, string?> listener) => null;
    }
}
