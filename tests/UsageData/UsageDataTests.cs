/*
 * Checks the usage data manager against an HTTP listener on 127.0.0.1. The listener gunzips each
 * request body, splits it into one JSON item per line and queues the items for the tests to
 * inspect. Create resets the shared application state before each test: the privacy agreement is
 * cleared, collection is allowed and the UsageData directory is deleted. It then builds a manager
 * aimed at the listener. Each test initializes, tracks, flushes with a time limit and checks what
 * arrived.
 */
using Avalonia.Headless.XUnit;
using CybeLor.AppSuite;
using CybeLor.AppSuite.UsageData;
using CybeLor.Example;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace CybeLor.Tests.UsageData;

/// <summary>
/// Tests of the example's usage data manager sending to an ingestion endpoint in the test.
/// </summary>
public class UsageDataTests
{
	// Ingestion endpoint on a free port of 127.0.0.1 which keeps the items it received.
	sealed class Ingestion : IDisposable
	{
		readonly HttpListener listener = new();
		public readonly ConcurrentQueue<JsonNode> Items = new();
		public readonly string ConnectionString;

		public Ingestion()
		{
			// Binding to port 0 makes the system pick a free port, which is read back and released
			// so the HttpListener can take it.
			var socket = new TcpListener(IPAddress.Loopback, 0);
			socket.Start();
			var port = ((IPEndPoint)socket.LocalEndpoint).Port;
			socket.Stop();
			this.listener.Prefixes.Add($"http://127.0.0.1:{port}/");
			this.listener.Start();
			// A new random key each time, with the endpoint pointing at this listener, so the
			// manager sends here.
			this.ConnectionString = $"InstrumentationKey={Guid.NewGuid()};IngestionEndpoint=http://127.0.0.1:{port}";
			// The serve loop is not awaited. Dispose closes the listener, GetContextAsync then
			// throws and the loop returns.
			_ = Task.Run(this.ServeAsync);
		}

		public void Dispose() => this.listener.Close();

		async Task ServeAsync()
		{
			while (true)
			{
				HttpListenerContext context;
				try
				{
					context = await this.listener.GetContextAsync();
				}
				catch
				{
					return;
				}
				using var reader = new StreamReader(new GZipStream(context.Request.InputStream, CompressionMode.Decompress));
				// The body holds one JSON item per line. With four tracked items, there are four
				// non-empty lines and four queued nodes.
				var lines = (await reader.ReadToEndAsync()).Split('\n', StringSplitOptions.RemoveEmptyEntries);
				foreach (var line in lines)
					this.Items.Enqueue(JsonNode.Parse(line)!);
				// Every line is reported as received and accepted with no errors, for example 4
				// and 4 for a four-item batch.
				context.Response.OutputStream.Write(Encoding.UTF8.GetBytes($$"""{"itemsReceived":{{lines.Length}},"itemsAccepted":{{lines.Length}},"errors":[]}"""));
				context.Response.Close();
			}
		}
	}


	// Reset the application's agreement and setting, clear stored items and create a manager.
	static (AppSuiteApplication, ExampleUsageManager) Create(Ingestion ingestion)
	{
		// The headless test application must be an AppSuiteApplication for the setters below.
		var app = (AppSuiteApplication)IAppSuiteApplication.CurrentOrNull!;
		// Starts unagreed so each test decides when tracking can begin.
		app.IsPrivacyPolicyAgreed = false;
		app.Settings.SetValue(SettingKeys.IsUsageDataCollectionAllowed, true);
		var directory = Path.Combine(app.RootPrivateDirectoryPath, "UsageData");
		if (Directory.Exists(directory))
			Directory.Delete(directory, true);
		return (app, new ExampleUsageManager(app, ingestion.ConnectionString));
	}


	/// <summary>
	/// A flush still running after 10 seconds is cancelled through the token.
	/// </summary>
	static Task FlushAsync(IUsageManager manager) =>
		manager.FlushAsync(new CancellationTokenSource(TimeSpan.FromSeconds(10)).Token);


