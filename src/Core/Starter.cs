namespace Blink.Core;

/// <summary>
/// A fresh installation's database: three profiles to choose between, a batch of
/// suggestions across all three kinds, and the water and posture reminders, which
/// start switched off.
///
/// The three profiles here are a demonstration, not what someone will work with;
/// most people will build their own and delete these. The numbers are deliberately
/// varied so that switching between them in Settings, or picking one on the setup
/// page, shows that a profile really does change behaviour: one asks for frequent
/// breaks, and one for rarer, longer ones that only warn.
/// </summary>
public static class Starter
{
    /// <summary>
    /// Group takes one of the Kind values, which decides whether a text is offered for eye rests
    /// (Eye) or for the longer breaks (Short and Long). Entries are saved in the order listed here.
    /// </summary>
    static readonly (int Group, string Art, string Text)[] Suggestions =
    {
        // far
        (Kind.Eye, "far", "Look at something far away, across the room or out of a window, until the timer ends."),
        (Kind.Eye, "far", "Find the most distant thing you can see and let your eyes rest on it."),
        // blink
        (Kind.Eye, "blink", "Blink slowly ten times, closing your eyes fully each time."),
        (Kind.Eye, "blink", "Close your eyes and keep them closed until the timer ends."),
        (Kind.Eye, "palm", "Rub your palms together until they are warm, then cup them lightly over your closed eyes."),
        // roll
        (Kind.Eye, "roll", "Without moving your head, look slowly up, down, left and right."),
        (Kind.Eye, "roll", "Trace a slow, wide circle with your eyes, once each way."),
        // extras
        (Kind.Eye, "far", "Look out of the nearest window and pick out three things you had not noticed before."),
        (Kind.Eye, "near", "Hold a finger a hand's length away. Look at it, then at something far away, and back, a few times."),
        (Kind.Eye, "blink", "Let your eyes go soft and unfocused for a moment, then blink a few times."),
        (Kind.Eye, "far", "Turn away from the screen and look at the far corner of the room."),
        (Kind.Eye, "palm", "Close your eyes and let your face, jaw and forehead relax."),
        // stand
        (Kind.Short, "stand", "Stand up and reach both arms overhead, as tall as is comfortable."),
        (Kind.Short, "neck", "Let your head tip gently towards one shoulder, pause, then towards the other."),
        (Kind.Short, "neck", "Lower your chin slowly towards your chest, then lift it again."),
        (Kind.Short, "shoulders", "Roll your shoulders slowly backwards five times, then forwards five times."),
        (Kind.Short, "shoulders", "Lift your shoulders towards your ears, hold for a moment, and let them drop."),
        (Kind.Short, "wrist", "Stretch your fingers wide, then make a loose fist. Repeat a few times."),
        (Kind.Short, "wrist", "Circle your wrists slowly, a few times each way."),
        // walk
        (Kind.Short, "walk", "Walk to another room and back."),
        (Kind.Short, "walk", "Take a short walk. If you can, step outside for a minute."),
        (Kind.Short, "water", "Fetch a glass of water and drink it away from the desk."),
        (Kind.Short, "stand", "Stand up, clasp your hands behind your back and gently open your chest."),
        (Kind.Short, "stand", "Stand and rise slowly onto your toes, then lower again, ten times."),
        // posture
        (Kind.Short, "posture", "Sit back, put both feet flat on the floor and let your shoulders settle."),
        (Kind.Short, "posture", "Check how you are sitting: screen at eye level, back supported, shoulders loose."),
        (Kind.Short, "walk", "Climb a flight of stairs, or walk the length of the corridor."),
        (Kind.Short, "stand", "Stand, reach one arm overhead and lean gently to the side. Change sides."),
        (Kind.Short, "water", "Top up your water and take a few slow sips."),
        (Kind.Short, "wrist", "Shake your hands out loosely for a few seconds."),
        // breathe
        (Kind.Long, "breathe", "Breathe in slowly for four counts, and out for six. Repeat until the timer ends."),
        (Kind.Long, "breathe", "Box breathing: in for four, hold for four, out for four, hold for four."),
        (Kind.Long, "breathe", "Take five slow breaths, each a little deeper than the last."),
        (Kind.Long, "breathe", "Breathe in through your nose, and let the breath out slowly as if through a straw."),
        (Kind.Long, "breathe", "Rest a hand on your stomach and feel it rise and fall for a few breaths."),
        (Kind.Long, "breathe", "Follow the circle: breathe in as it grows, out as it shrinks."),
        (Kind.Long, "breathe", "Take one long, slow breath in, and sigh it out. Twice more."),
        (Kind.Long, "breathe", "Sit back, drop your shoulders, and count ten unhurried breaths."),
    };

