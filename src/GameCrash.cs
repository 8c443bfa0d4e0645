using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BriroVex;

/// <summary>
///     Tells a crash inside the game from a normal exit, by the game's crash dumps and its log.
/// </summary>
internal static class GameCrash
{
    /// <summary>
    ///     Lines of context taken from the end of the log.
    /// </summary>
    private const int TailLines = 150;

    /// <summary>
    ///     Log lines that announce a crash.
    /// </summary>
    private static readonly string[] FatalMarks = ["Critical:", "Assertion failed", "Fatal error"];

    /// <summary>
    ///     The newest crash after <paramref name="since" />, or null when the newest log reads as a normal exit.
    ///     <paramref name="seen" /> advances to whatever newer evidence is found, exit or not, so it is examined once.
    /// </summary>
    internal static Report Find(string gameDir, System.DateTime since, out System.DateTime seen)
    {
        // seen starts at since, so when nothing newer is found the caller's mark stays where it
        // was.
        seen = since;
        var logs = Path.Combine(gameDir, "GearGame", "Logs");
        if (!Directory.Exists(logs))
        {
            return null;
        }

        // Dumps written up to since belong to runs already examined. Only the newest later dump is
        // used.
        var dump = new DirectoryInfo(logs).EnumerateFiles("*.dmp")
            .Where(f => f.LastWriteTimeUtc > since)
            .OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault();
        var logInfo = new FileInfo(Path.Combine(logs, "Launch.log"));
        string fatal = null;
        var tail = "";
        // An older log is not read, so fatal stays null and tail stays empty.
        if (logInfo.Exists && logInfo.LastWriteTimeUtc > since)
        {
            (fatal, tail) = ReadLog(logInfo.FullName);
        }
        // seen advances to the newest of the dump and log times even when the log reads as a
        // normal exit. This keeps the same files from being reported again.
        if (dump != null && dump.LastWriteTimeUtc > seen)
        {
            seen = dump.LastWriteTimeUtc;
        }
        if (logInfo.Exists && logInfo.LastWriteTimeUtc > seen)
        {
            seen = logInfo.LastWriteTimeUtc;
        }
        // Either a later dump or a fatal log line alone counts as a crash.
        if (dump == null && fatal == null)
        {
            return null;
        }

        (var code, var address) = dump != null ? ReadDumpException(dump.FullName) : (null, null);
        // The log's fatal line wins over the dump's code and address as the title.
        var title = fatal ?? (code == null ? "Game crash" : "Game crash " + code + " at " + address);
        // Digits are removed so lines differing only in counts or numbers share one fingerprint.
        // For example, "Critical: 12 objects" becomes "Critical:  objects".
        var fingerprint = fatal != null
            ? new string(fatal.Where(c => !char.IsDigit(c)).ToArray())
            : code + "@" + address;
        return new Report(title.Length > 300 ? title[..300] : title, fingerprint, code, address, tail);
    }

    /// <summary>
    ///     The first line that announces a crash, and the last lines of the log.
    /// </summary>
    private static (string Fatal, string Tail) ReadLog(string path)
    {
        var lines = new Queue<string>();
        string fatal = null;
        // Sharing read, write and delete lets the log be read while the game still holds it open.
        using var reader = new StreamReader(File.Open(
            path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete),
            detectEncodingFromByteOrderMarks: true);
        while (reader.ReadLine() is { } line)
        {
            // Only the first matching line is kept, matched without regard to case.
            if (fatal == null && FatalMarks.Any(mark => line.Contains(mark, System.StringComparison.OrdinalIgnoreCase)))
            {
                fatal = line.Trim();
            }
            lines.Enqueue(line);
            if (lines.Count > TailLines)
            {
                lines.Dequeue();
            }
        }
        return (fatal, string.Join("\n", lines));
    }

    /// <summary>
    ///     The exception code and the faulting address a minidump records.
    /// </summary>
    internal static (string Code, string Address) ReadDumpException(string path)
    {
        try
        {
            using var reader = new BinaryReader(
                File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
            // Any file without the minidump signature yields no code and no address.
            if (reader.ReadUInt32() != 0x504D444D)
            {
                return (null, null);
            }
            // In the minidump header, the stream count is at offset 8 and the directory offset at
            // offset 12.
            reader.BaseStream.Position = 8;
            var streams = reader.ReadUInt32();
            var directory = reader.ReadUInt32();
            for (uint i = 0; i < streams; i++)
            {
                // Each directory entry is 12 bytes: type, size, offset. A truncated file throws
                // EndOfStreamException, which is an IOException and is caught below.
                reader.BaseStream.Position = directory + (i * 12);
                var type = reader.ReadUInt32();
                reader.ReadUInt32();
                var at = reader.ReadUInt32();
                // Type 6 is the exception stream in the minidump format.
                if (type != 6)
                {
                    continue;
                }
                // Skips the thread id and 4 alignment bytes that come before the exception record.
                reader.BaseStream.Position = at + 8;
                var code = reader.ReadUInt32();
                reader.ReadUInt32();           // exception flags
                reader.ReadUInt64();           // nested exception record
                var address = reader.ReadUInt64();
                // The code is padded to 8 hex digits and the address is not. Code 5 at 0x1A2B
                // gives "0x00000005" and "0x1A2B".
                return ("0x" + code.ToString("X8", System.Globalization.CultureInfo.InvariantCulture),
                    "0x" + address.ToString("X", System.Globalization.CultureInfo.InvariantCulture));
            }
        }
        catch (System.Exception ex) when (ex is IOException or System.UnauthorizedAccessException)
        {
            LauncherDiagnostics.Info($"Crash dump unreadable: {ex.Message}");
        }
        return (null, null);
    }

    /// <summary>
    ///     One crash: a shareable title and fingerprint, what the dump recorded, and the end of the log.
    /// </summary>
    internal sealed record Report(
        string Title,
        string Fingerprint,
        string ExceptionCode,
        string ExceptionAddress,
        string LogTail);
}
