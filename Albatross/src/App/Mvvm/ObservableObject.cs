using System.Runtime.CompilerServices;

namespace Albatross.App.Mvvm
{
	/// <summary>
	/// Base para ViewModels: notifica cambios de propiedad. Los setters llaman a
	/// <see cref="SetProperty{T}"/>, que compara antes de disparar el evento.
	/// </summary>
	public abstract class ObservableObject : System.ComponentModel.INotifyPropertyChanged
	{
		public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

		/// <summary>
		/// Returns false and raises nothing when the value is unchanged. Callers can therefore add
		/// extra notifications only on a real change, as AppBloqueada does for PuedeNavegar.
		/// </summary>
		protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
		{
			if (Equals(field, value)) {
				return false;
			}

			field = value;
			OnPropertyChanged(propertyName);
			return true;
		}

		protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
		{
			// With no subscribers the null-conditional call does nothing, so raising before the
			// view binds is harmless.
			PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
		}
	}
}
