using CybeLor.AppSuite;
using CybeLor.AppSuite.UsageData;

namespace CybeLor.Example;

/// <summary>
/// Usage data manager of the example, which sends to the ingestion endpoint of the given connection string.
/// </summary>
public class ExampleUsageManager : AzureAppInsightUsageManager
{
	/// <summary>
	/// Initialize new <see cref="ExampleUsageManager"/> instance.
	/// </summary>
	/// <param name="app">Application.</param>
	/// <param name="connectionString">Connection string of Application Insights.</param>
	public ExampleUsageManager(IAppSuiteApplication app, string connectionString) : base(app, connectionString)
	{ }
}
