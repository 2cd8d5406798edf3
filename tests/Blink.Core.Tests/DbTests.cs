namespace Blink.Core.Tests;

public class DbTests
{
    [Fact]
    public void New_database_is_seeded_once()
    {
        using var box = new Box();
        Assert.Equal(["Normal", "Deadline", "Relaxed"], box.Db.Profiles().Select(p => p.Name));
        var tips = box.Db.Suggestions();
        Assert.Equal([0, 1, 2], tips.Select(t => t.Group).Distinct().Order());
        Assert.All(tips, t => Assert.True(t.On));
        Assert.Equal(2, box.Db.Reminders().Count);
        Assert.All(box.Db.Reminders(), r => Assert.False(r.On));
        Assert.Equal("Normal", box.E.Profile.Name);

        // Deleting every seeded profile does not bring them back on the next start.
        foreach (var p in box.Db.Profiles()) box.Db.DeleteProfile(p.Id);
        box.Db.Dispose();
        using var again = new Db();
        Assert.Empty(again.Profiles());
        Assert.Equal(2, again.Reminders().Count);
        // An Engine on a database with no profile makes one.
        using var e = new Engine(again);
        Assert.Single(again.Profiles());
    }

    [Fact]
    public void Profiles_are_added_updated_and_deleted()
    {
        using var box = new Box();
        var seeded = box.Db.Profiles().Select(x => x.Id).ToList();
        var p = new Profile { Name = "Focus" };
        box.Db.SaveProfile(p);
        Assert.True(p.Id > 0);
        Assert.DoesNotContain(p.Id, seeded);
        p.Name = "Deep focus";
        p.Breaks[Kind.Short].LengthSec = 99;
        box.Db.SaveProfile(p);
        var stored = box.Db.Profiles().Single(x => x.Id == p.Id);
        Assert.Equal(("Deep focus", 99), (stored.Name, stored.Breaks[Kind.Short].LengthSec));
        Assert.Equal(4, box.Db.Profiles().Count);
        p.Breaks = p.Breaks[..1];                                // a stored profile must read back with three breaks
        box.Db.SaveProfile(p);
        Assert.Equal(3, box.Db.Profiles().Single(x => x.Id == p.Id).Breaks.Length);
        box.Db.DeleteProfile(p.Id);
        Assert.Equal(["Normal", "Deadline", "Relaxed"], box.Db.Profiles().Select(x => x.Name));
    }

    [Fact]
    public void Reminders_are_added_updated_and_deleted()
    {
        using var box = new Box();
        var r = new Reminder { Text = "Stretch", IntervalMin = 30 };
        box.Db.SaveReminder(r);
        Assert.True(r.Id > 2);
        r.On = false;
        r.Text = "Stretch more";
        box.Db.SaveReminder(r);
        var stored = box.Db.Reminders().Single(x => x.Id == r.Id);
        Assert.Equal(("Stretch more", 30, false), (stored.Text, stored.IntervalMin, stored.On));
        Assert.Equal(3, box.Db.Reminders().Count);
        box.Db.DeleteReminder(r.Id);
        Assert.Equal(2, box.Db.Reminders().Count);
        Assert.DoesNotContain(box.Db.Reminders(), x => x.Id == r.Id);
    }

    [Fact]
    public void Suggestions_are_added_updated_and_deleted()
    {
        using var box = new Box();
        int seeded = box.Db.Suggestions().Count;
        var s = new Suggestion { Group = 2, Art = "walk", Text = "Walk" };
        box.Db.SaveSuggestion(s);
        Assert.True(s.Id > seeded);
        s.Text = "Walk outside";
        s.On = false;
        s.Group = 1;
        box.Db.SaveSuggestion(s);
        var stored = box.Db.Suggestions().Single(x => x.Id == s.Id);
        Assert.Equal((1, "walk", "Walk outside", false), (stored.Group, stored.Art, stored.Text, stored.On));
        Assert.Equal(seeded + 1, box.Db.Suggestions().Count);
        box.Db.DeleteSuggestion(s.Id);
        Assert.Equal(seeded, box.Db.Suggestions().Count);
    }
}
