using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

// The programs under test share the machine's /tmp paths, the tests' folder and the Vocal stand-in in this process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CimClient.Tests;

/// <summary>A program of this project started as its user starts it, in a folder of its own, its output read as it comes.</summary>
public class RunningProgram : IDisposable
{
    /// <summary>
    /// Five levels up from the test binaries' folder. This assumes the tests run from their build
    /// output.
    /// </summary>
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    public static readonly string VocalStandInFolder = Path.Combine(Root, "stubs/vocal");

    private readonly Process _process;
    private readonly StringBuilder _output = new();

    public string Folder { get; }

    public RunningProgram(string dll, string arguments = "", Dictionary<string, string>? environment = null, string? folder = null)
    {
        Folder = folder ?? Directory.CreateTempSubdirectory("cim-test-").FullName;
        var start = new ProcessStartInfo("dotnet", $"{Path.Combine(AppContext.BaseDirectory, dll)} {arguments}")
        {
            WorkingDirectory = Folder,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.Environment["LD_LIBRARY_PATH"] = VocalStandInFolder;
        foreach (var (name, value) in environment ?? new())
        {
            start.Environment[name] = value;
        }
        _process = Process.Start(start)!;
        // Standard output and standard error go into one buffer. The handlers can run on different
        // threads, hence the lock. The relative order of the two streams is not kept.
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    public string Output { get { lock (_output) return _output.ToString(); } }

    /// <summary>Plays the board's side: a status line written to the Vocal SDK stand-in's FIFO.</summary>
    public RunningProgram Report(int status, int svalue, int channel)
    {
        // Each report opens the FIFO, writes one line and closes it. The open blocks until the
        // program has the FIFO open for reading.
        using var fifo = new StreamWriter(Path.Combine(Folder, "status.fifo"));
        fifo.WriteLine($"{status} {svalue} {channel}");
        return this;
    }

    public static int FreePort()
    {
        // Port 0 lets the system pick a free port. It is released again, so nothing holds it until
        // the caller binds it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Types the lines, one at a time.</summary>
    public void TypeLines(params string[] lines)
    {
        foreach (var line in lines)
        {
            _process.StandardInput.WriteLine(line);
        }
    }

    public string WaitFor(string text, int count = 1, int timeoutMs = 30000)
    {
        var watch = Stopwatch.StartNew();
        while (Occurrences(Output, text) < count)
        {
            // This gives up early once the program has ended. The count is taken again because
            // output can arrive between the loop test and the exit check.
            if (watch.ElapsedMilliseconds > timeoutMs || _process.HasExited && Occurrences(Output, text) < count)
            {
                throw new TimeoutException($"'{text}' not printed. Output:\n{Output}");
            }
            Thread.Sleep(20);
        }
        return Output;
    }

    /// <summary>Waits for the program to end, and for all it printed to be read.</summary>
    public bool Exits(int timeoutMs = 30000)
    {
        // With a timeout, WaitForExit does not wait for the redirected output to be drained. The
        // call without arguments below does.
        if (!_process.WaitForExit(timeoutMs)) return false;
        _process.WaitForExit();
        return true;
    }

    public int ExitCode => _process.ExitCode;

    public static int Occurrences(string text, string part)
    {
        int count = 0;
        // The search resumes after each match, so overlapping matches are not counted: "aa" occurs
        // once in "aaa".
        for (int i = text.IndexOf(part, StringComparison.Ordinal); i >= 0; i = text.IndexOf(part, i + part.Length, StringComparison.Ordinal))
        {
            count++;
        }
        return count;
    }

    public virtual void Dispose()
    {
        if (!_process.HasExited)
        {
            // This kills the whole process tree, not only the dotnet host.
            _process.Kill(true);
            _process.WaitForExit();
        }
        _process.Dispose();
        // The folder is deleted even when the caller passed it in.
        Directory.Delete(Folder, true);
    }
}
