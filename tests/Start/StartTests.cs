using Avalonia.Headless.XUnit;
using CybeLor.AppSuite;
using System.Threading.Tasks;
using Xunit;

namespace CybeLor.Tests.Start;

/// <summary>
/// Tests of the example's application as the program starts it.
/// </summary>
public class StartTests
{
	// The example's application is proprietary and its strings resolve on any thread.
	[AvaloniaFact]
	public async Task StartsProprietaryWithStrings()
	{
		var app = IAppSuiteApplication.CurrentOrNull;
		Assert.NotNull(app);
		Assert.True(app.IsProprietary());
		Assert.Equal("Close", app.GetString("Common.Close"));
		Assert.Null(app.GetString("Common.Missing"));
		Assert.Equal("Close", await Task.Run(() => app.GetString("Common.Close")));
	}
}
