using CybeLor.Threading;
using CybeLor.Windows.Input;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace CybeLor.AppSuite.Controls;

/// <summary>
/// Dialog which takes input from user and closes with a result generated from it.
/// </summary>
public abstract class InputDialog<TApp> : Dialog<TApp> where TApp : class, IAppSuiteApplication
{
	// Fields.
	readonly CancellationTokenSource closingCancellationTokenSource = new();
	readonly MutableObservableBoolean isInputValid = new();
	readonly ScheduledAction validateInputAction;


	/// <summary>
	/// Initialize new <see cref="InputDialog{TApp}"/> instance.
	/// </summary>
	protected InputDialog()
	{
		this.GenerateResultCommand = new Command(this.GenerateResult, this.isInputValid);
		this.validateInputAction = new(() => this.isInputValid.Update(this.OnValidateInput()));
		this.validateInputAction.Schedule();
	}


	/// <summary>
	/// Get text of button to cancel the dialog.
	/// </summary>
	public string? CancelButtonText => this.Application.GetString("Common.Cancel");


	// Generate result and close with it.
	async void GenerateResult()
	{
		if (!this.OnValidateInput())
			return;
		var cancellationToken = this.closingCancellationTokenSource.Token;
		var result = await this.GenerateResultAsync(cancellationToken);
		if (!cancellationToken.IsCancellationRequested)
			this.Close(result);
	}


	/// <summary>
	/// Generate result from input.
	/// </summary>
	/// <param name="cancellationToken">Token cancelled when the dialog is closed.</param>
	/// <returns>Task of generating result.</returns>
	protected abstract Task<object?> GenerateResultAsync(CancellationToken cancellationToken);


	/// <summary>
	/// Command to generate result and close the dialog with it; it can be executed while input is valid.
	/// </summary>
	public ICommand GenerateResultCommand { get; }


	/// <summary>
	/// Schedule validating input.
	/// </summary>
	protected void InvalidateInput() => this.validateInputAction.Schedule();


	/// <inheritdoc/>
	protected override void OnClosed(EventArgs e)
	{
		this.closingCancellationTokenSource.Cancel();
		this.validateInputAction.Cancel();
		base.OnClosed(e);
	}


	/// <summary>
	/// Validate input.
	/// </summary>
	/// <returns>True if input is valid.</returns>
	protected virtual bool OnValidateInput() => true;
}
