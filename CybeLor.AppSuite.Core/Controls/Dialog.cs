using Avalonia.Controls;

namespace CybeLor.AppSuite.Controls;

/// <summary>
/// Base dialog window of application, shown over its owner.
/// </summary>
public abstract class Dialog<TApp> : Window<TApp> where TApp : class, IAppSuiteApplication
{
	/// <summary>
	/// Initialize new <see cref="Dialog{TApp}"/> instance.
	/// </summary>
	protected Dialog()
	{
		this.Classes.Add("Dialog");
		this.Title = this.Application.Name;
		this.WindowStartupLocation = WindowStartupLocation.CenterOwner;
	}


	/// <summary>
	/// Get text of button to close the dialog.
	/// </summary>
	public string? CloseButtonText => this.Application.GetString("Common.Close");
}
