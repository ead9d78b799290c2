using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.Extensibility.Implementation;
using Microsoft.Extensions.Logging;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace CybeLor.AppSuite.UsageData;

/// <summary>
/// <see cref="ITelemetryChannel"/> which stores each telemetry item in a file and sends the stored items to the endpoint when flushing.
/// </summary>
class LocalStorageTelemetryChannel : BaseApplicationObject<IAppSuiteApplication>, ITelemetryChannel
{
	// Static fields.
	// Channels are re-created on the same directory when data is dropped, so sending and dropping
	// are serialized across all instances and no stored item is sent twice or deleted while sending.
	static readonly SemaphoreSlim StorageLock = new(1, 1);


	// Fields.
	readonly CancellationTokenSource disposeTokenSource = new();
	readonly HttpClient httpClient = new();
	volatile bool isDisposed;
	readonly string storageDirectory;


	/// <summary>
	/// Initialize new <see cref="LocalStorageTelemetryChannel"/> instance.
	/// </summary>
	/// <param name="app">Application.</param>
	/// <param name="endpoint">Endpoint to send items to.</param>
	/// <param name="storageDirectory">Directory to store items in.</param>
	public LocalStorageTelemetryChannel(IAppSuiteApplication app, Uri endpoint, string storageDirectory) : base(app)
	{
		this.EndpointAddress = endpoint.ToString();
		this.storageDirectory = storageDirectory;
	}


	/// <inheritdoc/>
	public bool? DeveloperMode { get; set; }


	/// <inheritdoc/>
	public void Dispose()
	{
		if (this.isDisposed)
			return;
		this.isDisposed = true;
		this.disposeTokenSource.Cancel();
		this.httpClient.Dispose();
	}


	/// <summary>
	/// Delete all stored items.
	/// </summary>
	/// <returns>Task of dropping.</returns>
	public async Task DropDataAsync()
	{
		await StorageLock.WaitAsync();
		try
		{
			foreach (var file in this.GetStoredFiles())
				File.Delete(file);
		}
		catch (Exception ex)
		{
			this.Logger.LogError(ex, "Failed to delete stored usage data");
		}
		finally
		{
			StorageLock.Release();
		}
	}


	/// <inheritdoc/>
	public string EndpointAddress { get; set; }


	/// <inheritdoc/>
	/// <remarks>Items are stored when they are sent, so there is nothing to flush here.</remarks>
	public void Flush()
	{ }


	/// <summary>
	/// Send all stored items to the endpoint, and delete them once the endpoint accepted them.
	/// </summary>
	/// <param name="cancellationToken">Cancellation token.</param>
	/// <returns>Task of flushing. The result tells whether the endpoint accepted the items or not.</returns>
	public async Task<bool> FlushAsync(CancellationToken cancellationToken)
	{
		using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, this.disposeTokenSource.Token);
		await StorageLock.WaitAsync(cts.Token);
		try
		{
			var files = this.GetStoredFiles();
			if (files.Length == 0)
				return true;
			var json = string.Join("\n", files.Select(file => File.ReadAllText(file).TrimEnd('\n')));
			using var content = new ByteArrayContent(JsonSerializer.ConvertToByteArray(json, true));
			content.Headers.ContentType = new MediaTypeHeaderValue(JsonSerializer.ContentType);
			content.Headers.ContentEncoding.Add(JsonSerializer.CompressionType);
			using var response = await this.httpClient.PostAsync(this.EndpointAddress, content, cts.Token);
			if (!response.IsSuccessStatusCode)
			{
				this.Logger.LogWarning("Endpoint refused {count} usage data item(s): {status}", files.Length, (int)response.StatusCode);
				return false;
			}
			foreach (var file in files)
				File.Delete(file);
			return true;
		}
		catch (HttpRequestException ex)
		{
			this.Logger.LogWarning(ex, "Failed to send usage data");
			return false;
		}
		finally
		{
			StorageLock.Release();
		}
	}


	// Get files of stored items, oldest first.
	string[] GetStoredFiles() => Directory.Exists(this.storageDirectory)
		? Directory.GetFiles(this.storageDirectory, "*.json").Order().ToArray()
		: [];


	/// <summary>
	/// Send stored items to the endpoint in background.
	/// </summary>
	/// <returns>Task of sending.</returns>
	public async Task RetryPersistedDataAsync()
	{
		try
		{
			await this.FlushAsync(CancellationToken.None);
		}
		catch (Exception ex)
		{
			if (!this.isDisposed)
				this.Logger.LogWarning(ex, "Failed to send stored usage data");
		}
	}


	/// <inheritdoc/>
	public void Send(ITelemetry item)
	{
		if (this.isDisposed)
			return;
		try
		{
			// The item is written under a temporary name and renamed when complete, so flushing
			// never reads a half-written item.
			Directory.CreateDirectory(this.storageDirectory);
			var path = Path.Combine(this.storageDirectory, $"{DateTime.UtcNow.Ticks:D19}-{Guid.NewGuid():N}");
			File.WriteAllBytes(path + ".tmp", JsonSerializer.Serialize([item], false));
			File.Move(path + ".tmp", path + ".json");
		}
		catch (Exception ex)
		{
			this.Logger.LogError(ex, "Failed to store usage data item");
		}
	}
}
