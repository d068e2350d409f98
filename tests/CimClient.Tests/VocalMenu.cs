using System.Diagnostics;
using System.Text;

namespace CimClient.Tests;

/// <summary>VocalWrapperMain started as a user starts it, on the Vocal SDK stand-in, in a folder of its own.</summary>
public sealed class VocalMenu : IDisposable
{
    public static readonly string StandInFolder = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/vocal"));

    private readonly Process _process;
    private readonly StringBuilder _output = new();

    public string Folder { get; } = Directory.CreateTempSubdirectory("vocal-menu-").FullName;
    public string Fifo => Path.Combine(Folder, "status.fifo");

    public VocalMenu(int boardId)
    {
        var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "VocalWrapper.dll"))
        {
            WorkingDirectory = Folder,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.Environment["LD_LIBRARY_PATH"] = StandInFolder;
        start.Environment["VOCAL_BOARD_ID"] = boardId.ToString();
        start.Environment["VOCAL_STATUS_FIFO"] = Fifo;
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        WaitFor("q: Quit");
    }

    public string Output { get { lock (_output) return _output.ToString(); } }

    public string Log => File.ReadAllText(Path.Combine(Folder, "vocal_mdm_log.x"));

    /// <summary>Types the lines, one at a time, as answers to the menu.</summary>
    public VocalMenu Type(params string[] lines)
    {
        foreach (var line in lines)
        {
            _process.StandardInput.WriteLine(line);
        }
        return this;
    }

    /// <summary>Types the menu number of the item named <paramref name="name"/>, then the answers.</summary>
    public VocalMenu Choose(string name, params string[] answers)
    {
        var item = Output.Split('\n').First(l => l.EndsWith(": " + name)).Split(':')[0].Trim();
        return Type(answers.Prepend(item).ToArray());
    }

    /// <summary>Plays the device's side: a status line written to the stand-in's FIFO.</summary>
    public VocalMenu Report(int status, int svalue, int channel)
    {
        using var fifo = new StreamWriter(Fifo);
        fifo.WriteLine($"{status} {svalue} {channel}");
        return this;
    }

    public string WaitFor(string text, int count = 1, int timeoutMs = 30000)
    {
        var watch = Stopwatch.StartNew();
        while (Occurrences(Output, text) < count)
        {
            if (watch.ElapsedMilliseconds > timeoutMs || _process.HasExited && Occurrences(Output, text) < count)
            {
                throw new TimeoutException($"'{text}' not printed. Output:\n{Output}");
            }
            Thread.Sleep(20);
        }
        return Output;
    }

    /// <summary>Waits until the menu has been printed <paramref name="count"/> times in all: the items typed so far have ended.</summary>
    public VocalMenu Menus(int count)
    {
        WaitFor("q: Quit", count);
        return this;
    }

    public bool Exits() => _process.WaitForExit(30000);

    public string Quit()
    {
        Type("q");
        if (!Exits())
        {
            throw new TimeoutException("VocalWrapperMain did not quit. Output:\n" + Output);
        }
        _process.WaitForExit();
        return Output;
    }

    private static int Occurrences(string text, string part)
    {
        int count = 0;
        for (int i = text.IndexOf(part, StringComparison.Ordinal); i >= 0; i = text.IndexOf(part, i + part.Length, StringComparison.Ordinal))
        {
            count++;
        }
        return count;
    }

    public void Dispose()
    {
        if (!_process.HasExited)
        {
            _process.Kill(true);
        }
        _process.Dispose();
        Directory.Delete(Folder, true);
    }
}
