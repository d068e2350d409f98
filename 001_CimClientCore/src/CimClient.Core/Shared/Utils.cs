using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace CimClient.Core.Shared;

public static class Utils
{
    /// <summary>The board's NTP configuration and the init script that applies it.</summary>
    private const string NtpConfigPath = "/etc/ntp.conf";
    private const string NtpInitScript = "/etc/init.d/S49ntp";

    /// <summary>
    /// Runs a command. When <paramref name="waitForExit"/> is set, waits for it and returns what it printed
    /// (standard output, then standard error); otherwise returns null at once.
    /// With <paramref name="useShell"/> the command line runs through /bin/sh.
    /// </summary>
    public static string? RunLinuxCommand(string command, string? arguments = null, bool waitForExit = true, bool useShell = false)
    {
        var startInfo = useShell
            ? new ProcessStartInfo("/bin/sh", $"-c \"{command} {arguments}\"")
            : new ProcessStartInfo(command, arguments ?? string.Empty);
        startInfo.RedirectStandardOutput = waitForExit;
        startInfo.RedirectStandardError = waitForExit;

        try
        {
            using var process = Process.Start(startInfo);
            if (process == null || !waitForExit) return null;

            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output + error.Result;
        }
        catch (Exception e)
        {
            return e.Message;
        }
    }

    /// <summary>The SHA-256 of the stream, as lower-case hex (the form of the server's .sha256 files).</summary>
    public static string Sha256Hash(Stream stream)
    {
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }

    /// <summary>The first IPv4 address of an interface that is up, other than loopback.</summary>
    public static string GetIpAddress()
    {
        var address = NetworkInterface.GetAllNetworkInterfaces()
            .Where(ni => ni.OperationalStatus == OperationalStatus.Up && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(ni => ni.GetIPProperties().UnicastAddresses)
            .Select(ua => ua.Address)
            .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
        return address?.ToString() ?? "127.0.0.1";
    }

    /// <summary>The OS image version: VERSION_ID of /etc/os-release.</summary>
    public static string? GetOsVersion(ILogger logger)
    {
        try
        {
            var line = File.ReadLines("/etc/os-release").FirstOrDefault(l => l.StartsWith("VERSION_ID="));
            return line?.Substring("VERSION_ID=".Length).Trim('"');
        }
        catch (Exception e)
        {
            logger.LogError($"Unable to read the OS version: {e.Message}");
            return null;
        }
    }

    /// <summary>Writes the ApplicationRestarting flag into the app's settings file, where MessagingService reads it at the next start.</summary>
    public static void UpdateApplicationRestartingFlagToConfig(bool restarting)
    {
        var path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        var settings = File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
        settings["ApplicationRestarting"] = restarting;
        File.WriteAllText(path, settings.ToString());
    }

    /// <summary>Moves the system clock by <paramref name="offsetInSeconds"/> and saves it to the hardware clock; 0 leaves it.</summary>
    public static void UpdateDateTime(ILogger logger, int offsetInSeconds)
    {
        if (offsetInSeconds == 0) return;

        var time = DateTimeOffset.UtcNow.AddSeconds(offsetInSeconds).ToUnixTimeSeconds();
        logger.LogInformation($"Moving the clock by {offsetInSeconds}s: " + RunLinuxCommand("date", $"-u -s @{time}"));
        RunLinuxCommand("hwclock", "-w");
    }

    /// <summary>Points the board's NTP client at the Artemis server's host.</summary>
    public static void UpdateSntpUrl(ILogger logger, string? serviceUrl)
    {
        if (!Uri.TryCreate(serviceUrl, UriKind.Absolute, out var uri) || !File.Exists(NtpConfigPath))
        {
            logger.LogInformation("SNTP server not updated: no NTP configuration on this system");
            return;
        }

        var lines = File.ReadAllLines(NtpConfigPath).Where(l => !l.StartsWith("server ")).Append($"server {uri.Host} iburst");
        File.WriteAllLines(NtpConfigPath, lines);
        logger.LogInformation($"SNTP server set to {uri.Host}");
        if (File.Exists(NtpInitScript)) RunLinuxCommand(NtpInitScript, "restart");
    }

    /// <summary>Compares the clock with the Date the Artemis server answers with, and moves it when they differ by more than a minute.</summary>
    public static void CheckTimeWithArtemisServer(ILogger logger, string? serviceUrl)
    {
        try
        {
            using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            using var response = client.Send(new HttpRequestMessage(HttpMethod.Head, serviceUrl));
            var serverTime = response.Headers.Date;
            if (serverTime == null) return;

            var offset = (int)(serverTime.Value - DateTimeOffset.UtcNow).TotalSeconds;
            logger.LogInformation($"Time difference with the Artemis server: {offset}s");
            if (Math.Abs(offset) > 60) UpdateDateTime(logger, offset);
        }
        catch (Exception e)
        {
            logger.LogError($"Unable to check the time with the Artemis server: {e.Message}");
        }
    }
}
