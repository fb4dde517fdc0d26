using System.Windows.Input;

namespace Albatross.App.Mvvm
{
	/// <summary>
	/// Comando síncrono. Su estado habilitado se vuelve a consultar cuando WPF lo pide
	/// (<see cref="CommandManager.RequerySuggested"/>).
	/// </summary>
	public sealed class RelayCommand : ICommand
	{
		private readonly System.Action _execute;
		private readonly System.Func<bool>? _canExecute;

		public RelayCommand(System.Action execute, System.Func<bool>? canExecute = null)
		{
			_execute = execute;
			_canExecute = canExecute;
		}

		public event System.EventHandler? CanExecuteChanged
		{
			add => CommandManager.RequerySuggested += value;
			remove => CommandManager.RequerySuggested -= value;
		}

		public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

		public void Execute(object? parameter) => _execute();
	}

	/// <summary>Comando síncrono con parámetro; un parámetro que no es <typeparamref name="T"/> llega como <c>default</c>.</summary>
	public sealed class RelayCommand<T> : ICommand
	{
		private readonly System.Action<T?> _execute;
		private readonly System.Func<T?, bool>? _canExecute;

		public RelayCommand(System.Action<T?> execute, System.Func<T?, bool>? canExecute = null)
		{
			_execute = execute;
			_canExecute = canExecute;
		}

		public event System.EventHandler? CanExecuteChanged
		{
			add => CommandManager.RequerySuggested += value;
			remove => CommandManager.RequerySuggested -= value;
		}

		public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter is T t ? t : default) ?? true;

		public void Execute(object? parameter) => _execute(parameter is T t ? t : default);
	}
}