    /// <summary>
    /// Three profiles with marked contrasts, so that choosing one is recognisably
    /// choosing another. Normal is the shipped schedule. Deadline asks often: a short
    /// stretch every half hour, a longer one after an hour and a quarter, and a ten
    /// minute break every fourth one. Relaxed is the other way: longer twenty second
    /// breaks, and a seven minute break or a twenty minute rest that only warn.
    /// </summary>
    public static List<Profile> Profiles()
    {
        // Normal sets nothing beyond its name, so it carries whatever Profile's defaults are;
        // changing those defaults changes this profile too.
        var normal = new Profile { Name = "Normal" };

        var deadline = new Profile { Name = "Deadline", LongAfter = 4 };
        // Each slot is replaced with a fresh BreakCfg, so any field not set here takes BreakCfg's
        // defaults, not Normal's values.
        deadline.Breaks[Kind.Eye] = new BreakCfg { IntervalMin = 30, LengthSec = 20, Style = Look.Overlay };
        // 75 minutes is the hour and a quarter; 180 seconds is three minutes.
        deadline.Breaks[Kind.Short] = new BreakCfg { IntervalMin = 75, LengthSec = 180, Style = Look.Overlay, HeadsUpSec = 30 };
        // No IntervalMin is set; how often this break comes is left to LongAfter = 4 on the
        // profile. 600 seconds is ten minutes.
        deadline.Breaks[Kind.Long] = new BreakCfg { LengthSec = 600, Style = Look.Full, HeadsUpSec = 30 };

        // LongAfter = 2 against Deadline's 4, so the contrast carries through to the third break
        // as well.
        var relaxed = new Profile { Name = "Relaxed", LongAfter = 2 };
        // Thirty seconds per short break, against Deadline's twenty.
        relaxed.Breaks[Kind.Eye] = new BreakCfg { IntervalMin = 20, LengthSec = 30, Style = Look.Overlay };
        // 420 seconds is seven minutes; Strictness.Gentle on this and the next break is what makes
        // them only warn.
        relaxed.Breaks[Kind.Short] = new BreakCfg { IntervalMin = 40, LengthSec = 420, Style = Look.Full,
                                            Strictness = Strictness.Gentle, HeadsUpSec = 30 };
        // 1200 seconds is the twenty minute rest.
        relaxed.Breaks[Kind.Long] = new BreakCfg { LengthSec = 1200, Style = Look.Full,
                                            Strictness = Strictness.Gentle, HeadsUpSec = 30 };

        // Normal first, then Deadline, then Relaxed; Seed saves them in this order.
        return new List<Profile> { normal, deadline, relaxed };
    }

    /// <summary>
    /// Writes everything a new installation starts with: profiles first, then suggestions, then
    /// reminders.
    /// </summary>
    public static void Seed(Db db)
    {
        foreach (var p in Profiles()) db.SaveProfile(p);
        foreach (var (group, art, text) in Suggestions)
            db.SaveSuggestion(new Suggestion { Group = group, Art = art, Text = text });
        // Both reminders are stored switched off, water hourly and posture every 45 minutes, so
        // neither appears until the user turns it on.
        db.SaveReminder(new Reminder { Text = "Drink some water.", IntervalMin = 60, On = false });
        db.SaveReminder(new Reminder { Text = "Check your posture: feet flat, shoulders loose.", IntervalMin = 45, On = false });
    }
}
