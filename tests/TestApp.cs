using Avalonia;
using Avalonia.Headless;
using CybeLor.Example;

[assembly: AvaloniaTestApplication(typeof(CybeLor.Tests.TestApp))]

namespace CybeLor.Tests;

/// <summary>
/// Starts the example's application headless for the tests.
/// </summary>
public static class TestApp
{
	// Build application for testing.
	public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<ExampleApplication>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
