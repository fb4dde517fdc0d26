/*
 * Wraps a ScaleDefinition as an editable combo option, copying its fields in. Name and Role edits
 * also raise Display, and ToDefinition builds a fresh definition back from the current values.
 */
using Albatross.App.Comm;
using Albatross.App.Mvvm;

namespace Albatross.App.ViewModels;

/// <summary>Una balanza del catálogo del comprobante (con su rol, editable) — opción del combo.</summary>
public sealed class ScaleOption : ObservableObject
{
    private string _name;
    private ScaleRole _role;

    public ScaleOption(ScaleDefinition definition)
    {
        Id = definition.Id;
        _name = definition.Name;
        _role = definition.Role;
        Settings = definition.Settings;
    }

    public string Id { get; }

    public string Name
    {
        get => _name;
        // Display is derived from Name, so it is re-announced only when SetProperty reports an
        // actual change.
        set { if (SetProperty(ref _name, value)) OnPropertyChanged(nameof(Display)); }
    }

    public ScaleRole Role
    {
        get => _role;
        set { if (SetProperty(ref _role, value)) OnPropertyChanged(nameof(Display)); }
    }

    public IndicatorConnectionSettings Settings { get; set; }

    /// <summary>
    /// This takes only the role text from ToDefinition and shows Name untouched, so a blank name
    /// shows without the fallback.
    /// </summary>
    public string Display => Name + " – " + ToDefinition().RoleText;

    /// <summary>
    /// Example: Id "2" with a whitespace Name gives "Balanza 2", and " B1 " gives "B1".
    /// </summary>
    public ScaleDefinition ToDefinition() =>
        new(Id, string.IsNullOrWhiteSpace(Name) ? "Balanza " + Id : Name.Trim(), Role, Settings);
}
