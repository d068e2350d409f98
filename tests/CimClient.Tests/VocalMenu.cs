namespace CimClient.Tests;

/// <summary>VocalWrapperMain started as a user starts it, on the Vocal SDK stand-in.</summary>
public sealed class VocalMenu : RunningProgram
{
    public VocalMenu(int boardId) : base("VocalWrapper.dll", environment: new()
    {
        ["VOCAL_BOARD_ID"] = boardId.ToString(),
        ["VOCAL_STATUS_FIFO"] = "status.fifo"
    })
    {
        // Choose looks item numbers up in the printed menu, so nothing is typed before the menu is
        // out.
        WaitFor("q: Quit");
        WaitFor("channel 16 state changed to 0x1"); // the board's first channel states, which the menu items read
    }

    public string Log => File.ReadAllText(Path.Combine(Folder, "vocal_mdm_log.x"));

    /// <summary>Types the lines, one at a time, as answers to the menu.</summary>
    public VocalMenu Type(params string[] lines)
    {
        TypeLines(lines);
        return this;
    }

    /// <summary>Types the menu number of the item named <paramref name="name"/>, then the answers.</summary>
    public VocalMenu Choose(string name, params string[] answers)
    {
        // Items print as "number: name", so "q: Quit" gives "q". The first matching line wins, and
        // First throws if no item has that name.
        var item = Output.Split('\n').First(l => l.EndsWith(": " + name)).Split(':')[0].Trim();
        return Type(answers.Prepend(item).ToArray());
    }

    /// <summary>Waits until the menu has been printed <paramref name="count"/> times in all: the items typed so far have ended.</summary>
    public VocalMenu Menus(int count)
    {
        // The count includes the menu printed at start, so Menus(2) after one item waits for that
        // item to end.
        WaitFor("q: Quit", count);
        return this;
    }

    public string Quit()
    {
        Type("q");
        if (!Exits())
        {
            throw new TimeoutException("VocalWrapperMain did not quit. Output:\n" + Output);
        }
        return Output;
    }
}
