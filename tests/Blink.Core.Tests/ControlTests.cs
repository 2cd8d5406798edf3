using System.Text.Json;

namespace Blink.Core.Tests;

public class ControlTests
{
    [Fact]
    public void Take_claims_commands_oldest_first_and_drops_bad_ones()
    {
        using var box = new Box();
        Assert.Empty(Control.Take());                        // no folder yet
        var dir = Paths.CommandDir;
        Directory.CreateDirectory(dir);
        // Named against their order, so only the creation time puts them right.
        File.WriteAllText(Path.Combine(dir, "b.json"), JsonSerializer.Serialize(new Command { Verb = "pause", Arg = "5" }));
        Thread.Sleep(20);
        File.WriteAllText(Path.Combine(dir, "a.json"), JsonSerializer.Serialize(new Command { Verb = "resume" }));
        File.WriteAllText(Path.Combine(dir, "c.json"), "{ not json");
        File.WriteAllText(Path.Combine(dir, "d.json.tmp"), "{");   // still being written

        var taken = Control.Take();

        Assert.Equal(["b:pause:5", "a:resume:"], taken.Select(t => $"{t.Id}:{t.Command.Verb}:{t.Command.Arg}"));
        Assert.Equal(["d.json.tmp"], Directory.GetFiles(dir).Select(Path.GetFileName));
        Assert.Empty(Control.Take());

        Control.Answer("b", new Reply { Ok = true, Message = "Paused for 5 minutes." });
        var reply = JsonSerializer.Deserialize<Reply>(File.ReadAllText(Path.Combine(dir, "b.out")))!;
        Assert.Equal((true, "Paused for 5 minutes."), (reply.Ok, reply.Message));
    }
}
