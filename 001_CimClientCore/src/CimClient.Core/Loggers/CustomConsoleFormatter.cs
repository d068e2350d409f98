/*
 * Formats each console log entry as one pipe-separated line: timestamp, colored level tag,
 * category and message, followed by the exception text when there is one. Settings come from
 * SimpleConsoleFormatterOptions and are swapped through an options-monitor change subscription, so
 * the timestamp format, UTC use and coloring can change at run time. Colors are written as ANSI
 * 256-color escape sequences and reset after the level tag.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Console;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace CimClient.Core.Loggers
{
    public class CustomConsoleFormatter : ConsoleFormatter, IDisposable
    {
        public const string CustomFormatterName = "customConsoleLog";
        /// <summary>
        /// This is the subscription returned by OnChange. Dispose releases it so the monitor stops
        /// calling ReloadLoggerOptions.
        /// </summary>
        private readonly IDisposable? _optionsReloadToken;
        /// <summary>
        /// This field is not readonly because ReloadLoggerOptions replaces it whenever the
        /// monitored options change.
        /// </summary>
        private SimpleConsoleFormatterOptions _formatterOptions;

        private readonly ConsoleColor? _defaultConsoleColor = null;
        /// <summary>
        /// This ANSI reset is written after the level tag so colors do not spill into the category
        /// and message.
        /// </summary>
        private readonly string? _resetColor = "\x1b[0m";


        public CustomConsoleFormatter(IOptionsMonitor<SimpleConsoleFormatterOptions> options) : base(CustomFormatterName)
        {
            (_optionsReloadToken, _formatterOptions) =
                (options.OnChange(ReloadLoggerOptions), options.CurrentValue);
        }

        public void Dispose()
        {
            _optionsReloadToken?.Dispose();
        }

        private void ReloadLoggerOptions(SimpleConsoleFormatterOptions options) => _formatterOptions = options;

        public override void Write<TState>(in LogEntry<TState> logEntry, IExternalScopeProvider scopeProvider, TextWriter textWriter)
        {
            string? message =
                logEntry.Formatter(logEntry.State, logEntry.Exception).Trim();

            ConsoleColors logLevelColors = GetLogLevelConsoleColors(logEntry.LogLevel);

            var logLevel = GetLogLevelString(logEntry.LogLevel);

            var timestamp = GetCurrentDateTime();
            // TimestampFormat goes straight to ToString, and a null format gives the general
            // DateTime string.
            var timestampFormatted = timestamp.ToString(_formatterOptions.TimestampFormat);

            // Example: an Information entry with colors on writes the timestamp, ESC[48;5;0m,
            // ESC[38;5;22m, INFO, ESC[0m, then the category and message, all joined by pipes.
            textWriter.WriteLine($"{timestampFormatted}|{logLevelColors.BackgroundString ?? ""}{logLevelColors.ForegroundString ?? ""}{logLevel.ToUpper()}{_resetColor}|{logEntry.Category}|{message}");
            if (logEntry.Exception != null) textWriter.WriteLine(logEntry.Exception.ToString());
        }

        private DateTime GetCurrentDateTime() => _formatterOptions.UseUtcTimestamp ? DateTime.UtcNow : DateTime.Now;

        /// <summary>
        /// Maps each level to a four-letter tag that Write upper-cases. LogLevel.None or any other
        /// value throws ArgumentOutOfRangeException.
        /// </summary>
        private static string GetLogLevelString(LogLevel logLevel) => logLevel switch
        {
            LogLevel.Trace => "trce",
            LogLevel.Debug => "dbug",
            LogLevel.Information => "info",
            LogLevel.Warning => "warn",
            LogLevel.Error => "fail",
            LogLevel.Critical => "crit",
            _ => throw new ArgumentOutOfRangeException(nameof(logLevel))
        };

        private ConsoleColors GetLogLevelConsoleColors(LogLevel logLevel)
        {
            // With coloring disabled every escape string is null, so Write inserts no color codes,
            // but it still writes the reset sequence.
            if (_formatterOptions.ColorBehavior == LoggerColorBehavior.Disabled)
                return new ConsoleColors(null, null, null, null);

            // Use the ANSI color codes to support a much larger range of colors
            // https://i.stack.imgur.com/KTSQa.png
            return logLevel switch
            {
                LogLevel.Critical => new ConsoleColors(ConsoleColor.White, ConsoleColor.Red, 15, 9),
                LogLevel.Error => new ConsoleColors(ConsoleColor.Black, ConsoleColor.Red, 0, 9),
                LogLevel.Warning => new ConsoleColors(ConsoleColor.Yellow, ConsoleColor.Black, 11, 0),
                LogLevel.Information => new ConsoleColors(ConsoleColor.DarkGreen, ConsoleColor.Black, 22, 0),
                LogLevel.Debug => new ConsoleColors(ConsoleColor.Gray, ConsoleColor.Black, 8, 0),
                LogLevel.Trace => new ConsoleColors(ConsoleColor.Gray, ConsoleColor.Black, 8, 0),
                _ => new ConsoleColors(_defaultConsoleColor, _defaultConsoleColor, null, null)
            };
        }

        private readonly struct ConsoleColors
        {
            public ConsoleColors(ConsoleColor? foreground, ConsoleColor? background, int? foregroundInt, int? backgroundInt)
            {
                Foreground = foreground;
                Background = background;
                // 38;5;n sets the foreground and 48;5;n the background to palette entry n. For
                // example, a foreground index of 9 gives ESC[38;5;9m, and a null index gives a
                // null string.
                ForegroundString = foregroundInt is null ? null : $"\x1b[38;5;{foregroundInt}m";
                BackgroundString = backgroundInt is null ? null : $"\x1b[48;5;{backgroundInt}m";
            }

            public ConsoleColor? Foreground { get; }

            public ConsoleColor? Background { get; }

            public string? ForegroundString { get; }

            public string? BackgroundString { get; }
        }
    }
}
