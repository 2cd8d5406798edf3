using System.Data.Common;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Blink.Core;

// The single owner of blink.db. Every value is a bound parameter.
//
// One connection, one lock.
public sealed class Db : IDisposable
{
    /// <summary>
    /// Every command runs on this one connection, and each use happens under _gate, so only one
    /// thread touches it at a time.
    /// </summary>
    private readonly SqliteConnection _c;
    /// <summary>
    /// Exec, Scalar and Query lock this, and so do the multi-step saves. A C# lock is re-entrant,
    /// so a save that already holds it can still call Exec and Scalar on the same thread.
    /// </summary>
    private readonly object _gate = new();

    public Db()
    {
        Paths.EnsureDataDir();
        _c = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Paths.DbFile }.ToString());
        _c.Open();

        // WAL, so readers are not blocked by a write. busy_timeout, so a colliding access waits instead of failing.
        Exec("PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA busy_timeout=5000;");
        Exec("""
            CREATE TABLE IF NOT EXISTS profiles (id INTEGER PRIMARY KEY AUTOINCREMENT, body TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS reminders (id INTEGER PRIMARY KEY AUTOINCREMENT, body TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS suggestions (id INTEGER PRIMARY KEY AUTOINCREMENT, grp INTEGER NOT NULL, art TEXT NOT NULL DEFAULT '', text TEXT NOT NULL, is_on INTEGER NOT NULL DEFAULT 1);
            CREATE TABLE IF NOT EXISTS breaks (id INTEGER PRIMARY KEY AUTOINCREMENT, ts INTEGER NOT NULL, day TEXT NOT NULL, hour INTEGER NOT NULL, kind INTEGER NOT NULL, outcome INTEGER NOT NULL,
                profile TEXT NOT NULL DEFAULT '');
            CREATE INDEX IF NOT EXISTS breaks_day ON breaks (day);
            CREATE TABLE IF NOT EXISTS days (day TEXT PRIMARY KEY, active_ms INTEGER NOT NULL DEFAULT 0, longest_ms INTEGER NOT NULL DEFAULT 0);
            CREATE TABLE IF NOT EXISTS state (key TEXT PRIMARY KEY, value TEXT NOT NULL);
            """);

        // Seeding runs once per database file. The flag is written only after Starter.Seed
        // returns, so if the seed throws, no flag is saved and seeding runs again on the next
        // start.
        if (GetState<string>("seeded") == null)
        {
            Starter.Seed(this);
            SetState("seeded", "1");
        }
    }

    /// <summary>
    /// This closes the only connection, which every query method uses, so the Db cannot be used
    /// after this call.
    /// </summary>
    public void Dispose() => _c.Dispose();

    /// <summary>
    /// This only builds the command; it neither locks nor runs it, so callers must hold _gate. A
    /// null argument is bound as DBNull.Value and stored as SQL NULL.
    /// </summary>
    SqliteCommand Cmd(string sql, params (string, object?)[] args)
    {
        var c = _c.CreateCommand();
        c.CommandText = sql;
        foreach (var (k, v) in args) c.Parameters.AddWithValue(k, v ?? DBNull.Value);
        return c;
    }

    private void Exec(string sql, params (string, object?)[] args)
    {
        lock (_gate) { using var c = Cmd(sql, args); c.ExecuteNonQuery(); }
    }

    private long Scalar(string sql, params (string, object?)[] args)
    {
        // Any result that is not a 64-bit integer, including NULL or no row at all, is returned as
        // 0.
        lock (_gate) { using var c = Cmd(sql, args); return c.ExecuteScalar() is long n ? n : 0; }
    }

    /// <summary>
    /// The reader is read to the end inside the lock, so read may only take values from the current
    /// row. The caller gets a finished list, never an open reader.
    /// </summary>
    private List<T> Query<T>(string sql, Func<SqliteDataReader, T> read, params (string, object?)[] args)
    {
        lock (_gate)
        {
            using var c = Cmd(sql, args);
            using var r = c.ExecuteReader();
            var list = new List<T>();
            while (r.Read()) list.Add(read(r));
            return list;
        }
    }

    // ---- state ----------------------------------------------------------------------------------------------------

    public void SetState<T>(string key, T value)
        => Exec("INSERT INTO state (key, value) VALUES (@k, @v) ON CONFLICT(key) DO UPDATE SET value = excluded.value",
                ("@k", key), ("@v", JsonSerializer.Serialize(value)));

    /// <summary>
    /// A missing key, JSON that does not fit T, or a stored JSON null all return null. Callers
    /// therefore supply their own default, as LoadSettings does.
    /// </summary>
    public T? GetState<T>(string key) where T : class
    {
        var raw = Query("SELECT value FROM state WHERE key = @k", r => r.GetString(0), ("@k", key));
        try { return raw.Count == 0 ? default : JsonSerializer.Deserialize<T>(raw[0]); }
        catch (JsonException) { return default; }
    }

    public Settings LoadSettings() => GetState<Settings>("settings") ?? new Settings();
    public void SaveSettings(Settings s) => SetState("settings", s);

    // ---- profiles, reminders, suggestions -------------------------------------------------------------------------

    private long SaveBody(string table, long id, object body)
    {
        // The insert and last_insert_rowid run under one hold of the lock. last_insert_rowid
        // belongs to the shared connection, so an insert from another thread between them would
        // return the wrong id.
        lock (_gate)
        {
            // An id of 0 means the row is not stored yet: a row with the placeholder body {} is
            // inserted to get an id. Any other id is returned unchanged without checking that the
            // row exists, so if it does not, the caller's UPDATE changes nothing.
            if (id == 0)
            {
                Exec($"INSERT INTO {table} (body) VALUES ('{{}}')");
                id = Scalar("SELECT last_insert_rowid()");
            }
            return id;
        }
    }

    public List<Profile> Profiles() => Query("SELECT id, body FROM profiles ORDER BY id", r =>
    {
        // A stored JSON null becomes a default Profile. The row id is then set over whatever id
        // came out of the JSON.
        var p = JsonSerializer.Deserialize<Profile>(r.GetString(1)) ?? new Profile();
        p.Id = r.GetInt64(0);
        // A profile without exactly three entries gets the defaults, so the rest of the code indexes kinds 0..2 blindly.
        if (p.Breaks is not { Length: 3 }) p.Breaks = new Profile().Breaks;
        return p;
    });

    public void SaveProfile(Profile p)
    {
        // The insert and the body update take the lock separately, so for a moment a new row holds
        // only {}. A read in that moment gets a default Profile, whose Breaks are then the
        // defaults.
        p.Id = SaveBody("profiles", p.Id, p);
        Exec("UPDATE profiles SET body = @b WHERE id = @i", ("@b", JsonSerializer.Serialize(p)), ("@i", p.Id));
    }

    public void DeleteProfile(long id) => Exec("DELETE FROM profiles WHERE id = @i", ("@i", id));

    public List<Reminder> Reminders() => Query("SELECT id, body FROM reminders ORDER BY id", r =>
    {
        var m = JsonSerializer.Deserialize<Reminder>(r.GetString(1)) ?? new Reminder();
        m.Id = r.GetInt64(0);
        return m;
    });

    public void SaveReminder(Reminder m)
    {
        m.Id = SaveBody("reminders", m.Id, m);
        Exec("UPDATE reminders SET body = @b WHERE id = @i", ("@b", JsonSerializer.Serialize(m)), ("@i", m.Id));
    }

    public void DeleteReminder(long id) => Exec("DELETE FROM reminders WHERE id = @i", ("@i", id));

    /// <summary>
    /// Rows are sorted by group, then by id, so each group's entries come together in insertion
    /// order. is_on is stored as 0 or 1.
    /// </summary>
    public List<Suggestion> Suggestions() => Query("SELECT id, grp, art, text, is_on FROM suggestions ORDER BY grp, id",
        r => new Suggestion { Id = r.GetInt64(0), Group = r.GetInt32(1), Art = r.GetString(2), Text = r.GetString(3), On = r.GetInt64(4) != 0 });

    public void SaveSuggestion(Suggestion s)
    {
        lock (_gate)
        {
            // This follows the same id-0 rule as SaveBody. The new id is written back into s, so
            // saving the same object again updates the row instead of inserting a second one.
            if (s.Id == 0)
            {
                Exec("INSERT INTO suggestions (grp, art, text, is_on) VALUES (@g, @a, @t, @o)",
                     ("@g", s.Group), ("@a", s.Art), ("@t", s.Text), ("@o", s.On ? 1 : 0));
                s.Id = Scalar("SELECT last_insert_rowid()");
            }
            else
                Exec("UPDATE suggestions SET grp = @g, art = @a, text = @t, is_on = @o WHERE id = @i",
                     ("@g", s.Group), ("@a", s.Art), ("@t", s.Text), ("@o", s.On ? 1 : 0), ("@i", s.Id));
        }
    }

    public void DeleteSuggestion(long id) => Exec("DELETE FROM suggestions WHERE id = @i", ("@i", id));

    // ---- breaks ---------------------------------------------------------------------------------------------------

    // ts is milliseconds; day and hour are the local calendar day and hour, written once so they never need re-deriving.
    public void AddBreak(DateTime local, int kind, int outcome, string profile)
        => Exec("INSERT INTO breaks (ts, day, hour, kind, outcome, profile) VALUES (@t, @d, @h, @k, @o, @p)",
                ("@t", Fmt.Ms(local)), ("@d", Fmt.Day(local)), ("@h", local.Hour), ("@k", kind), ("@o", outcome), ("@p", profile));

    private static BreakRow ReadBreak(SqliteDataReader r)
        => new(r.GetInt64(0), r.GetString(1), r.GetInt32(2), r.GetInt32(3), r.GetInt32(4), r.GetString(5));

    /// <summary>
    /// Newest first. Rows with the same ts are ordered by id DESC, so the one inserted later comes
    /// first.
    /// </summary>
    public List<BreakRow> BreaksOn(string day)
        => Query("SELECT ts, day, hour, kind, outcome, profile FROM breaks WHERE day = @d ORDER BY ts DESC, id DESC", ReadBreak, ("@d", day));

    // Counts per local day, kind and outcome, for every day from the given one to the given one (no upper bound when
    // none is given).
    public List<(string Day, int Kind, int Outcome, int N)> CountsByDay(string fromDay, string? toDay = null)
        => Query("SELECT day, kind, outcome, COUNT(*) FROM breaks WHERE day >= @f AND day <= @t GROUP BY day, kind, outcome",
                 r => (r.GetString(0), r.GetInt32(1), r.GetInt32(2), r.GetInt32(3)),
                 ("@f", fromDay), ("@t", toDay ?? "9999"));

    // Per local hour: how many break instants happened and how many of them were missed. A postponement counts in neither.
    public (int[] Total, int[] Missed) ByHour(string fromDay)
    {
        var total = new int[24];
        var missed = new int[24];
        foreach (var (hour, outcome, n) in Query("SELECT hour, outcome, COUNT(*) FROM breaks WHERE day >= @f GROUP BY hour, outcome",
                                                 r => (r.GetInt32(0), r.GetInt32(1), r.GetInt32(2)), ("@f", fromDay)))
        {
            // Rows whose hour is outside 0..23 are skipped instead of overrunning the arrays.
            if (hour is < 0 or > 23 || outcome == Outcome.Postponed) continue;
            total[hour] += n;
            // Example: at hour 9, three rows that Outcome.Missed accepts and two rows it rejects
            // give total[9] = 5 and missed[9] = 3.
            if (Outcome.Missed(outcome)) missed[hour] += n;
        }
        return (total, missed);
    }

    /// <summary>
    /// A second call for the same day replaces both totals rather than adding to them, so the
    /// caller must pass the day's full values each time.
    /// </summary>
    public void SaveDay(string day, long activeMs, long longestMs)
        => Exec("INSERT INTO days (day, active_ms, longest_ms) VALUES (@d, @a, @l) ON CONFLICT(day) DO UPDATE SET active_ms = excluded.active_ms, longest_ms = excluded.longest_ms",
                ("@d", day), ("@a", activeMs), ("@l", longestMs));

    /// <summary>
    /// day is the primary key of days, so building the dictionary never meets a duplicate key.
    /// </summary>
    public Dictionary<string, DayRow> Days(string fromDay)
        => Query("SELECT day, active_ms, longest_ms FROM days WHERE day >= @f", r => new DayRow(r.GetString(0), r.GetInt64(1), r.GetInt64(2)),
                 ("@f", fromDay)).ToDictionary(d => d.Day);
}
