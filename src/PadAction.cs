namespace BriroVex;

/// <summary>
/// The navigation events PadMapper raises: focus moves, a press, a step back and a page change.
/// </summary>
internal enum PadAction
{
    Previous,
    Next,
    Left,
    Right,
    Accept,
    Back,
    PagePrevious,
    PageNext,
}
