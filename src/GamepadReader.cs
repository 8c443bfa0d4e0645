/*
 * Reads one gamepad into a PadState in one of two ways. On Windows each Read call asks XInput
 * about slots 0 to 3. On Linux the constructor starts a background thread that decodes 8-byte
 * joystick events into a shared field, and Read only returns that field. Dispose only sets the
 * stop flag, and the thread checks it between reads.
 */
using System.Runtime.InteropServices;

namespace BriroVex;

/// <summary>
/// Polls the first available gamepad into a <see cref="PadState"/>.
///
/// Windows asks XInput (xinput1_4.dll ships with Windows); Linux reads the kernel joystick
/// interface /dev/input/js*, whose events are folded into the same state on a background thread.
/// Other platforms, a missing controller and any read failure all read as idle.
/// </summary>
internal sealed class GamepadReader : IDisposable
{
    /// <summary>
    /// A stick axis is a signed 16-bit value, so this needs a bit under half deflection before it
    /// counts as a direction.
    /// </summary>
    const int StickThreshold = 16000;

    readonly Thread? linuxThread;
    /// <summary>
    /// Volatile so the reader thread sees Dispose's write while it loops.
    /// </summary>
    volatile bool stop;
    PadState linuxState;

    internal GamepadReader()
    {
        if (!OperatingSystem.IsLinux()) return;
        linuxThread = new Thread(ReadLinux) { IsBackground = true, Name = "gamepad" };
        linuxThread.Start();
    }

    internal PadState Read() => OperatingSystem.IsWindows() ? ReadXInput() : linuxState;

    public void Dispose() => stop = true;

    static PadState ReadXInput()
    {
        try
        {
            for (uint index = 0; index < 4; index++)
            {
                // A nonzero result means nothing is connected at this slot, so the next one is
                // tried.
                if (XInputGetState(index, out var state) != 0) continue;
                bool B(int mask) => (state.Buttons & mask) != 0;
                return new PadState(
                    B(0x0001) || state.LeftY > StickThreshold,   // up
                    B(0x0002) || state.LeftY < -StickThreshold,  // down
                    B(0x0004) || state.LeftX < -StickThreshold,  // left
                    B(0x0008) || state.LeftX > StickThreshold,   // right
                    B(0x1000),                                   // A
                    B(0x2000),                                   // B
                    B(0x0100),                                   // left shoulder
                    B(0x0200));                                  // right shoulder
            }
        }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
        // Reached when no slot answered or the XInput library or entry point is missing.
        return default;
    }

    void ReadLinux()
    {
        while (!stop)
        {
            try
            {
                var device = Directory.Exists("/dev/input")
                    ? Directory.GetFiles("/dev/input", "js*").FirstOrDefault()
                    : null;
                // With no js device present, the thread waits 3 s and scans again.
                if (device is null) { Thread.Sleep(3000); continue; }

                using var stream = new FileStream(device, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                var frame = new byte[8];
                // Indexed by the event's byte-sized axis number, so 256 entries cover every axis.
                // The array is recreated on each reopen, which resets it.
                var axes = new short[256];
                // A short read, such as an unplugged device, ends this loop.
                while (!stop && stream.Read(frame, 0, 8) == 8)
                {
                    var value = BitConverter.ToInt16(frame, 4);
                    // Masking off the 0x80 init flag makes the device's initial-state events
                    // update the state like live ones.
                    var type = frame[6] & 0x7f;
                    var number = frame[7];
                    var state = linuxState;
                    if (type == 0x01)
                    {
                        var down = value != 0;
                        state = number switch
                        {
                            0 => state with { A = down },
                            1 => state with { B = down },
                            4 => state with { Lb = down },
                            5 => state with { Rb = down },
                            _ => state
                        };
                    }
                    else if (type == 0x02)
                    {
                        // left stick and D-pad axes: negative is up / left; either one held holds the direction
                        axes[number] = value;
                        // For example, axis 1 at -20000 and axis 7 at 0 gives a minimum of -20000
                        // below -16000, so Up is set, while the maximum of 0 leaves Down clear.
                        if (number is 0x01 or 0x07) { state = state with { Up = Math.Min(axes[1], axes[7]) < -StickThreshold, Down = Math.Max(axes[1], axes[7]) > StickThreshold }; }
                        if (number is 0x00 or 0x06) { state = state with { Left = Math.Min(axes[0], axes[6]) < -StickThreshold, Right = Math.Max(axes[0], axes[6]) > StickThreshold }; }
                    }
                    linuxState = state;
                }
                // Once the stream stops delivering frames, the pad reads as idle until a device is
                // reopened.
                linuxState = default;
            }
            catch (Exception)
            {
                // Any failure reads as idle, then waits 3 s before retrying.
                linuxState = default;
                Thread.Sleep(3000);
            }
        }
    }

    [DllImport("xinput1_4.dll")]
    private static extern uint XInputGetState(uint index, out XInputState state);

    /// <summary>
    /// Field order matches XInput's state layout, a packet number followed by the gamepad fields.
    /// </summary>
    private struct XInputState
    {
        public uint Packet;
        public ushort Buttons;
        public byte LeftTrigger;
        public byte RightTrigger;
        public short LeftX;
        public short LeftY;
        public short RightX;
        public short RightY;
    }
}
