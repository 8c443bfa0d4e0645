namespace BriroVex;

/// <summary>
/// Switches the menu bindings between gamepad and keyboard form by substituting byte runs in place,
/// so the file size never changes.
/// </summary>
internal static class InputProfile
{
    // Byte runs that differ between the gamepad and the keyboard form of the bindings.
    private static readonly (byte[] Gamepad, byte[] Keyboard)[] Swaps =
        new (string Gamepad, string Keyboard)[] {
            ("07000000546573744D6500", "0700000045736361706500"),
            ("2113BD000000000000",                                "212BB0000000000000"),
            ("2123BD000000000000",                                "21B04A000000000000"),
            ("2124BD000000000000",                                "21E744000000000000"),
            ("2119BD0000000000001B11330000000000001DFFFFFFFF",    "21A7520000000000001B11330000000000001DFFFFFFFF"),
            ("211EBD0000000000001B113300000000000026",            "21D9950000000000001B113300000000000026"),
            ("2119BD000000000000161B0F3300000000000028",          "21A752000000000000161B0F3300000000000028"),
            ("211EBD000000000000161B0F3300000000000027",          "21D995000000000000161B0F3300000000000027"),
        }.Select(p => (Convert.FromHexString(p.Gamepad), Convert.FromHexString(p.Keyboard))).ToArray();

    // A run followed by this tail is a stock binding, which switching to the gamepad leaves alone.
    private static readonly byte[] StockEnterTail = Convert.FromHexString("1616180D00812D01DB29");

    // In-place byte substitutions; both runs of a pair have the same length, so offsets hold.
    private static void Swap(byte[] data, byte[] from, byte[] to, bool keepStock)
    {
        // The scan resumes past each match, whether it was replaced or skipped. A written run is
        // never scanned again, and the loop ends once no match remains.
        for (int pos = 0; ;)
        {
            int at = data.AsSpan(pos).IndexOf(from);
            if (at < 0) break;
            pos += at;
            // The match guarantees pos + from.Length stays within data, so the tail slice may be
            // empty but never out of range.
            if (keepStock && data.AsSpan(pos + from.Length).StartsWith(StockEnterTail))
            {
                pos += from.Length;
                continue;
            }
            Buffer.BlockCopy(to, 0, data, pos, to.Length);
            pos += from.Length;
        }
    }

    internal static void ToKeyboard(byte[] data)
    {
        // Each pair is applied across the whole buffer before the next one.
        foreach (var (gamepad, keyboard) in Swaps)
            Swap(data, gamepad, keyboard, keepStock: false);
    }

    internal static void ToGamepad(byte[] data)
    {
        // The keyboard runs are searched for here. A run followed by the stock tail stays
        // keyboard.
        foreach (var (gamepad, keyboard) in Swaps)
            Swap(data, keyboard, gamepad, keepStock: true);
    }

    // The first run is only present in the gamepad form.
    internal static bool IsGamepad(byte[] data) => data.AsSpan().IndexOf(Swaps[0].Gamepad) >= 0;

    // The package GUID's offset, past the header's variable-length folder name.
    private static int GuidOffset(byte[] package)
    {
        // A negative size counts two-byte characters. For example, -5 gives 16 + 10 + 4 + 28 + 16
        // = 74, and 6 gives 16 + 6 + 48 = 70.
        int nameSize = BitConverter.ToInt32(package, 12);
        return 16 + (nameSize < 0 ? -nameSize * 2 : nameSize) + 4 + 28 + 16;
    }

    /// <summary>
    /// Only package is written. Each array's offset comes from its own header, and a buffer too
    /// short for 16 bytes at that offset throws.
    /// </summary>
    internal static void CopyGuid(byte[] from, byte[] package) =>
        from.AsSpan(GuidOffset(from), 16).CopyTo(package.AsSpan(GuidOffset(package)));
}
