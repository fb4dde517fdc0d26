namespace Albatross.App.Mvvm {
    /// <summary>
    /// Confirmations before destructive or irreversible actions, so a view model stays
    /// free of any concrete dialog type.
    /// </summary>
    public interface IUserPrompt {
        /// <summary>Asks a secondary confirmation (Si / No). <see langword="true"/> when the user chose Si.</summary>
        bool Confirm(string message, string title = "Albatross");
    }
}
