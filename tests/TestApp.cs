using Avalonia;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;

[assembly: AvaloniaTestApplication(typeof(CybeLor.Tests.TestApp))]

namespace CybeLor.Tests;

/// <summary>
/// Application which runs headless tests.
/// </summary>
public class TestApp : Application
{
	// Initialize.
	public override void Initialize() => this.Styles.Add(new FluentTheme());


	// Build application for testing.
	public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
