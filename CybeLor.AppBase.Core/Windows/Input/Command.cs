using System;
using System.Windows.Input;

namespace CybeLor.Windows.Input;

/// <summary>
/// <see cref="ICommand"/> which runs an action.
/// </summary>
public class Command : ICommand
{
	// Fields.
	readonly Action action;
	bool canExecute = true;


	/// <summary>
	/// Initialize new <see cref="Command"/> instance.
	/// </summary>
	/// <param name="action">Action to run.</param>
	/// <param name="canExecute">Observable value which tells whether the command can be executed or not.</param>
	public Command(Action action, IObservable<bool>? canExecute = null)
	{
		this.action = action;
		canExecute?.Subscribe(it =>
		{
			this.canExecute = it;
			this.CanExecuteChanged?.Invoke(this, EventArgs.Empty);
		});
	}


	/// <inheritdoc/>
	public bool CanExecute(object? parameter) => this.canExecute;


	/// <inheritdoc/>
	public event EventHandler? CanExecuteChanged;


	/// <inheritdoc/>
	public void Execute(object? parameter)
	{
		if (this.canExecute)
			this.action();
	}
}
