using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.Media.Immutable;
using System.ComponentModel;

namespace BriroVex;

/// <summary>
/// One key binding, for the editor table. Action shows the name without
/// a star; Changed is what drives the trailing star. Default is carried
/// along so there is something to reset to.
/// </summary>
public sealed class ControlBindingRow : INotifyPropertyChanged
{
    string key;
    readonly string saved;

    internal ControlBindingRow(string command, string action, string key, string defaultKey)
    {
        Command = command;
        Action = action;
        this.key = key;
        // Captured once and never updated here, so setting Key back to its starting value clears
        // the star again.
        saved = key;
        Default = defaultKey;
    }

    public string Command { get; }
    public string Action { get; }
    public string Default { get; }
    public bool Changed => key != saved;
    public string ActionText => Action + (Changed ? " *" : "");

    public string Key
    {
        get => key;
        set
        {
            // Equal values raise no events; the comparison is case-sensitive.
            if (key == value)
                return;
            key = value;
            // Changed and ActionText are computed from key, so each needs its own notification, or
            // the table keeps showing the old star.
            foreach (string prop in new[] { nameof(Key), nameof(Changed), nameof(ActionText) })
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
