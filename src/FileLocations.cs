namespace BriroVex;

/// <summary>Where the launcher keeps its own files.</summary>
internal static class FileLocations
{
    /// <summary>
    /// The launcher's folder, without a trailing separator, the same form the command-line jobs use.
    /// </summary>
    internal static string ExeDir => Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
}
