/*
 * Runs a break timer as a state machine that never draws anything. The app calls Tick repeatedly.
 * Each call advances a virtual clock by the real time elapsed and reads sensors. While the user is
 * active it adds time toward the eye and rest intervals. It moves Phase between Counting, HeadsUp
 * and Break, logging outcomes to Db, queuing toasts and raising Changed, Notify and Sound. Public
 * actions such as BreakNow, Postpone, Skip and Pause change the same fields from the app's side.
 * Save (run each minute from Tick) and Restore carry the counters across a restart, and Status
 * packs everything into one payload for the screen.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Blink.Core;

/// <summary>
/// The whole of the timer. It never touches the screen: the app changes its state, watches it
/// and draws it. <see cref="Now"/> is the only sense of time it has.
/// </summary>
public sealed class Engine : IDisposable
{
    /// <summary>
    /// Values of Phase; a break always passes Counting, then optionally HeadsUp, then Break, then
    /// back to Counting.
    /// </summary>
    public const int Counting = 0, HeadsUp = 1, Break = 2;
    /// <summary>
    /// Return codes of Skip and SkipNext.
    /// </summary>
    public const int Done = 0, NeedsConfirm = 1, Refused = 2;
    /// <summary>
    /// Milliseconds Esc must be held continuously during a break before BreakTick ends it as
    /// Outcome.Emergency.
    /// </summary>
    public const double EscHoldMs = 3000;
    /// <summary>Busy this long on a break ends it as worked through.</summary>
    public const double WorkedThroughMs = 120_000;

    private readonly Db              _db;
    private readonly Sensors         _sensors = new();
    private readonly Random          _random = new();
    /// <summary>
    /// Postpones used today per kind, indexed by the Kind constants; RollDay clears it.
    /// </summary>
    private readonly int[]           _postpones = new int[3];
    /// <summary>
    /// Active milliseconds per reminder id since that reminder last fired; Daily resets an entry to
    /// zero when it fires.
    /// </summary>
    private readonly Dictionary<long, double> _remWork = [];
    /// <summary>
    /// Toasts wait here until a Tick finds sensors known, nothing holding and no break showing.
    /// </summary>
    private readonly Queue<(string Title, string Text)> _toasts = [];

    /// <summary>
    /// _v is the virtual clock in ms and the only time base for pauses and Now. The work fields
    /// hold active ms toward each interval. _clearMs times the grace after a hold clears. _lockedMs
    /// is the continuous locked time. _prevIdle lets a drop in idle be seen as new input.
    /// _pauseUntilV is a virtual deadline, and 0 means none.
    /// </summary>
    private double _v, _eyeWork, _restWork, _clearMs, _lockedMs, _prevIdle, _escMs, _busyMs, _pauseUntilV;
    /// <summary>
    /// Today's active ms, the stretch since the last kept rest break, the day's longest stretch,
    /// and the active value SaveDay last wrote.
    /// </summary>
    private double _active, _stretch, _longest, _savedActive;
    /// <summary>
    /// Short breaks since the last long one, which RestKind compares with Profile.LongAfter.
    /// </summary>
    private int    _shorts;
    /// <summary>
    /// The natural flags stop one idle spell from counting twice and re-arm when idle drops. The
    /// other two flags make the wind-down and limit toasts fire once a day.
    /// </summary>
    private bool   _wasHeld, _natEye, _natRest, _natLong, _windDone, _limitDone;
    /// <summary>
    /// _pauseDay is the day a pause-until-tomorrow began, and "" means none. _day is today's
    /// Fmt.Day string, and "" means RollDay has not run yet.
    /// </summary>
    private string _pauseDay = "", _day = "";
    private long   _savedAt, _minuteAt, _lastTick = Environment.TickCount64;
    /// <summary>
    /// Lazily built counts for today; Log and RollDay set it to null to force a fresh read.
    /// </summary>
    private Tally[]? _today;

    public event Action? Changed;
    public event Action<string, string>? Notify;
    /// <summary>
    /// Raised with true when a break starts and false when one ends as taken.
    /// </summary>
    public event Action<bool>? Sound;

    /// <summary>May Blink do anything? While it is not true the timer stands still.
    /// Set by the app once it knows.</summary>
    public Func<bool> Allowed = () => true;

    public Settings              Cfg       { get; private set; }
    public List<Profile>         Profiles  { get; private set; } = [];
    public Profile               Profile   { get; private set; } = new();
    public List<Reminder>        Reminders { get; private set; } = [];
    public long                  Version   { get; private set; }

    /// <summary>
    /// Holds one of Counting, HeadsUp or Break.
    /// </summary>
    public int  Phase    { get; private set; }
    /// <summary>
    /// Index of the warned or shown break; the name shadows the static Kind class, so the class is
    /// reached as Core.Kind inside Engine.
    /// </summary>
    public int  Kind     { get; private set; }
    /// <summary>
    /// True for a break started by BreakNow. Such a break counts as gentle, is not counted against
    /// postpones, and is logged only if taken.
    /// </summary>
    public bool Manual   { get; private set; }
    /// <summary>
    /// The reason a due break is being held back, or "" when nothing holds it.
    /// </summary>
    public string Held   { get; private set; } = "";
    public double HeadsLeftMs  { get; private set; }
    public double BreakLeftMs  { get; private set; }
    public double BreakTotalMs { get; private set; }
    public bool   BreakBusy    { get; private set; }
    public double EscProgress  { get; private set; }
    public Reading Last        { get; private set; } = new();
    public Suggestion? Tip     { get; private set; }
    /// <summary>
    /// Bumped at every heads-up and break start so the screen can tell a new one from the same one.
    /// </summary>
    public int  Seq            { get; private set; }
    public bool OffHours       { get; private set; }
    /// <summary>
    /// While set by the app, every Tick takes a full sensor reading.
    /// </summary>
    public bool Watch          { get; set; }
    public int  ToastsSent     { get; private set; }
    public string LastToast    { get; private set; } = "";

    public Engine(Db db)
    {
        _db = db;
        Cfg = db.LoadSettings();
        // Reload reads the settings again and also fills the profiles and reminders.
        Reload();
    }

    public void Dispose() => _sensors.Dispose();

    /// <summary>Reads the settings, profiles and reminders again.</summary>
    public void Reload()
    {
        Cfg = _db.LoadSettings();
        Profiles = _db.Profiles();
        // With no stored profile a default one is saved first, so Profiles[0] below always exists.
        if (Profiles.Count == 0) { var p = new Profile(); _db.SaveProfile(p); Profiles = [p]; }
        // A missing or stale ProfileId falls back to the first profile.
        Profile = Profiles.FirstOrDefault(p => p.Id == Cfg.ProfileId) ?? Profiles[0];
        Reminders = _db.Reminders();
        // Version changes whenever stored data may have changed, so watchers can redraw.
        Version++;
    }

    /// <summary>Saves the settings, reloads them and tells the screen.</summary>
    public void SaveSettings(Settings s)
    {
        _db.SaveSettings(s);
        Reload();
        Changed?.Invoke();
    }

    /// <summary>Switches to another profile; false when there is none with that id.</summary>
    public bool SetProfile(long id)
    {
        if (Profiles.All(p => p.Id != id)) return false;
        var s = _db.LoadSettings();
        s.ProfileId = id;
        // A break or warning that was not asked for ends with the old profile.
        if (Phase != Counting && !Manual) Phase = Counting;
        // SaveSettings reloads, so Profile is the new one before Changed fires.
        SaveSettings(s);
        return true;
    }

    /// <summary>
    /// Per-kind settings of the current profile, indexed by the Kind constants.
    /// </summary>
    private BreakCfg C(int kind) => Profile.Breaks[kind];
    /// <summary>
    /// Minutes floored at 1 and converted to ms; a 20 minute interval is 1,200,000.
    /// </summary>
    private double EyeInterval  => Math.Max(1, C(Core.Kind.Eye).IntervalMin) * 60_000;
    private double RestInterval => Math.Max(1, C(Core.Kind.Short).IntervalMin) * 60_000;
    /// <summary>
    /// Break length in seconds, floored at 1 and converted to ms.
    /// </summary>
    private static double Len(BreakCfg c) => Math.Max(1, c.LengthSec) * 1000;

    /// <summary>The rest break that is coming. A short one does not end the run, so the long one
    /// is only due once the short ones have gone round the set number of times.</summary>
    public int RestKind
    {
        get
        {
            // With LongAfter 3 and both kinds on, _shorts values of 0, 1 and 2 give Short and 3
            // gives Long. With short breaks off, every rest break is Long. LongAfter of 0 or less
            // acts as 1.
            bool shortOn = C(Core.Kind.Short).On, longOn = C(Core.Kind.Long).On;
            if (!shortOn && !longOn) return -1;
            if (!longOn || (shortOn && _shorts < Math.Max(1, Profile.LongAfter))) return Core.Kind.Short;
            return Core.Kind.Long;
        }
    }

    /// <summary>
    /// Time left until the eye break, or infinity when eye breaks are off so it never wins in Next.
    /// </summary>
    public double EyeLeftMs  => C(Core.Kind.Eye).On ? Math.Max(0, EyeInterval - _eyeWork) : double.PositiveInfinity;
    public double RestLeftMs => RestKind < 0 ? double.PositiveInfinity : Math.Max(0, RestInterval - _restWork);
    /// <summary>What is on next: which kind it will be, and how long is left until it.</summary>
    public (int Kind, double WorkedMs) Next
    {
        get
        {
            // Despite its name, WorkedMs is time left. A tie goes to the rest break, and (-1, 0)
            // means no kind is on.
            double eye = EyeLeftMs, rest = RestLeftMs;
            if (double.IsInfinity(eye) && double.IsInfinity(rest)) return (-1, 0);
            return rest <= eye ? (RestKind, rest) : (Core.Kind.Eye, eye);
        }
    }

    public int    ShortsSinceLong => _shorts;
    public bool   Paused          => _pauseUntilV > 0 || _pauseDay != "";
    public bool   PausedUntilTomorrow => _pauseDay != "";
    /// <summary>
    /// Read against the virtual clock; a pause until tomorrow reports 0 here.
    /// </summary>
    public double PauseLeftMs     => _pauseUntilV > 0 ? Math.Max(0, _pauseUntilV - _v) : 0;
    public double ActiveTodayMs   => _active;
    public double StretchMs       => _stretch;
    public double LongestMs       => _longest;
    public bool   Busy            => Phase != Counting;

    /// <summary>
    /// Sensors turn the virtual clock into a wall-clock time.
    /// </summary>
    public DateTime Now => _sensors.Now(_v);

    /// <summary>The strictness that applies right now.</summary>
    public int StrictnessNow => Manual ? Strictness.Gentle : C(Kind).Strictness;

    /// <summary>Postpones left for a kind. -1 means as many as you like.</summary>
    public int PostponesLeft(int kind) => C(kind).Strictness switch
    {
        Strictness.Gentle => -1,
        Strictness.Firm   => Math.Max(0, Profile.FirmPostpones - _postpones[kind]),
        _                 => 0,
    };

    /// <summary>
    /// Counts by kind for today, read from Db once and then cached; rows with a kind outside 0 to 2
    /// are ignored.
    /// </summary>
    public Tally[] Today
    {
        get
        {
            if (_today != null) return _today;
            var t = new[] { new Tally(), new Tally(), new Tally() };
            foreach (var (_, kind, outcome, ms) in _db.CountsByDay(_day, _day))
                if (kind is >= 0 and < 3) t[kind].Add(outcome, ms);
            return _today = t;
        }
    }

    // ------------------------------------------------------------------ timing

    public void Tick()
    {
        // Real elapsed ms, clamped at 0. A gap over 15 s counts as sleep: idle is raised to at
        // least the gap and no work is added for it.
        long tick = Environment.TickCount64;
        double real = Math.Max(0, tick - _lastTick);
        _lastTick = tick;
        double dt = real;
        bool slept = real > 15000;

        _v += dt;
        // A full sensor read is taken only when something depends on it: a watched screen, a
        // heads-up, an active or fading hold, pending toasts, or a break due within 30 s.
        bool full = Watch || Phase == HeadsUp || Held != "" || _wasHeld || _toasts.Count > 0
                    || (Phase == Counting && Next.Kind >= 0 && Next.WorkedMs <= 30_000);
        var s = _sensors.Read(_v, full, Cfg.HoldMic || Cfg.HoldCamera, Phase == Break);
        // Last only takes full readings and break readings, so the payload does not show partial
        // data.
        if (full || Phase == Break) Last = s;
        double idle = s.IdleMs;
        if (slept) idle = Math.Max(idle, dt);

        // Locked time counts as idle, so five minutes locked gives an idle of at least 300,000 ms
        // and can complete natural breaks.
        _lockedMs = s.Locked ? _lockedMs + dt : 0;
        if (s.Locked) idle = Math.Max(idle, _lockedMs);

        var now = Now;
        // RollDay runs before Save so yesterday is closed out before today's state is written.
        RollDay(now);
        if (tick - _savedAt > 60_000) Save();

        // Without permission nothing counts, but _prevIdle stays current so input after a
        // permission change is detected correctly.
        if (!Allowed())          { _prevIdle = idle; return; }
        if (Paused)
        {
            // A timed pause ends on the virtual deadline and a day pause ends when the day
            // changes; Resume then zeroes both intervals.
            bool over = _pauseUntilV > 0 ? _v >= _pauseUntilV : _pauseDay != _day;
            if (over) Resume(); else { _prevIdle = idle; return; }
        }

        bool off = !InHours(now);
        // Crossing the edge of the working hours in either direction zeroes both intervals and
        // clears any hold. Leaving hours also drops a warning or automatic break.
        if (off != OffHours)
        {
            OffHours = off;
            if (off && Phase != Counting && !Manual) Phase = Counting;
            _eyeWork = _restWork = 0;
            Held = ""; _wasHeld = false;
            Changed?.Invoke();
        }
        // Outside hours only a manual break keeps running.
        if (off && (Phase != Break || !Manual)) { _prevIdle = idle; return; }

        // During a break no work accrues and no new break is chosen.
        if (Phase == Break) { BreakTick(real, dt, s); _prevIdle = idle; return; }

        // With AwaySec 30, an idle of 12,000 ms still counts as working, while 30,000 ms does not.
        if (!slept && idle < Cfg.AwaySec * 1000)
        {
            _active += dt; _stretch += dt;
            if (_stretch > _longest) _longest = _stretch;
            _eyeWork += dt; _restWork += dt;
            foreach (var r in Reminders) if (r.On) _remWork[r.Id] = _remWork.GetValueOrDefault(r.Id) + dt;
        }

        // Idle can only fall because of new input, which re-arms natural pauses for the next idle
        // spell.
        if (idle < _prevIdle) _natEye = _natRest = _natLong = false;
        _prevIdle = idle;

        if (Cfg.NaturalPauses) Natural(idle);

        string why = HoldReason(s);

        if (Phase == HeadsUp)
        {
            // A hold cancels an automatic warning. The Counting block below then runs in the same
            // Tick and records the hold.
            if (why != "" && !Manual) Phase = Counting;
            else { HeadsLeftMs -= dt; if (HeadsLeftMs <= 0) StartBreak(Kind); }
            if (Phase != HeadsUp) Changed?.Invoke();
        }
        if (Phase == Counting)
        {
            // When the break comes due while something holds it, the break is not started until
            // the hold clears and HoldGraceSec has passed. With a grace of 10 s the break begins
            // once 10,000 ms pass with no new hold. The Replace keeps the "a moment after" prefix
            // from stacking on each Tick.
            int due = DueKind();
            // Unknown sensor state does not start anything.
            if (due < 0)
            {
                SetHeld("");
                _wasHeld = false;
            }
            else if (s.Known)
            {
                if (why != "") { SetHeld(why); _wasHeld = true; _clearMs = 0; }
                else if (_wasHeld && (_clearMs += dt) < Cfg.HoldGraceSec * 1000)
                    SetHeld("a moment after " + Held.Replace("a moment after ", ""));
                else { _wasHeld = false; Held = ""; Begin(due); }
            }
        }

        // Reminders, the daily limit, wind-down and the weekly summary are checked on every Tick
        // that gets this far, including while a break is on.
        Daily(now, tick);

        // Toasts wait while something holds breaks off.
        if (s.Known && why == "" && Phase != Break)
            while (_toasts.Count > 0)
            {
                // All queued toasts are sent together once nothing holds.
                var (title, text) = _toasts.Dequeue();
                ToastsSent++; LastToast = $"{title}: {text}";
                Notify?.Invoke(title, text);
            }
    }

    private void SetHeld(string why)
    {
        // Changed fires only on a real change, not on every Tick.
        if (Held == why) return;
        Held = why;
        Changed?.Invoke();
    }

    /// <summary>Whether one of the things that makes taking a break the wrong moment is present.</summary>
    private string HoldReason(Reading s)
    {
        // The first enabled reason found wins, in this order, and "" means nothing holds.
        if (Cfg.HoldFullscreen && s.Fullscreen) return "a full-screen app";
        if (Cfg.HoldPresenting && s.Presenting) return "presentation mode";
        if (Cfg.HoldDnd        && s.Dnd)        return "do not disturb";
        if (Cfg.HoldMic        && s.Mic)        return "the microphone in use";
        if (Cfg.HoldCamera     && s.Camera)     return "the camera in use";
        return "";
    }

    /// <summary>Whether now falls on a working day and inside the working hours.</summary>
    private bool InHours(DateTime now)
    {
        if (!Cfg.HoursOn) return true;
        // Bit 0 is Monday and bit 6 is Sunday, so a Wednesday gives bit 2, which is mask 4.
        int mask = 1 << (((int)now.DayOfWeek + 6) % 7);
        if ((Cfg.Days & mask) == 0) return false;
        // With From 1320 and To 360, minute 1400 is inside and 720 is not. With From equal to To,
        // the second branch is always true.
        int m = now.Hour * 60 + now.Minute;
        // A window that ends before it starts runs overnight: 22:00 to 06:00 is one night's working.
        return Cfg.FromMin < Cfg.ToMin ? m >= Cfg.FromMin && m < Cfg.ToMin
                                       : m >= Cfg.FromMin || m < Cfg.ToMin;
    }

    /// <summary>The break that is due now, or -1. A rest break goes first once its interval
    /// has run.</summary>
    private int DueKind()
    {
        // The rest break always goes first once its interval has run.
        int rest = RestKind;
        if (rest >= 0 && _restWork >= RestInterval) return rest;
        // If the rest break is close enough, the eye rest waits for it.
        if (C(Core.Kind.Eye).On && _eyeWork >= EyeInterval)
            return rest >= 0 && RestInterval - _restWork < Math.Min(180_000, EyeInterval / 2)
                ? -1 : Core.Kind.Eye;
        return -1;
    }

    /// <summary>Idle long enough for a break counts as that break taken by itself.</summary>
    private void Natural(double idle)
    {
        // An eye break is logged as natural only if the eye warning was up or at least 20% of the
        // interval had been worked, which is 4 minutes of a 20 minute interval. In every case the
        // eye work restarts.
        var c = C(Core.Kind.Eye);
        if (c.On && !_natEye && idle >= Len(c))
        {
            _natEye = true;
            bool armed = Phase == HeadsUp && Kind == Core.Kind.Eye && !Manual;
            if (armed || _eyeWork >= 0.2 * EyeInterval) Log(Core.Kind.Eye, Outcome.Natural);
            _eyeWork = 0;
            if (armed) Phase = Counting;
            Changed?.Invoke();
        }
        int rest = RestKind;
        // A natural rest break counts toward the long-break cycle through Finished only when it is
        // logged. A shorter idle resets the work but not _shorts.
        if (rest >= 0 && !_natRest && idle >= Len(C(rest)))
        {
            _natRest = true;
            bool armed = Phase == HeadsUp && Kind == rest && !Manual;
            if (armed || _restWork >= 0.2 * RestInterval)
            {
                Log(rest, Outcome.Natural); Finished(rest, true);
            }
            else
            {
                // Too short to have tired you out: nothing is logged.
                _restWork = _eyeWork = 0; _stretch = 0;
            }
            if (armed) Phase = Counting;
            Changed?.Invoke();
        }

        var l = C(Core.Kind.Long);
        // Idle as long as a long break resets the short count even when the coming rest break is
        // short.
        if (l.On && !_natLong && idle >= Len(l)) { _natLong = true; _shorts = 0; }
    }

    // ------------------------------------------------------------------ breaks

    private void Begin(int kind)
    {
        Kind = kind;
        Manual = false;
        // A nonzero HeadsUpSec puts up a warning first, and Tick starts the break when the warning
        // runs out.
        if (C(kind).HeadsUpSec > 0)
        {
            Seq++;
            Phase = HeadsUp;
            HeadsLeftMs = C(kind).HeadsUpSec * 1000.0;
            Changed?.Invoke();
            return;
        }
        StartBreak(kind);
    }

    private void StartBreak(int kind, bool manual = false)
    {
        Seq++;
        Phase = Break;
        Kind = kind;
        Manual = manual;
        // Total and left start equal, so the screen can show progress as left over total.
        BreakTotalMs = BreakLeftMs = Len(C(kind));
        BreakBusy = false;
        _busyMs = _escMs = EscProgress = 0;
        NextTip();
        // Sound depends on Cfg.Sounds, and eye breaks also need SoundsEye.
        if (Cfg.Sounds && (kind != Core.Kind.Eye || Cfg.SoundsEye)) Sound?.Invoke(true);
        Changed?.Invoke();
    }

    /// <summary>The suggestion shown on a break, never the one just shown. Eye breaks only get
    /// the eye suggestions; other breaks get the others most of the time.</summary>
    public void NextTip()
    {
        // Queries Db on each call. Eye breaks only see group 0. Other breaks take the non-zero
        // groups three times in four when any are enabled.
        var all = _db.Suggestions().Where(t => t.On && (Kind != Core.Kind.Eye || t.Group == 0)).ToList();
        if (Kind != Core.Kind.Eye && all.Any(t => t.Group != 0) && _random.Next(4) != 0)
            all = all.Where(t => t.Group != 0).ToList();
        // The last tip is dropped only when another remains, so a single tip may repeat, and none
        // gives null.
        if (all.Count > 1 && Tip != null) all.RemoveAll(t => t.Id == Tip.Id);
        Tip = all.Count == 0 ? null : all[_random.Next(all.Count)];
    }

    private void BreakTick(double real, double dt, Reading s)
    {
        // Esc uses real time, while movement and the countdown use dt.
        _escMs = s.EscDown ? _escMs + real : 0;
        EscProgress = Math.Min(1, _escMs / EscHoldMs);
        if (_escMs >= EscHoldMs) { End(Outcome.Emergency); return; }

        bool moving = s.Moving && !s.Locked;
        if (moving != BreakBusy) { BreakBusy = moving; Changed?.Invoke(); }
        // Moving freezes the countdown, so a break only runs down while the user is still. Busy
        // time adds up over the whole break, and only the Card style ends on it.
        if (moving)
        {
            _busyMs += dt;
            if (C(Kind).Style == Look.Card && _busyMs >= WorkedThroughMs) End(Outcome.WorkedThrough);
        }
        else if ((BreakLeftMs -= dt) <= 0) End(Outcome.Taken);
    }

    private void End(int outcome)
    {
        // Kind and Manual are captured before the reset below clears them.
        int kind = Kind;
        // A given break is only logged when it is taken.
        bool given = Manual, was = Phase == Break;
        Phase = Counting; Manual = BreakBusy = false; EscProgress = 0;
        // Taken and Natural count as kept. Skipped and the other outcomes leave the stretch
        // running through Finished.
        if (!given || outcome == Outcome.Taken) { Log(kind, outcome); Finished(kind, Outcome.Kept(outcome)); }
        // The end sound plays only for a break that was on screen and was taken, not for a skipped
        // warning.
        if (was && outcome == Outcome.Taken && Cfg.Sounds && (kind != Core.Kind.Eye || Cfg.SoundsEye))
            Sound?.Invoke(false);
        Changed?.Invoke();
    }

    private void Finished(int kind, bool kept)
    {
        // Any finished break clears eye work. Rest breaks also clear rest work, a long break
        // restarts the short count, and a short one adds to it.
        _eyeWork = 0;
        if (kind == Core.Kind.Eye) return;
        _restWork = 0;
        _shorts = kind == Core.Kind.Long ? 0 : _shorts + 1;
        if (kept) _stretch = 0;
    }

    private void Log(int kind, int outcome)
    {
        _db.AddBreak(Now, kind, outcome, Profile.Name);
        // Clearing the cache makes Today re-read Db, so the new row shows.
        _today = null;
        Version++;
    }

    private void Toast(string title, string text) => _toasts.Enqueue((title, text));

    private void Daily(DateTime now, long tick)
    {
        foreach (var r in Reminders)
            if (r.On && _remWork.GetValueOrDefault(r.Id) >= Math.Max(1, r.IntervalMin) * 60_000.0)
            {
                _remWork[r.Id] = 0;
                Toast("Reminder", r.Text);
            }

        if (Cfg.LimitOn && !_limitDone && _active >= Cfg.LimitMin * 60_000.0)
        {
            _limitDone = true;
            Toast("Daily limit reached", $"You have been active for {Fmt.Span(_active)} today, the limit you set.");
        }

        int hhmm = now.Hour * 60 + now.Minute;
        // The wind-down window is the 60 minutes from WindDownMin, so 1080 means 18:00 to 18:59,
        // once a day.
        if (Cfg.WindDownOn && !_windDone && hhmm >= Cfg.WindDownMin && hhmm < Cfg.WindDownMin + 60)
        {
            _windDone = true;
            Toast("Time to wind down", $"It is {now:HH:mm}, the time you set for finishing up.");
        }

        // The weekly check runs at most once per real minute because it reads Db.
        if (tick - _minuteAt > 60_000) { _minuteAt = tick; WeeklySummary(now); }
    }

    /// <summary>Begins the given break now, or the rest break that is next. Returns why not,
    /// or null.</summary>
    public string? BreakNow(int kind = -1)
    {
        if (!Allowed()) return "Blink needs a licence.";
        if (Phase == Break) return "A break is already on screen.";
        // A manual break ends any pause. A kind outside 0 to 2 picks the coming rest break, or the
        // eye break when rest breaks are off.
        if (Paused) Resume();
        if (kind is < 0 or > 2) kind = RestKind >= 0 ? RestKind : Core.Kind.Eye;
        StartBreak(kind, manual: true);
        return null;
    }

    /// <summary>Begins the break being warned about, now.</summary>
    public bool StartNow()
    {
        if (Phase != HeadsUp) return false;
        // Started from a warning, the break stays non-manual, so the profile's strictness still
        // applies.
        StartBreak(Kind);
        return true;
    }

    public bool Postpone()
    {
        if (Phase == Counting) return false;
        int kind = Kind;
        // A manual break is just dismissed. Otherwise the work is set one push short of the
        // interval, so with a 20 minute interval and PostponeMin 5 the break is due again after 5
        // active minutes, and a push longer than the interval restarts it from 0. Gentle returns
        // -1 and so is never blocked.
        if (!Manual)
        {
            if (PostponesLeft(kind) == 0) return false;
            _postpones[kind]++;
            Log(kind, Outcome.Postponed);
            double push = Math.Max(1, Profile.PostponeMin) * 60_000.0;
            if (kind == Core.Kind.Eye) _eyeWork = Math.Max(0, EyeInterval - push);
            else _restWork = Math.Max(0, RestInterval - push);
        }
        Phase = Counting; Manual = false;
        Changed?.Invoke();
        return true;
    }

    /// <returns>0 done, 1 needs confirmation, 2 refused.</returns>
    public int Skip(bool confirmed)
    {
        // A manual break can always be skipped, and End logs nothing for it.
        if (Phase == Counting) return Refused;
        if (!Manual)
        {
            int strictness = C(Kind).Strictness;
            if (strictness == Strictness.Strict) return Refused;
            if (strictness == Strictness.Firm && !confirmed) return NeedsConfirm;
        }
        End(Outcome.Skipped);
        return Done;
    }

    /// <summary>Skips the break that is next, which also serves a warning.</summary>
    public int SkipNext(bool confirmed)
    {
        if (!Allowed()) return Refused;
        // During a warning or break this is the same as Skip. While counting, the upcoming break
        // is logged as skipped and its interval restarts without resetting the stretch.
        if (Phase != Counting) return Skip(confirmed);
        int kind = Next.Kind;
        if (kind < 0) return Refused;
        if (C(kind).Strictness == Strictness.Strict) return Refused;
        if (C(kind).Strictness == Strictness.Firm && !confirmed) return NeedsConfirm;
        Log(kind, Outcome.Skipped);
        Finished(kind, false);
        Held = ""; _wasHeld = false;
        Changed?.Invoke();
        return Done;
    }

    /// <returns>False when not allowed, or when a break that is not gentle is on screen.</returns>
    public bool Pause(int minutes)
    {
        if (!Allowed()) return false;
        // A non-gentle automatic break cannot be escaped by pausing. Any other break is ended as
        // skipped, and End logs it only when it is not manual.
        if (Phase == Break && !Manual && C(Kind).Strictness != Strictness.Gentle) return false;
        if (Phase == Break) End(Outcome.Skipped);
        Phase = Counting;
        // A positive minute count is timed on the virtual clock, and 0 or less pauses until the
        // day changes.
        _pauseUntilV = minutes > 0 ? _v + minutes * 60_000.0 : 0;
        _pauseDay = minutes > 0 ? "" : _day;   // no minutes: until the day turns over
        Held = ""; _wasHeld = false;
        Changed?.Invoke();
        return true;
    }

    public void Resume()
    {
        if (!Paused) return;
        _pauseUntilV = 0; _pauseDay = "";
        _eyeWork = _restWork = 0;          // the pause already did the break's job
        Changed?.Invoke();
    }

    /// <summary>Every way the screen can be shown stops at once, whatever was asking for it.</summary>
    public void ReleaseAll(string why)
    {
        // The stop is logged only when something was actually showing, paused or held; work
        // counters are left as they are.
        bool was = Phase != Counting || Paused || Held != "";
        Phase = Counting; Manual = BreakBusy = false;
        _pauseUntilV = 0; _pauseDay = "";
        Held = ""; _wasHeld = false;
        _toasts.Clear();
        if (was) LogStopped(why);
        Changed?.Invoke();
    }

    private static void LogStopped(string why) => Core.Log.Write("Timers, reminders and break screens stopped: " + why);

    // ------------------------------------------------------------------- db io

    private void RollDay(DateTime now)
    {
        // On a new day the previous day's totals are saved, then today's are loaded from Db if a
        // row exists, as after a restart. Daily postpones and once-a-day toasts also reset.
        string d = Fmt.Day(now);
        if (d == _day) return;
        if (_day != "") SaveDay();                       // close out yesterday
        _day = d;
        _active = _stretch = _longest = _savedActive = 0;
        if (_db.Days(d).TryGetValue(d, out var row))
        {
            _active = _savedActive = row.ActiveMs;
            _longest = row.LongestMs;
        }
        Array.Clear(_postpones);
        _windDone = _limitDone = false;
        _today = null;
        Version++;
    }

    private void SaveDay()
    {
        // Nothing is written for a day with no activity at all, and ms are truncated to whole
        // numbers.
        if (_day == "" || (_active == 0 && _savedActive == 0)) return;
        _db.SaveDay(_day, (long)_active, (long)_longest);
        _savedActive = _active;
    }

    public void Save()
    {
        // The stamp is set before saving, so a failed save is retried a minute later rather than
        // on every Tick.
        _savedAt = Environment.TickCount64;
        if (_day == "") return;
        try
        {
            SaveDay();
            // The pause is stored as wall-clock ms because the virtual clock starts over in a new
            // process.
            _db.SetState("engine", new Saved
            {
                Day = _day, EyeWork = _eyeWork, RestWork = _restWork, Stretch = _stretch,
                Shorts = _shorts, Postpones = [.._postpones],
                WindDone = _windDone, LimitDone = _limitDone,
                PauseUntilMs = _pauseUntilV > 0 ? Fmt.NowMs + (long)(_pauseUntilV - _v) : 0,
                PauseDay = _pauseDay,
                SavedAtMs = Fmt.NowMs,
            });
        }
        catch (Exception e) { Core.Log.Write("Save: " + e.Message); }
    }

    /// <summary>Picks up where the previous process left off, so quitting mid-interval resumes it.</summary>
    public void Restore()
    {
        // RollDay first, so _day is today and daily counters are only carried over from the same
        // day.
        RollDay(Now);
        var st = _db.GetState<Saved>("engine");
        if (st == null) return;
        // Being away longer than a break's length counts as having taken it, so that work is
        // dropped. With a 20 s eye break, 10 s away keeps eye work and 30 s does not. A negative
        // gap keeps nothing.
        long away = Fmt.NowMs - st.SavedAtMs;
        if (st.Day == _day)
        {
            Array.Copy(st.Postpones, _postpones, Math.Min(3, st.Postpones.Length));
            _windDone = st.WindDone; _limitDone = st.LimitDone; _shorts = st.Shorts;
        }
        // Work only carries over when the process was away for less than the break's length.
        if (away >= 0 && away < Len(C(Core.Kind.Eye))) _eyeWork = st.EyeWork;
        int rest = RestKind;
        if (away >= 0 && rest >= 0 && away < Len(C(rest)))
        {
            _restWork = st.RestWork;
            if (st.Day == _day) _stretch = st.Stretch;
        }
        // The saved wall-clock deadline is turned back into virtual time. An expired deadline or a
        // past day's pause is dropped.
        if (st.PauseUntilMs > Fmt.NowMs) _pauseUntilV = _v + (st.PauseUntilMs - Fmt.NowMs);
        if (st.PauseDay == _day) _pauseDay = st.PauseDay;
    }

    /// <summary>
    /// The ISO week-numbering year, "-W" and a two-digit ISO week, so weeks compare as plain
    /// strings.
    /// </summary>
    private static string WeekId(DateTime d) => $"{System.Globalization.ISOWeek.GetYear(d)}-W{System.Globalization.ISOWeek.GetWeekOfYear(d):00}";

    private void WeeklySummary(DateTime now)
    {
        string week = WeekId(now);
        // Summaries run once per ISO week change. On the first run, or with summaries off, the new
        // week is only recorded.
        string seen = _db.GetState<string>("summaryWeek") ?? "";
        if (seen == week) return;
        _db.SetState("summaryWeek", week);
        // The first time this is run it is only a week noted, not one summarised.
        if (seen == "" || !Cfg.WeeklySummary) return;

        // Monday to Sunday of last week.
        var monday = now.Date.AddDays(-(((int)now.DayOfWeek + 6) % 7) - 7);
        // On a Wednesday the offset is 2, so the date goes back 2 days to this Monday and then 7
        // more to last Monday. On a Sunday it is 6, and the result is still last week's Monday.
        string from = Fmt.Day(monday), to = Fmt.Day(monday.AddDays(6));
        var tally = new Tally();
        foreach (var (_, _, outcome, ms) in _db.CountsByDay(from, to)) tally.Add(outcome, ms);
        if (tally.Due == 0) return;
        // Days is read from the Monday on, and days after Sunday are cut by ordinal comparison of
        // the day strings.
        long active = _db.Days(from).Values.Where(d => string.CompareOrdinal(d.Day, to) <= 0).Sum(d => d.ActiveMs);
        Toast("Your week with Blink",
              $"Last week you kept {tally.Pct:0}% of your breaks ({tally.Kept} of {tally.Due}) across {Fmt.Span(active)} of active time." +
              (tally.Skipped > 0 ? $" {tally.Skipped} skipped." : " None skipped."));
    }

    // ------------------------------------------------------------------- payload for the screen

    public string State =>
        !Allowed()                       ? "locked" :
        Paused                           ? "paused" :
        OffHours && Phase != Break       ? "off-hours" :
        Phase == Break                   ? "break" :
        Phase == HeadsUp                 ? "headsup" :
        Held != ""                       ? "held" : "counting";

    /// <summary>
    /// Kind, look and strictness are empty while counting because there is no break to describe;
    /// the Keys arrays are indexed by the constants.
    /// </summary>
    public object Status()
    {
        var next = Next;
        var today = Today;
        return new
        {
            state       = State,
            phase       = Phase,
            kind        = Phase == Counting ? "" : Core.Kind.Keys[Kind],
            manual      = Manual,
            headsLeftMs = HeadsLeftMs,
            breakLeftMs = BreakLeftMs, breakTotalMs = BreakTotalMs, breakBusy = BreakBusy,
            escProgress = EscProgress, held = Held,
            offHours    = OffHours,
            paused      = Paused, pauseLeftMs = PauseLeftMs, pausedUntilTomorrow = PausedUntilTomorrow,
            profileName = Profile.Name,
            look        = Phase == Counting ? "" : Look.Keys[C(Kind).Style],
            strictness  = Phase == Counting ? "" : Strictness.Names[StrictnessNow],
            eyeWorkMs   = _eyeWork, restWorkMs = _restWork, shorts = _shorts,
            restKind    = RestKind < 0 ? "" : Core.Kind.Keys[RestKind],
            nextKind    = next.Kind < 0 ? "" : Core.Kind.Keys[next.Kind], nextWorkedMs = next.WorkedMs,
            activeMs    = _active, stretchMs = _stretch, longestStretchMs = _longest,
            postponesUsed = _postpones.ToArray(),
            postponesLeft = new[] { PostponesLeft(Core.Kind.Eye), PostponesLeft(Core.Kind.Short), PostponesLeft(Core.Kind.Long) },
            today       = today.Select(t => new { taken = t.Taken, natural = t.Natural, skipped = t.Skipped, postponed = t.Postponed }),
            tip         = Tip?.Text ?? "",
            toastCount  = ToastsSent, lastToast = LastToast, pendingToasts = _toasts.Count,
            seq = Seq,
            now = Now.ToString("yyyy-MM-dd HH:mm:ss"),
            day = _day,
            sensors = new
            {
                idleMs = Last.IdleMs, moving = Last.Moving, locked = Last.Locked,
                fullscreen = Last.Fullscreen, presenting = Last.Presenting, dnd = Last.Dnd,
                mic = Last.Mic, camera = Last.Camera,
            },
            scale = 1.0,
        };
    }

    /// <summary>
    /// The snapshot Save writes and Restore reads under the "engine" key.
    /// </summary>
    private sealed class Saved
    {
        public string Day { get; set; } = "";
        public double EyeWork { get; set; }
        public double RestWork { get; set; }
        public double Stretch { get; set; }
        public int Shorts { get; set; }
        public int[] Postpones { get; set; } = new int[3];
        public bool WindDone { get; set; }
        public bool LimitDone { get; set; }
        public string PauseDay { get; set; } = "";
        public long PauseUntilMs { get; set; }
        public long SavedAtMs { get; set; }
    }
}

/// <summary>Kind of break, with the names the prompt shows.</summary>
public static class Kind
{
    /// <summary>
    /// These values index Profile.Breaks, the postpone counts, the Tally arrays and the name arrays
    /// below, which must stay in the same order.
    /// </summary>
    public const int Eye = 0, Short = 1, Long = 2;

    public static readonly string[] Names = ["Eye rest", "Short break", "Long break"];
    public static readonly string[] Lower = ["eye rest", "short break", "long break"];
    public static readonly string[] Keys  = ["eye", "short", "long"];
}

/// <summary>
/// Break styles; only Card ends a break after WorkedThroughMs of movement.
/// </summary>
public static class Look     { public const int Card = 0, Overlay = 1, Full = 2; public static readonly string[] Names = ["Corner card", "Dimmed overlay", "Full break screen"]; public static readonly string[] Keys = ["card", "overlay", "full"]; }
/// <summary>
/// Gentle allows unlimited postpones and skips, Firm limits postpones and needs a confirmed skip,
/// and Strict allows neither.
/// </summary>
public static class Strictness { public const int Gentle = 0, Firm = 1, Strict = 2; public static readonly string[] Names = ["Gentle", "Firm", "Strict"]; }
public static class Outcome
{
    /// <summary>
    /// Names below is indexed by these values.
    /// </summary>
    public const int Taken = 0, Natural = 1, Skipped = 2, Postponed = 3, Emergency = 4, WorkedThrough = 5;
    /// <summary>
    /// Kept outcomes reset the stretch in Finished, and Postponed counts as neither kept nor
    /// missed.
    /// </summary>
    public static bool Kept(int outcome) => outcome is Taken or Natural;
    public static bool Missed(int outcome) => outcome is Skipped or Emergency or WorkedThrough;
    public static readonly string[] Names = ["Taken", "Natural pause", "Skipped", "Postponed", "Closed with Esc", "Worked through"];
}
