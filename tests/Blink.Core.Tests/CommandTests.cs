using System.Text.Json;

namespace Blink.Core.Tests;

public class CommandTests
{
    static Reply Run(Box box, string verb, string arg = "", bool confirm = false)
        => Commands.Run(box.E, new Command { Verb = verb, Arg = arg, Confirm = confirm });

    [Theory]
    [InlineData("", "show", "", false)]
    [InlineData("--tray", "show", "", false)]
    [InlineData("--break eye", "break", "eye", false)]
    [InlineData("--skip --confirm", "skip", "", true)]
    [InlineData("--pause --confirm", "pause", "", true)]
    [InlineData("--profile Deadline --tray", "profile", "Deadline", false)]
    public void Parse_reads_the_command_line(string line, string verb, string arg, bool confirm)
    {
        var c = Commands.Parse(line.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        Assert.Equal((verb, arg, confirm), (c.Verb, c.Arg, c.Confirm));
    }

    [Theory]
    [InlineData("break", "", true, "break")]
    [InlineData("break", "LONG", true, "break")]
    [InlineData("break", "nap", false, "counting")]
    [InlineData("pause", "", true, "paused")]
    [InlineData("pause", "45", true, "paused")]
    [InlineData("pause", "Tomorrow", true, "paused")]
    [InlineData("pause", "soon", false, "counting")]
    [InlineData("pause", "0", false, "counting")]
    [InlineData("resume", "", false, "counting")]
    [InlineData("skip-next", "", true, "counting")]
    [InlineData("postpone", "", false, "counting")]
    [InlineData("skip", "", false, "counting")]
    [InlineData("profile", "rELAXED", true, "counting")]
    [InlineData("profile", "Nobody", false, "counting")]
    [InlineData("status", "", true, "counting")]
    [InlineData("dance", "", false, "counting")]
    public void Run_answers_each_verb(string verb, string arg, bool ok, string state)
    {
        using var box = new Box();
        var r = Run(box, verb, arg);
        Assert.Equal((ok, state), (r.Ok, box.E.State));
        Assert.NotEqual("", r.Message);
    }

    [Fact]
    public void Run_changes_what_the_verb_names()
    {
        using var box = new Box();
        Assert.True(Run(box, "break", "eye").Ok);
        Assert.Equal((Kind.Eye, true), (box.E.Kind, box.E.Manual));
        Assert.False(Run(box, "break", "short").Ok);                 // one is already on screen
        Assert.True(Run(box, "skip").Ok);
        Assert.True(Run(box, "pause", "tomorrow").Ok);
        Assert.True(box.E.PausedUntilTomorrow);
        Assert.True(Run(box, "resume").Ok);
        Assert.False(box.E.Paused);
        Assert.True(Run(box, "profile", "deadline").Ok);
        Assert.Equal("Deadline", box.E.Profile.Name);
        var status = Run(box, "status").Status!.Value;
        Assert.Equal(("counting", "Deadline"), (status.GetProperty("state").GetString(), status.GetProperty("profileName").GetString()));
    }

    [Fact]
    public void Run_holds_to_strictness()
    {
        using var box = new Box();
        box.Strictness(Strictness.Firm);
        Assert.False(Run(box, "skip-next").Ok);
        Assert.True(Run(box, "skip-next", confirm: true).Ok);
        Assert.Equal(1, box.Count(Outcome.Skipped));

        box.Strictness(Strictness.Strict);
        box.DueRest();
        Assert.True(box.E.StartNow());
        Assert.False(Run(box, "skip", confirm: true).Ok);
        Assert.False(Run(box, "postpone").Ok);
        Assert.False(Run(box, "pause").Ok);
        Assert.Equal((Engine.Break, 1), (box.E.Phase, box.Logged.Count));
    }

    [Fact]
    public void Without_a_licence_every_verb_is_refused()
    {
        using var box = new Box();
        box.E.Allowed = () => false;
        foreach (var verb in new[] { "break", "pause", "resume", "skip-next", "postpone", "skip", "profile", "status", "dance" })
            Assert.False(Run(box, verb, verb == "profile" ? "Deadline" : "").Ok, verb);
        Assert.Equal(("Normal", Engine.Counting, false), (box.E.Profile.Name, box.E.Phase, box.E.Paused));
    }

    [Fact]
    public void A_command_travels_through_the_folder_and_is_answered()
    {
        using var box = new Box();
        // As Control.Send queues it: written under a temp name, then renamed into place.
        Directory.CreateDirectory(Paths.CommandDir);
        var id = Guid.NewGuid().ToString("N");
        var file = Path.Combine(Paths.CommandDir, id + ".json");
        File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(Commands.Parse(["--status", "out.json"])));
        File.Move(file + ".tmp", file);

        foreach (var (taken, command) in Control.Take()) Control.Answer(taken, Commands.Run(box.E, command));

        var reply = JsonSerializer.Deserialize<Reply>(File.ReadAllText(Path.Combine(Paths.CommandDir, id + ".out")))!;
        Assert.True(reply.Ok);
        Assert.Equal("counting", reply.Status!.Value.GetProperty("state").GetString());
        Assert.False(File.Exists(file));
    }
}
