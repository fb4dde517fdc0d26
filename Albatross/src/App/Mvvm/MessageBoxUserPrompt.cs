using System.Windows;

namespace Albatross.App.Mvvm {
    /// <summary>Confirmación con un cuadro de mensaje Sí / No de WPF.</summary>
    public sealed class MessageBoxUserPrompt : IUserPrompt {
        public bool Confirm(string message, string title = "Albatross")
            => MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
    }
}
