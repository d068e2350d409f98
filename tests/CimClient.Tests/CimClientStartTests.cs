/*
 * Starts the client against a local Artemis server for job B1, then drives the update, upload and
 * status handlers directly through a REST client built by RestClient. Each test owns its server
 * and disposes it with using. What reached the server is checked through its printed Output or the
 * files it wrote.
 */
using System.Net;
using System.Security.Cryptography;
using CimClient.Core.Api.Service.Status.Set;
using CimClient.Core.Api.Updates;
using CimClient.Core.Api.UploadFiles;
using CimClient.Core.Shared;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using vocal_tellaro_gateway;

namespace CimClient.Tests;

/// <summary>Job B1, the client's start, and the REST calls to the Artemis server it rests on.</summary>
public class CimClientStartTests
{
    /// <summary>
    /// Only the service URL and an API key are configured, so a handler can be tested without
    /// starting the client.
    /// </summary>
    private static ArtemisRestClient RestClient(string url) => new(new ConfigurationBuilder()
        .AddInMemoryCollection(new Dictionary<string, string?> { ["Artemis:ServiceUrl"] = url, ["Artemis:ApiKey"] = "key" }).Build());

    [Fact]
    public void B1_EveryResourceRegistersToIdleAndTheStatusIsPosted()
    {
        using var artemis = new ArtemisServer();
        // Ready returns once three resources have logged Registered to Idle, but the status post
        // is awaited separately before any assertion.
        using var client = new CimClientProgram(artemis).Ready();
        artemis.WaitFor("POST service/status");

        Assert.Contains("GET configs/cim", artemis.Output);
        Assert.Contains("JoinGroups client 1: client.type.cim, client.id.1, broadcast", artemis.Output);
        foreach (var resource in new[] { 11, 12, 13 })
        {
            // Each resource sends two state messages, so the second is awaited before checking
            // that 0 to 1 and then 1 to 2 were each sent exactly once.
            artemis.WaitFor($"\"cimResourceId\":{resource},\"cimResourceName\"", 2);
            Assert.Single(artemis.Messages, m => m.Contains($"\"cimResourceId\":{resource},") && m.Contains("\"previousState\":0,\"currentState\":1"));
            Assert.Single(artemis.Messages, m => m.Contains($"\"cimResourceId\":{resource},") && m.Contains("\"previousState\":1,\"currentState\":2"));
        }
        Assert.Contains("\"clientId\":1,", artemis.Output);

        // A registration status of 403 on channel 0 drops Phone 1 from Idle to Unavailable, which
        // the server sees as state 2 back to 1.
        client.Report(VocalWrapper.VSTAT_IPBX_SIP_REGISTRATION_STATUS, 403, 0);
        client.WaitFor("[Phone 1 => (c-0, rid-11, type-Phone)] Transition completed [Idle] => (Unregistered) => [Unavailable]");
        artemis.WaitFor("\"cimResourceId\":11,\"cimResourceName\":\"Phone 1\",\"trigger\":0,\"previousState\":2,\"currentState\":1");
    }

    [Fact]
    public async Task UpdatePackagesAreTakenOnlyWhenNewAndWhole()
    {
        using var artemis = new ArtemisServer();
        var updates = Directory.CreateDirectory(Path.Combine(artemis.Folder, "updates", "CIM")).FullName;
        var download = Directory.CreateTempSubdirectory().FullName;
        var handler = new GetUpdatePackageHandler(RestClient(artemis.Url), NullLoggerFactory.Instance);
        // With current version 1.0.0, the steps below go from no version file, to one that is not
        // newer, to a newer one with a wrong hash, to a whole package.
        var request = new GetUpdatePackage { ClientType = "CIM", FileName = "cim-client.zip", PackageDownloadDirectory = download, CurrentVersion = new Version(1, 0, 0) };

        Assert.Null((await handler.Handle(request, default)).Version);

        File.WriteAllText(Path.Combine(updates, "version.txt"), "v1.0.0\n");
        // v1.0.0 is not newer than 1.0.0, so no hash is fetched.
        Assert.Null((await handler.Handle(request, default)).Hash);

        File.WriteAllText(Path.Combine(updates, "version.txt"), "Rev-1.1.0");
        File.WriteAllBytes(Path.Combine(updates, "cim-client.zip"), [1, 2, 3]);
        File.WriteAllText(Path.Combine(updates, "cim-client.zip.sha256"), "00\n");
        // Rev-1.1.0 is read as 1.1.0, and the hash file is trimmed to 00, which is not the SHA-256
        // of the bytes 1, 2, 3, so no file path is returned.
        var mismatch = await handler.Handle(request, default);
        Assert.Equal(("1.1.0", "00", null), (mismatch.Version, mismatch.Hash, mismatch.FilePath));

        // With the matching lower-case hash, the package is saved in the download directory under
        // its served name.
        File.WriteAllText(Path.Combine(updates, "cim-client.zip.sha256"), Convert.ToHexStringLower(SHA256.HashData([1, 2, 3])));
        var package = await handler.Handle(request, default);
        Assert.Equal(Path.Combine(download, "cim-client.zip"), package.FilePath);
        Assert.Equal([1, 2, 3], File.ReadAllBytes(package.FilePath!));
    }

    [Fact]
    public async Task FilesAreUploadedWithTheirType()
    {
        using var artemis = new ArtemisServer();
        var handler = new UploadFileHandler(RestClient(artemis.Url), NullLoggerFactory.Instance);
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "cim-logs.tar.gz");

        // The file does not exist yet, so there is no response.
        Assert.Null(await handler.Handle(new UploadFileRequest(file, FileType.LogFile), default));

        File.WriteAllText(file, "logs");
        var response = await handler.Handle(new UploadFileRequest(file, FileType.CimRecording), default);
        // The four bytes of logs come back as size 4, with typeId 2, the value of CimRecording.
        Assert.Equal(((int)FileType.CimRecording, "cim-logs.tar.gz", 4), (response!.TypeId, response.SaveFileName, response.Size));
        Assert.Equal("logs", File.ReadAllText(Path.Combine(response.SaveDirectory!, "cim-logs.tar.gz")));
    }

    [Fact]
    public async Task StatusIsSetOnlyWhenTheServerAnswersTrue()
    {
        using var artemis = new ArtemisServer();
        Assert.True(await new SetStatusHandler(RestClient(artemis.Url), NullLoggerFactory.Instance).Handle(new SetStatus { ClientId = 1 }, default));
        // Under /missing there is no status route, and the failed answer gives false.
        Assert.False(await new SetStatusHandler(RestClient(artemis.Url + "/missing"), NullLoggerFactory.Instance).Handle(new SetStatus { ClientId = 1 }, default));

        using var listener = new HttpListener();
        var url = $"http://127.0.0.1:{RunningProgram.FreePort()}/";
        listener.Prefixes.Add(url);
        listener.Start();
        // This one-shot listener answers with a success status and the body false, to show that a
        // success alone does not set the status.
        var answer = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            await context.Response.OutputStream.WriteAsync("false"u8.ToArray());
            context.Response.Close();
        });
        Assert.False(await new SetStatusHandler(RestClient(url.TrimEnd('/')), NullLoggerFactory.Instance).Handle(new SetStatus { ClientId = 1 }, default));
        // Awaiting the task surfaces any listener failure before the listener is disposed.
        await answer;
    }
}
