using System.IO.Compression;
using System.Security.Cryptography;
using CimClient.Core.Messaging.Messages;
using CimClient.Core.UsbConfig;
using vocal_tellaro_gateway;
using static CimClient.Tests.PhoneJobsTests;

namespace CimClient.Tests;

/// <summary>The client's service jobs: config updates, the hub lost, restart, updates, logs, recordings, USB drives (B13-B18, B21).</summary>
public class ServiceJobsTests
{
    /// <summary>
    /// One log shared by every test in the run; each test reads only what was appended after the
    /// length it noted first.
    /// </summary>
    private static readonly string VocalLog = Path.Combine(AppContext.BaseDirectory, "logs", "VocalLogging.log");

    /// <summary>
    /// Builds the message as PhoneJobsTests.Message does, then replaces the quoted artemis-service
    /// group name with the artemis-config one, so the command carries the config group as its
    /// sender.
    /// </summary>
    private static string Command(MessageType type, object fields)
        => Message(type, fields).Replace("\"client.type.artemis-service\"", "\"client.type.artemis-config\"");

    private static string NewVocalLog(long from)
    {
        // Opened with FileShare.ReadWrite because the running program may still have the file open
        // for writing.
        using var log = new FileStream(VocalLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // Seeking to the length noted before the action returns only the text written since.
        log.Seek(from, SeekOrigin.Begin);
        return new StreamReader(log).ReadToEnd();
    }

    [Fact]
    public void B13_AConfigUpdateRestartsTheBoardAndIsConfirmed()
    {
        using var artemis = new ArtemisServer();
        using var client = new CimClientProgram(artemis).Ready();
        var logLength = new FileInfo(VocalLog).Length;

        artemis.Send(Command(MessageType.UpdateConfig, new { }));
        // WaitFor counts occurrences over all output since the program started, so these counts
        // are totals, not counts of new lines only.
        client.WaitFor("Transition completed [Idle] => (Unregistered) => [Unavailable]", 3);
        client.WaitFor("] => (Registered) => [Idle]", 6);
        artemis.WaitFor("LeaveGroups client 1: client.type.cim, client.id.1, broadcast");
        artemis.WaitFor($"\"typeId\":{(int)MessageType.ConfigUpdated},\"from\":\"client.id.1\"");
        // The update makes the client fetch the CIM config a second time.
        Assert.Equal(2, RunningProgram.Occurrences(artemis.Output, "GET configs/cim"));
        Assert.Contains("vocal_voipapi_lcd_print('Updating Config...", NewVocalLog(logLength));
    }

    [Fact]
    public void B13_TheHubLostTakesTheBoardDownUntilItIsBack()
    {
        // The port is fixed up front so that a second server can later be started on the same URL.
        var url = $"http://127.0.0.1:{RunningProgram.FreePort()}";
        // Not in a using block, because the test disposes it itself to take the hub away.
        var artemis = new ArtemisServer(url);
        using var client = new CimClientProgram(artemis).Ready();
        var logLength = new FileInfo(VocalLog).Length;

        artemis.Dispose();
        client.WaitFor("SignalR Connection closed reconnecting...", timeoutMs: 90000);
        // Polls for up to 10 s until the newest log text ends with the shutdown call.
        Assert.True(SpinWait.SpinUntil(() => NewVocalLog(logLength).EndsWith("vocal_system_shutdown()\n"), 10000));
        Assert.Contains("vocal_voipapi_lcd_print('Disconnected", NewVocalLog(logLength));

        // The new server on the same URL is the hub coming back. The client must rejoin its
        // groups, bring the resources back to Idle and fetch the config again.
        using var back = new ArtemisServer(url);
        back.WaitFor("JoinGroups client 1: client.type.cim, client.id.1, broadcast", timeoutMs: 60000);
        client.WaitFor("] => (Registered) => [Idle]", 6, timeoutMs: 60000);
        Assert.Contains("GET configs/cim", back.Output);
    }

    [Fact]
    public void B14_ARestartIsAnsweredAndAnnouncedAtTheNextStart()
    {
        // The program rewrites appsettings.json in the test build folder, so its text is saved
        // here and written back in finally.
        var settings = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        var original = File.ReadAllText(settings);
        try
        {
            using var artemis = new ArtemisServer();
            // Inner block so that this client is disposed before the restarted one starts.
            using (var client = new CimClientProgram(artemis).Ready())
            {
                artemis.Send(Command(MessageType.Restart, new { restartApp = true }));
                Assert.True(client.Exits());
                // The restart request ends the program with exit code 1, after it answers with
                // Restarting and sets ApplicationRestarting in the settings file.
                Assert.Equal(1, client.ExitCode);
            }
            artemis.WaitFor($"\"typeId\":{(int)MessageType.Restarting},\"from\":\"client.id.1\"");
            Assert.Contains("\"ApplicationRestarting\": true", File.ReadAllText(settings));

            // The next start reports Restarted to the config group and then clears the flag, which
            // may land a little later, hence the 10 s wait.
            using var restarted = new CimClientProgram(artemis).Ready();
            artemis.WaitFor($"Message from client 1 to [client.type.artemis-config]: {{\"typeId\":{(int)MessageType.Restarted},\"from\":\"client.id.1\"");
            Assert.True(SpinWait.SpinUntil(() => File.ReadAllText(settings).Contains("\"ApplicationRestarting\": false"), 10000));
        }
        finally
        {
            File.WriteAllText(settings, original);
        }
    }

    [Fact]
    public void B15_AnUpdatePackageIsCheckedUnpackedAndItsScriptRun()
    {
        using var artemis = new ArtemisServer();
        var marker = Path.Combine(artemis.Folder, "updated");
        // The package holds cim-client/Scripts/extract-and-update.sh, a script that only writes a
        // marker file, so the marker proves the script ran.
        var package = Directory.CreateDirectory(Path.Combine(artemis.Folder, "package", "cim-client", "Scripts")).FullName;
        File.WriteAllText(Path.Combine(package, "extract-and-update.sh"), $"#!/bin/sh\necho updated > {marker}\n");
        var updates = Directory.CreateDirectory(Path.Combine(artemis.Folder, "updates", "CIM")).FullName;
        ZipFile.CreateFromDirectory(Path.Combine(artemis.Folder, "package"), Path.Combine(updates, "cim-client.zip"));
        // The checksum file holds the zip's SHA-256 as lowercase hex, and version.txt supplies the
        // version the client prints.
        File.WriteAllText(Path.Combine(updates, "cim-client.zip.sha256"), Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Path.Combine(updates, "cim-client.zip")))));
        File.WriteAllText(Path.Combine(updates, "version.txt"), "9.9.9");
        using var client = new CimClientProgram(artemis).Ready();

        artemis.Send(Command(MessageType.UpdateApp, new { }));

        Assert.True(client.Exits());
        Assert.Contains("Updating the app to 9.9.9", client.Output);
        Assert.Equal("updated\n", File.ReadAllText(marker));
    }

    [Fact]
    public void B16_AnOsUpdateWithoutTheBoardsScriptsEndsInARestart()
    {
        using var artemis = new ArtemisServer();
        using var client = new CimClientProgram(artemis).Ready();

        // With the board's scripts absent, the OS update fails and the client restarts, exiting
        // with code 1.
        artemis.Send(Command(MessageType.UpdateOs, new { }));

        Assert.True(client.Exits());
        Assert.Equal(1, client.ExitCode);
        Assert.Contains("Handling UpdateOsMessage", client.Output);
        Assert.Contains("Failed updating OS restarting app", client.Output);
    }

    [Fact]
    public void B17_TheLogsAreArchivedAndUploaded()
    {
        using var artemis = new ArtemisServer();
        using var client = new CimClientProgram(artemis).Ready();

        artemis.Send(Command(MessageType.UploadLogs, new { }));

        artemis.WaitFor("POST files/upload: typeId 1, cim-logs.tar.gz");
        using var archive = File.OpenRead(Path.Combine(artemis.Folder, "uploads", "cim-logs.tar.gz"));
        // 0x1f is the first byte of every gzip stream, so this checks that the upload is at least
        // gzip data.
        Assert.Equal(0x1f, archive.ReadByte());
    }

    [Fact]
    public void B18_ACallOnARecordedChannelIsRecordedUploadedAndKept()
    {
        using var artemis = new ArtemisServer(config =>
        {
            // Recording is enabled for channel 0 only, the channel the ring below is reported on.
            config["isAtaSampleRecordingEnabled"] = true;
            config["ataSampleRecordingChannelList"] = "0";
        });
        using var client = new CimClientProgram(artemis).Ready();

        client.Report(VocalWrapper.VSTAT_IPBX_CALL_RINGING, 0, 0);
        client.WaitFor("Transition completed [Idle] => (RingInStarted) => [RingingIn]");
        // The ring ends with a remote reject, after which the recording is expected to be uploaded
        // with typeId 2.
        client.Report(VocalWrapper.VSTAT_IPBX_REMOTE_REJECT, 487, 0);

        // The upload line is picked out of the output by its typeId and by the file name prefix of
        // machine name, channel data and start time.
        var upload = artemis.WaitFor($"POST files/upload: typeId 2, {Environment.MachineName}_ata_recordStartChannel-0_totalChannels-1_mode-0_startTime-")
            .Split('\n').First(l => l.StartsWith("POST files/upload: typeId 2"));
        Assert.EndsWith("(8000 bytes)", upload);
        // The name is the text between ", " and the next space, which drops the byte count.
        var name = upload.Split(", ")[1].Split(' ')[0];
        string[] kept = [];
        // Polls up to 100 times 50 ms, about 5 s, for the kept copy, whose name adds an end time
        // and the .pcm extension.
        for (var wait = 0; wait < 100 && kept.Length == 0; wait++)
        {
            Thread.Sleep(50);
            kept = Directory.GetFiles("/mnt/data/backups/recordings", name + "_endTime-*.pcm");
        }
        Assert.Single(kept);
        // The backups folder lies outside any test folder, so the copy is removed here.
        File.Delete(kept[0]);
    }

    [Fact]
    public void B21_ANewDriveInBlkidsListIsMountedOnTheMediaFolder()
    {
        // Builds fake blkid, mount and umount scripts: blkid prints the drives file, and the other
        // two append their arguments to the mounts file.
        var bin = Directory.CreateTempSubdirectory("fake-bin-").FullName;
        var drives = Path.Combine(bin, "drives");
        var mounts = Path.Combine(bin, "mounts");
        File.WriteAllText(drives, "/dev/sda1: UUID=\"1\" TYPE=\"ext4\"\n");
        foreach (var (command, script) in new[] { ("blkid", $"cat {drives}"), ("mount", $"echo \"mount $@\" >> {mounts}"), ("umount", $"echo \"umount $@\" >> {mounts}") })
        {
            File.WriteAllText(Path.Combine(bin, command), $"#!/bin/sh\n{script}\n");
            File.SetUnixFileMode(Path.Combine(bin, command), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
        var path = Environment.GetEnvironmentVariable("PATH");
        var mediaExisted = Directory.Exists("/media/artemis-cim-client-usb");
        // Putting the fake folder first on this process's PATH makes the in-process DeviceWatcher
        // run the fake commands; PATH is restored in finally.
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            // The watcher's constructor runs on its own thread, and the test expects it to return
            // once it has mounted a new drive.
            var watcher = new Thread(() => new DeviceWatcher());
            watcher.Start();
            Thread.Sleep(1000);
            // A second drive appears about a second after the watcher starts, so it is new to the
            // watcher.
            File.AppendAllText(drives, "/dev/sdb1: UUID=\"2\" TYPE=\"vfat\"\n");

            Assert.True(watcher.Join(15000));
            // The media folder is unmounted first and then sdb1 is mounted on it, while sda1,
            // present from the start, is never mounted.
            Assert.Equal("umount /media/artemis-cim-client-usb\nmount /dev/sdb1 /media/artemis-cim-client-usb\n", File.ReadAllText(mounts));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            // The media folder is removed only if this test created it.
            if (!mediaExisted && Directory.Exists("/media/artemis-cim-client-usb")) Directory.Delete("/media/artemis-cim-client-usb");
        }
    }
}
