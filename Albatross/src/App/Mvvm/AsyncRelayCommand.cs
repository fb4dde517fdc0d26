using System.Windows.Input;

namespace Albatross.App.Mvvm
{
	/// <summary>
	/// Comando asíncrono. Su estado habilitado se refresca solo cuando el ViewModel llama a
	/// <see cref="RaiseCanExecuteChanged"/>.
	/// </summary>
	public sealed class AsyncRelayCommand : ICommand
	{
		private readonly System.Func<System.Threading.Tasks.Task> _execute;
		private readonly System.Func<bool>? _canExecute;

		public AsyncRelayCommand(System.Func<System.Threading.Tasks.Task> execute, System.Func<bool>? canExecute = null)
		{
			_execute = execute;
			_canExecute = canExecute;
		}

		public event System.EventHandler? CanExecuteChanged;

		public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, System.EventArgs.Empty);

		/// <summary>
		/// Without a predicate the command is always enabled.
		/// </summary>
		public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

		/// <summary>
		/// In async void, an exception from the action is raised on the caller's synchronization
		/// context, because no caller can catch it.
		/// </summary>
		public async void Execute(object? parameter) => await ExecuteAsync(parameter);

		/// <summary>
		/// The parameter is ignored. This overload lets callers await the action.
		/// </summary>
		public System.Threading.Tasks.Task ExecuteAsync(object? parameter) => _execute();
	}

	/// <summary>Comando asíncrono con parámetro; un parámetro que no es <typeparamref name="T"/> llega como <c>default</c>.</summary>
	public sealed class AsyncRelayCommand<T> : ICommand
	{
		private readonly System.Func<T?, System.Threading.Tasks.Task> _execute;
		private readonly System.Func<T?, bool>? _canExecute;

		public AsyncRelayCommand(System.Func<T?, System.Threading.Tasks.Task> execute, System.Func<T?, bool>? canExecute = null)
		{
			_execute = execute;
			_canExecute = canExecute;
		}

		public event System.EventHandler? CanExecuteChanged;

		public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, System.EventArgs.Empty);

		/// <summary>
		/// A null or mistyped parameter reaches the predicate as default(T).
		/// </summary>
		public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter is T t ? t : default) ?? true;

		public async void Execute(object? parameter) => await ExecuteAsync(parameter);

		public System.Threading.Tasks.Task ExecuteAsync(object? parameter) => _execute(parameter is T t ? t : default);
	}
}
