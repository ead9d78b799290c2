using CybeLor.AppSuite;
using CybeLor.AppSuite.Controls;

namespace CybeLor.Example;

/// <summary>
/// Main window of the example, the owner of the windows and dialogs which jobs open.
/// </summary>
class MainWindow : Window<IAppSuiteApplication>
{
	/// <summary>
	/// Initialize new <see cref="MainWindow"/> instance.
	/// </summary>
	public MainWindow()
	{
		this.Height = 480;
		this.Title = this.Application.Name;
		this.Width = 640;
	}
}
