using Avalonia.Controls;
using Avalonia.Layout;
using CybeLor.Controls;
using System;
using System.Threading.Tasks;

namespace CybeLor.AppSuite.Controls;

/// <summary>
/// Dialog which shows a message with a progress ring until it is completed.
/// </summary>
public class ProcessingDialog
{
	// Fields.
	MessageDialogWindow? window;


	/// <summary>
	/// Close the dialog.
	/// </summary>
	public void Complete() => this.window?.Close();


	/// <summary>
	/// Get or set message: a <see cref="string"/>, an <see cref="IObservable{T}"/> of string or a <see cref="FormattedString"/>.
	/// </summary>
	public object? Message { get; set; }


	/// <summary>
	/// Show the dialog and wait until it is completed.
	/// </summary>
	/// <param name="owner">Owner window.</param>
	/// <returns>Task of showing dialog.</returns>
	public Task ShowDialog(Avalonia.Controls.Window owner)
	{
		var progressRing = new ProgressRing { Height = 32, IsIndeterminate = true, Margin = new(0, 0, 16, 0), VerticalAlignment = VerticalAlignment.Top, Width = 32 };
		this.window = new MessageDialogWindow(progressRing, this.Message, false);
		return this.window.ShowDialog(owner);
	}
}
