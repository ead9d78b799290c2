using Avalonia.Headless.XUnit;
using CybeLor.AppSuite;
using Xunit;

namespace CybeLor.Tests.Start;

/// <summary>
/// Tests of the example's application as the program starts it.
/// </summary>
public class StartTests
{
	// The example's application is proprietary and its strings resolve.
	[AvaloniaFact]
	public void StartsProprietaryWithStrings()
	{
		var app = IAppSuiteApplication.CurrentOrNull;
		Assert.NotNull(app);
		Assert.True(app.IsProprietary());
		Assert.Equal("Close", app.GetString("Common.Close"));
		Assert.Null(app.GetString("Common.Missing"));
	}
}
