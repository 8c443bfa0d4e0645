namespace BriroVex;

/// <summary>
/// Turns successive polls of a gamepad into the navigation events a settings menu wants:
/// one event for every button *press* (on the rising edge, not while held) and, for the D-pad and
/// sticks, one event per deflection that repeats while the deflection is held.
///
/// Auto-repeat starts after 450 ms, then fires every 150 ms.
/// </summary>
internal sealed class PadMapper
{
    const int RepeatDelay = 450;   // ms before auto-repeat kicks in
    const int RepeatEvery = 150;

    /// <summary>
    /// Starts all-released, so a button already down at the first Step counts as a press.
    /// </summary>
    PadState last;
    int heldFor;

    internal List<PadAction> Step(PadState now, int elapsedMilliseconds)
    {
        var events = new List<PadAction>();

        // Buttons: report the instant they go down, never while they stay down.
        if (now.A && !last.A) events.Add(PadAction.Accept);
        if (now.B && !last.B) events.Add(PadAction.Back);
        if (now.Lb && !last.Lb) events.Add(PadAction.PagePrevious);
        if (now.Rb && !last.Rb) events.Add(PadAction.PageNext);

        // Only one direction counts at a time. On a diagonal, Up wins over Down, then Left, then
        // Right.
        PadAction? direction = now switch
        {
            { Up: true } => PadAction.Previous,
            { Down: true } => PadAction.Next,
            { Left: true } => PadAction.Left,
            { Right: true } => PadAction.Right,
            _ => null
        };
        PadAction? previousDirection = last switch
        {
            { Up: true } => PadAction.Previous,
            { Down: true } => PadAction.Next,
            { Left: true } => PadAction.Left,
            { Right: true } => PadAction.Right,
            _ => null
        };

        // Releasing also counts as a change: heldFor resets and nothing fires.
        if (direction != previousDirection)
        {
            // A new direction: one immediate event, then wait out the repeat delay.
            heldFor = 0;
            if (direction is { } d) events.Add(d);
        }
        else if (direction is { } held)
        {
            var before = heldFor;
            // Example with 100 ms polls: repeats fire at 500, 600, 800 and 900 ms, on crossing
            // 450, 600, 750 and 900. A long poll that spans several intervals still yields only
            // one event.
            heldFor += elapsedMilliseconds;
            // Fire on crossing the delay, then whenever another repeat interval is entered.
            if (heldFor >= RepeatDelay &&
                (before < RepeatDelay || (heldFor - RepeatDelay) / RepeatEvery != (before - RepeatDelay) / RepeatEvery))
                events.Add(held);
        }

        last = now;
        return events;
    }
}
