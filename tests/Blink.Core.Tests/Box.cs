using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;

// Paths.DataDir is static, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Blink.Core.Tests;

/// <summary>A fresh data folder with a Db and an Engine on it, started as App.Main starts them.</summary>
sealed class Box : IDisposable
{
    public readonly string Dir = Path.Combine(Path.GetTempPath(), "blink-test-" + Guid.NewGuid().ToString("N"));
    public readonly Db Db;
    public readonly Engine E;

    public Box()
    {
        Paths.DataDir = Dir;
        Db = new Db();
        E = new Engine(Db);
        E.Restore();
    }

    public List<BreakRow> Logged => Db.BreaksOn(Fmt.Day(DateTime.Now));
    public int Count(int outcome) => Logged.Count(r => r.Outcome == outcome);

    public void Edit(Action<Profile> change)
    {
        change(E.Profile);
        Db.SaveProfile(E.Profile);
        E.Reload();
    }

    public void Strictness(int s) => Edit(p => { foreach (var b in p.Breaks) b.Strictness = s; });

    /// <summary>Starts the Engine again from its saved timer state with one figure changed, as after a quit.</summary>
    public void Restart(string field, double value)
    {
        E.Save();
        var st = Db.GetState<JsonObject>("engine")!;
        st[field] = value;
        Db.SetState("engine", st);
        E.Restore();
    }

    /// <summary>Brings the rest break due without waiting for its interval: the saved timer state says the rest
    /// interval is used up, as when the app was quit just as it fell due, and the next tick begins it.</summary>
    public void DueRest()
    {
        Restart("RestWork", 1e9);
        E.Tick();
    }

    public void Dispose()
    {
        E.Dispose();
        Db.Dispose();
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
