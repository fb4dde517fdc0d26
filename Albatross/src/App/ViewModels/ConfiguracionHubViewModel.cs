using Albatross.App.Mvvm;

namespace Albatross.App.ViewModels;

/// <summary>
/// Hub for the configuration screens; exposes the shell for navigation.
/// </summary>
public sealed class ConfiguracionHubViewModel : ObservableObject
{
    public MainShellViewModel Shell { get; }

    /// <summary>
    /// Keeps the shell so configuration views can navigate from here.
    /// </summary>
    public ConfiguracionHubViewModel(MainShellViewModel shell)
    {
        Shell = shell;
    }
}
