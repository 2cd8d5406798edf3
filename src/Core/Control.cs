using System.IO;
using System.Text.Json;
using System.Threading;

namespace Blink.Core;

// The command conduit between Blink's two hosts. Every invocation of the executable talks to the running instance through
// here.
//
// It is made of three parts:
//
//   - an EVENT is the doorbell. The sender sets it; the one listener wakes.
//   - a QUEUE is Paths.CommandDir: one <id>.json per command, written under a temp name and renamed into place. The
//     listener claims a command by deleting it. Commands are taken oldest first, by creation time.
//   - a REPLY is one <id>.out per command in the same folder, and the sender polls for it and deletes it.
public static class Control
{
    static string EventName => Paths.Kernel("Command");

    // ---- Daemon side ----------------------------------------------------------------------------------------------

    // The doorbell. AutoReset: each ring wakes exactly one waiter.
    public static EventWaitHandle Listen()
        => new(false, EventResetMode.AutoReset, EventName);

    // ---- Client side ----------------------------------------------------------------------------------------------

    // Send one command and wait for its reply. Null when no listener is present at all: the doorbell's existence is the
    // liveness signal.
    public static Reply? Send(Command command, int timeoutMs = 15000)
    {
        // TryOpenExisting only opens; it never creates the event, so a client cannot make a
        // doorbell that nobody listens to.
        if (!EventWaitHandle.TryOpenExisting(EventName, out var bell)) return null;

        using (bell)
        {
            Directory.CreateDirectory(Paths.CommandDir);

            // The id pairs a command with its reply; "N" gives 32 hex digits, a plain file name.
            var id = Guid.NewGuid().ToString("N");
            var file = Path.Combine(Paths.CommandDir, id + ".json");
            var replyFile = Path.Combine(Paths.CommandDir, id + ".out");

            // Write under a temp name the listener does not claim, then rename into place: a half-written file is
            // never visible under a .json name.
            File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(command));
            File.Move(file + ".tmp", file);

            // Ring only after the rename, so the woken listener always finds the finished file.
            bell.Set();

            // Polls in 50 ms steps: the default 15000 ms gives at most 300 passes.
            for (var waited = 0; waited < timeoutMs; waited += 50)
            {
                if (File.Exists(replyFile))
                {
                    try
                    {
                        // Take the reply before deleting it.
                        var reply = JsonSerializer.Deserialize<Reply>(File.ReadAllText(replyFile))!;
                        File.Delete(replyFile);
                        return reply;
                    }
                    catch (IOException)
                    {
                        // Raced the listener's write; the next pass reads it whole.
                    }
                }

                Thread.Sleep(50);
            }

            // No answer: withdraw the command, so a live listener never runs it after its sender has been told it
            // failed, then say so.
            try { File.Delete(file); } catch { }
            return new Reply { Ok = false, Message = "Blink did not answer." };
        }
    }

    // ---- Listener side --------------------------------------------------------------------------------------------

    // Take every queued command, oldest first, claiming each by deleting its file.
    public static List<(string Id, Command Command)> Take()
    {
        var found = new List<(string, Command)>();
        // No folder yet means no sender has ever queued a command, so there is nothing to take.
        if (!Directory.Exists(Paths.CommandDir)) return found;

        // Oldest first, so commands run in the order they were sent.
        foreach (var file in Directory.GetFiles(Paths.CommandDir, "*.json").OrderBy(File.GetCreationTimeUtc))
        {
            try
            {
                // Read before deleting: once deleted, the command is claimed, and a sender that
                // timed out may already have withdrawn its file, which surfaces here as an
                // IOException.
                var command = JsonSerializer.Deserialize<Command>(File.ReadAllText(file));
                File.Delete(file);
                // A file that parses to JSON null is claimed but yields no command, so it is never
                // answered and its sender times out.
                if (command != null) found.Add((Path.GetFileNameWithoutExtension(file), command));
            }
            catch (Exception e) when (e is IOException or JsonException)
            {
                // An unreadable one is dropped rather than left to poison every later pass.
                try { File.Delete(file); } catch { }
            }
        }

        return found;
    }

    // Answer a command once, written under a temp name and renamed into place.
    public static void Answer(string id, Reply reply)
    {
        // The reply name matches the one the sender polls for; the .tmp suffix keeps the
        // half-written reply out of File.Exists on that name.
        var file = Path.Combine(Paths.CommandDir, id + ".out");
        File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(reply, new JsonSerializerOptions { WriteIndented = true }));
        // Overwrite is allowed so a leftover reply from an earlier pass with the same id does not
        // make the rename throw.
        File.Move(file + ".tmp", file, true);
    }
}
