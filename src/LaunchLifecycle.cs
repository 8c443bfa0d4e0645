/*
 * Tracks whether a launch is in progress. Begin opens a 30-second window for the game to appear,
 * and Observe ends that window once the game is seen or the deadline passes. Busy stays true while
 * the game runs or the window is open.
 */
namespace BriroVex;

internal sealed class LaunchLifecycle
{
    private DateTime deadline;
    private bool pending;
    internal bool Busy { get; private set; }

    internal void Begin(DateTime now)
    {
        pending = true;
        deadline = now.AddSeconds(30);
        Busy = true;
    }

    internal void Failed()
    {
        pending = false;
        Busy = false;
    }

    internal bool Observe(bool gameRunning, DateTime now)
    {
        if (gameRunning)
        {
            pending = false;
        }
        if (pending && now >= deadline)
        {
            pending = false;
        }
        Busy = gameRunning || pending;
        return Busy;
    }
}
