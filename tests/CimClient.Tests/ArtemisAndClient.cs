using Newtonsoft.Json.Linq;

namespace CimClient.Tests;

/// <summary>
/// The Artemis server stand-in on a loopback port, serving its CIM config or a changed copy of it,
/// with its update packages under Folder/updates and the uploaded files under Folder/uploads.
/// </summary>
public sealed class ArtemisServer : RunningProgram
{
    /// <summary>
    /// Each server gets its own temporary folder, so one test's config copy, update packages and
    /// uploads never reach another test.
    /// </summary>
    public ArtemisServer(string url, Action<JObject>? changeConfig = null) : this(url, changeConfig, Directory.CreateTempSubdirectory("artemis-").FullName)
    {
    }

    public ArtemisServer(Action<JObject>? changeConfig = null) : this($"http://127.0.0.1:{FreePort()}", changeConfig)
    {
    }

    private ArtemisServer(string url, Action<JObject>? changeConfig, string folder)
        : base("ArtemisStandIn.dll", $"--urls {url} --Artemis:ConfigFile {Config(folder, changeConfig)} --Artemis:UpdatesFolder {folder}/updates --Artemis:UploadsFolder {folder}/uploads", folder: folder)
    {
        Url = url;
        WaitFor("Artemis stand-in listening");
    }

    private static string Config(string folder, Action<JObject>? changeConfig)
    {
        // The shipped cim-config.json is only read. changeConfig edits the copy written into this
        // server's folder.
        var config = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "cim-config.json")));
        changeConfig?.Invoke(config);
        File.WriteAllText(Path.Combine(folder, "cim-config.json"), config.ToString());
        return Path.Combine(folder, "cim-config.json");
    }

    public string Url { get; }

    /// <summary>Sends a message to the client, as the dispatch system does.</summary>
    public void Send(string json)
    {
        using var http = new HttpClient();
        http.PostAsync(Url + "/api/messages", new StringContent(json)).Result.EnsureSuccessStatusCode();
    }

    /// <summary>The messages the client sent to the hub, as the stand-in printed them.</summary>
    public string[] Messages => Output.Split('\n').Where(l => l.StartsWith("Message from client 1")).ToArray();
}

/// <summary>The CIM client started as its user starts it, against the Artemis stand-in and on the Vocal SDK stand-in.</summary>
public sealed class CimClientProgram : RunningProgram
{
    /// <summary>
    /// The given settings are copied, then these two keys are set over them. The double underscore
    /// maps Artemis__ServiceUrl to Artemis:ServiceUrl in .NET configuration.
    /// </summary>
    public CimClientProgram(ArtemisServer artemis, Dictionary<string, string>? settings = null)
        : base("CimClient.dll", environment: new Dictionary<string, string>(settings ?? new())
        {
            ["Artemis__ServiceUrl"] = artemis.Url,
            ["VOCAL_STATUS_FIFO"] = "status.fifo"
        })
    {
    }

    /// <summary>Waits for every configured resource to reach Idle.</summary>
    public CimClientProgram Ready()
    {
        // Three registrations, one for each resource in cim-config.json (11, 12 and 13 in the
        // tests). B12 adds a fourth and waits for 4.
        WaitFor("] => (Registered) => [Idle]", 3);
        return this;
    }
}
