using System.Collections.Generic;
using System.Globalization;
using Albatross.App.Mvvm;
using Albatross.Core.Pesaje.CustomFields;

namespace Albatross.App.ViewModels;

/// <summary>
/// Editor de UN campo personalizado dentro del formulario de una entidad: guarda el
/// valor como texto neutral (tal cual lo persiste el dominio) y ofrece puentes tipados
/// (<c>BoolValue</c> y <c>DateValue</c>) para el <c>CheckBox</c> de un campo <c>bool</c>
/// y el <c>DatePicker</c> de un campo <c>date</c>.
/// </summary>
public sealed class CustomFieldValueViewModel : ObservableObject
{
    private string _value;
    private bool _hasError;

    /// <param name="key">Clave estable que se persiste (<see cref="CustomFieldDefinition.Key"/>).</param>
    /// <param name="label">Etiqueta visible del campo.</param>
    /// <param name="type">Tipo de dato.</param>
    /// <param name="isRequired">Si el formulario debe validarlo como obligatorio.</param>
    /// <param name="options">Opciones de un campo <c>list</c>; vacío para el resto.</param>
    /// <param name="currentValue">Valor inicial ya en forma neutral (string).</param>
    public CustomFieldValueViewModel(
        string key,
        string label,
        CustomFieldType type,
        bool isRequired,
        IReadOnlyList<string> options,
        string currentValue)
    {
        Key = key;
        Label = label;
        Type = type;
        IsRequired = isRequired;
        Options = options;
        // A null initial value is stored as empty so Value, BoolValue and DateValue never see
        // null.
        _value = currentValue ?? "";
    }

    /// <summary>
    /// Construye el editor para un campo del catálogo, seeded con su valor actual (o
    /// vacío si todavía no hay uno cargado).
    /// </summary>
    public CustomFieldValueViewModel(CustomFieldDefinition definition, string? currentValue)
        : this(definition.Key, definition.Label, definition.Type, definition.IsRequired, definition.OptionList, currentValue)
    {
    }

    public string Key { get; }
    public string Label { get; }
    public CustomFieldType Type { get; }
    public bool IsRequired { get; }
    public IReadOnlyList<string> Options { get; }

    /// <summary>
    /// Valor en formato neutral (<c>InvariantCulture</c>): el binding de texto de
    /// <c>TextBox</c>/<c>ComboBox</c> lo usa para <c>text</c>/<c>number</c>/<c>list</c>,
    /// y <see cref="BoolValue"/>/<see cref="DateValue"/> son puentes tipados sobre la
    /// misma propiedad para <c>bool</c> y <c>date</c>.
    /// </summary>
    public string Value
    {
        get => _value;
        set
        {
            // Null is coerced to empty, and any real change clears HasError so a previous
            // validation error disappears once the user edits.
            if (SetProperty(ref _value, value ?? ""))
            {
                HasError = false;
                // Both typed bridges are raised on every change because they are computed from the
                // same string.
                OnPropertyChanged(nameof(BoolValue));
                OnPropertyChanged(nameof(DateValue));
            }
        }
    }

    public bool HasError
    {
        get => _hasError;
        set => SetProperty(ref _hasError, value);
    }

    public string LabelDisplay => IsRequired ? $"{Label} *" : Label;

    public bool IsText => Type == CustomFieldType.Texto;
    public bool IsNumber => Type == CustomFieldType.Numero;
    public bool IsDate => Type == CustomFieldType.Fecha;
    public bool IsBool => Type == CustomFieldType.Booleano;
    public bool IsList => Type == CustomFieldType.Lista;

    /// <summary>
    /// <c>true</c>/<c>false</c> tipado de <see cref="Value"/> para el <c>CheckBox</c>
    /// de un campo <c>bool</c>; cualquier otro valor de <see cref="Value"/> se lee como
    /// <c>false</c>.
    /// </summary>
    public bool BoolValue
    {
        get => string.Equals(_value, "true", StringComparison.OrdinalIgnoreCase);
        // Unchecking stores an empty string, not "false", so an unchecked box reads the same as an
        // unfilled field.
        set => Value = value ? "true" : "";
    }

    /// <summary>
    /// Puente de tipo fecha para el <c>DatePicker</c> de un campo <c>date</c>; se
    /// serializa sin depender de la cultura de la PC (<c>yyyy-MM-dd</c>). <c>null</c> si
    /// el campo no está cargado todavía.
    /// </summary>
    public DateTime? DateValue
    {
        // Only the exact yyyy-MM-dd form parses; any other text, including empty, yields null and
        // shows an empty picker.
        get => DateTime.TryParseExact(_value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d
            : null;
        // The time part is dropped; only the date is stored, independent of the machine's culture.
        set => Value = value?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";
    }
}
