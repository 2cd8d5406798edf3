using System.Reflection;
using System.Windows.Controls;
using Blink.Core;

namespace Blink.Ui;

/// <summary>What a page is told on each refresh: the Engine's data Version and the time now, in ms.</summary>
public sealed record LiveData(long Version, long Now);

/// <summary>One page of the main window.</summary>
public abstract class PageBase : UserControl
{
    /// <summary>
    /// The latest Load per call site (the done delegate's method), so a slow earlier load that finishes after a
    /// later one from the same place is dropped instead of drawing old data over new. UI thread only.
    /// </summary>
    readonly Dictionary<MethodInfo, long> _loads = [];
    long _loadSeq;

    /// <summary>The page's name in the side list.</summary>
    public abstract string Title { get; }

    /// <summary>Called each time the page is brought on screen.</summary>
    public virtual void Shown() { }

    /// <summary>Called on every refresh while the page is on screen.</summary>
    public virtual void Update(LiveData d) { }

    /// <summary>
    /// Runs work on the thread pool and hands its result to done on the UI thread. An exception in either is
    /// written to the log and the page simply keeps what it showed. Call from the UI thread.
    /// </summary>
    protected void Load<T>(Func<T> work, Action<T> done)
    {
        var seq = ++_loadSeq;
        var site = done.Method;
        _loads[site] = seq;
        var dispatcher = Dispatcher;
        var page = GetType().Name;
        Task.Run(() =>
        {
            T result;
            try { result = work(); }
            catch (Exception e) { Log.Write($"{page}: loading failed: {e}"); return; }
            dispatcher.InvokeAsync(() =>
            {
                if (_loads.TryGetValue(site, out var latest) && latest != seq) return;
                try { done(result); }
                catch (Exception e) { Log.Write($"{page}: showing what was loaded failed: {e}"); }
            });
        });
    }
}
