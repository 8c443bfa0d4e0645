namespace BriroVex;

/// <summary>
/// One snapshot of the pad buttons the launcher acts on.
/// </summary>
internal readonly record struct PadState(bool Up, bool Down, bool Left, bool Right, bool A, bool B, bool Lb, bool Rb);