	/// <summary>
	/// Yields null if any level of the path is absent.
	/// </summary>
	static string? NameOf(JsonNode item) => item["data"]?["baseData"]?["name"]?.ToString();


	// Each kind of item arrives on flushing, with the hashed user ID and the session ID.
	[AvaloniaFact]
	public async Task TrackedItemsArriveOnFlush()
	{
		using var ingestion = new Ingestion();
		var (app, manager) = Create(ingestion);
		app.IsPrivacyPolicyAgreed = true;
		await manager.InitializeAsync();
		manager.TrackEvent("Event", null, null);
		manager.TrackException(new Exception("Failure"), UsageSeverityLevel.Fatal, null);
		manager.TrackMetric("Metric", 2.5, null);
		manager.TrackScreenView("Screen", TimeSpan.FromSeconds(1), null);
		Assert.Empty(ingestion.Items);
		await FlushAsync(manager);

		// Items are keyed by baseType. ToDictionary throws on a duplicate key, so two items of one
		// kind fail the test.
		var items = ingestion.Items.ToDictionary(it => it["data"]!["baseType"]!.ToString());
		Assert.Equal(["EventData", "ExceptionData", "MetricData", "PageViewData"], items.Keys.Order());
		Assert.Equal("Event", NameOf(items["EventData"]));
		// The Fatal severity passed to TrackException arrives as "Critical".
		Assert.Equal("Critical", items["ExceptionData"]["data"]!["baseData"]!["severityLevel"]!.ToString());
		Assert.Equal(2.5, (double)items["MetricData"]["data"]!["baseData"]!["metrics"]![0]!["value"]!);
		Assert.Equal("Screen", NameOf(items["PageViewData"]));
		// Each user ID must be exactly 64 uppercase hexadecimal digits.
		Assert.All(items.Values, it => Assert.Matches("^[0-9A-F]{64}$", it["tags"]!["ai.user.id"]!.ToString()));
		Assert.Single(items.Values.Select(it => it["tags"]!["ai.session.id"]!.ToString()).Distinct());

		// sent items are not sent again
		await FlushAsync(manager);
		Assert.Equal(4, ingestion.Items.Count);
	}


	// Tracking throws before initialization, is ignored while disabled and starts when the privacy policy is agreed.
	[AvaloniaFact]
	public async Task TracksOnlyAfterInitializationWhileEnabled()
	{
		using var ingestion = new Ingestion();
		var (app, manager) = Create(ingestion);
		// Tracking before InitializeAsync is rejected.
		Assert.Throws<InvalidOperationException>(() => manager.TrackEvent("Early", null, null));
		await manager.InitializeAsync();
		Assert.False(manager.IsEnabled);
		manager.TrackEvent("Disabled", null, null);

		var isEnabledChanged = false;
		// The |= keeps the flag true once an IsEnabled change has been seen.
		manager.PropertyChanged += (_, e) => isEnabledChanged |= e.PropertyName == nameof(IUsageManager.IsEnabled);
		app.IsPrivacyPolicyAgreed = true;
		Assert.True(manager.IsEnabled);
		Assert.True(isEnabledChanged);
		manager.TrackEvent("Enabled", null, null);
		await FlushAsync(manager);
		Assert.Equal("Enabled", NameOf(Assert.Single(ingestion.Items)));
	}


	// Disallowing collection drops stored items, so a later flush sends none.
	[AvaloniaFact]
	public async Task DisallowingDropsStoredItems()
	{
		using var ingestion = new Ingestion();
		var (app, manager) = Create(ingestion);
		app.IsPrivacyPolicyAgreed = true;
		await manager.InitializeAsync();
		manager.TrackEvent("Dropped", null, null);
		// Turning the setting off disables the manager and discards the "Dropped" event tracked
		// just before.
		app.Settings.SetValue(SettingKeys.IsUsageDataCollectionAllowed, false);
		Assert.False(manager.IsEnabled);
		manager.TrackEvent("Disallowed", null, null);
		await FlushAsync(manager);
		Assert.Empty(ingestion.Items);
	}
}
