namespace BriroVex;

/// <summary>
/// Key starts as a copy of row.Key; setting it leaves row unchanged.
/// </summary>
public sealed class ControlBindingRow  (InputMappingRow row) : ObservableObject
{
    public string Key { get; set => Set(ref field, value); } = row.Key;
    public string? ActionText => row.ActionText;
    public bool Changed => row.Changed;
}
