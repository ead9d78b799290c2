/*
 * Sends usage telemetry through an Application Insights TelemetryClient whose channel keeps data
 * in a "UsageData" folder under the app's private directory. Collection is on only while both the
 * privacy agreement and the usage-data setting allow it. The constructor works out that state and
 * subscribes to app, settings and network changes, and InitializeAsync must complete before the
 * Track methods, which otherwise throw. The configuration, channel and client are built, swapped
 * and released together under telemetryLock, so callers take the client while holding the lock and
 * use it outside. Turning collection off rebuilds the set and drops stored data, and FlushAsync
 * defers while offline and releases the set on shutdown.
 */
using CybeLor.AppSuite.Net;
using CybeLor.Collections;
using CybeLor.ComponentModel;
using CybeLor.Configuration;
using CybeLor.Linq;
using CybeLor.Logging;
using CybeLor.Threading;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.Extensibility;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace CybeLor.AppSuite.UsageData;

/// <summary>
/// Azure application insights based <see cref="IUsageManager"/>.
/// </summary>
public abstract class AzureAppInsightUsageManager : BaseApplicationObject<IAppSuiteApplication>, IUsageManager
{
	// Static fields.
	[Obfuscation(Exclude = false)]
	static readonly string SessionId = Guid.NewGuid().ToString();


	// Fields.
	[field: Obfuscation(Exclude = false)]
	readonly string connectionString;
	/// <summary>
	/// The flush in progress. Callers that arrive while it runs await this same task instead of
	/// starting a second flush.
	/// </summary>
	[field: Obfuscation(Exclude = false)]
	Task<bool>? flushingTask;
	/// <summary>
	/// Set when a flush is requested while offline. While it is set, FlushAsync returns early
	/// unless shutdown has started, and OnNetworkManagerPropertyChanged clears it and flushes once
	/// the network returns.
	/// </summary>
	[field: Obfuscation(Exclude = false)]
	bool hasPendingFlushing;
	/// <summary>
	/// Volatile because the ThreadSafe Track methods read it from any thread while the event
	/// handlers write it.
	/// </summary>
	[field: Obfuscation(Exclude = false)]
	volatile bool isEnabled;
	/// <summary>
	/// Set only at the end of InitializeAsync, after the telemetry resources exist.
	/// </summary>
	[field: Obfuscation(Exclude = false)]
	volatile bool isInitialized;
	[field: Obfuscation(Exclude = false)]
	readonly string storageDirectory;
	/// <summary>
	/// The channel, client and configuration are created together by CreateTelemetryResources and
	/// nulled together, always while holding telemetryLock.
	/// </summary>
	[field: Obfuscation(Exclude = false)]
	LocalStorageTelemetryChannel? telemetryChannel;
	[field: Obfuscation(Exclude = false)]
	TelemetryClient? telemetryClient;
	[field: Obfuscation(Exclude = false)]
	TelemetryConfiguration? telemetryConfiguration;
	/// <summary>
	/// Null when no physical address could be hashed. It is set before the first resources are
	/// created, so clients rebuilt later by DropCollectedDataAsync reuse it.
	/// </summary>
	[field: Obfuscation(Exclude = false)]
	string? userId;
	/// <summary>
	/// Guards the three telemetry resource fields and flushingTask.
	/// </summary>
	[field: Obfuscation(Exclude = false)]
	readonly Lock telemetryLock = new();


	/// <summary>
    /// Initialize new <see cref="AzureAppInsightUsageManager"/> instance.
	/// </summary>
    /// <param name="app">Application.</param>
    /// <param name="connectionString">Connection string of Application Insights.</param>
	protected AzureAppInsightUsageManager(IAppSuiteApplication app, string connectionString) : base(app)
	{
		// setup connection string
		this.connectionString = connectionString;

		// setup storage directory
		this.storageDirectory = Path.Combine(app.RootPrivateDirectoryPath, "UsageData");

		// check status
		this.isEnabled = app.IsPrivacyPolicyAgreed && this.Settings.GetValueOrDefault(SettingKeys.IsUsageDataCollectionAllowed);
		// The starting state only logs and raises no PropertyChanged event.
		if (this.isEnabled)
			this.Logger.LogDebug("Start collecting usage data");

		// attach to application
		app.PropertyChanged += this.OnApplicationPropertyChanged;

		// attach to settings
		this.Settings.SettingChanged += (_, e) =>
		{
			// Setting changes may arrive on another thread, so they are posted to this object's
			// synchronization context and OnSettingsChanged runs on the owning thread.
			if (this.CheckAccess())
				this.OnSettingsChanged(e);
			else
				this.SynchronizationContext.Post(() => this.OnSettingsChanged(e));
		};

		// attach to network manager
		NetworkManager.Default.PropertyChanged += (_, e) => this.OnNetworkManagerPropertyChanged(e);
	}


	// Compute user ID.
	[Obfuscation(Exclude = false)]
	string? ComputeUserId()
	{
		try 
		{
			// A missing address makes bytes null, and IsNullOrEmpty rejects both null and an empty
			// array.
			var bytes = NetworkManager.Default.PrimaryPhysicalAddress?.GetAddressBytes();
			if (bytes.IsNullOrEmpty())
			{
				this.Logger.LogWarning("Primary physical address not available, user ID will not be set");
				return null;
			}
			// Only a hash of the address leaves the machine. For example, a 6-byte address becomes
			// a 32-byte SHA-256 digest, which is a 64-character uppercase hex string.
			return Convert.ToHexString(SHA256.HashData(bytes!));
		}
		catch (Exception ex)
		{
			// Any failure gives a null ID, so the client gets no user ID and "anonymous" as its
			// role instance.
			this.Logger.LogError(ex, "Failed to compute user ID for usage data");
			return null;
		}
	}


	// Create telemetry resources.
	[Obfuscation(Exclude = false)]
	[DynamicDependency(DynamicallyAccessedMemberTypes.NonPublicProperties, typeof(Microsoft.ApplicationInsights.DataContracts.TelemetryContext))]
	[DynamicDependency(DynamicallyAccessedMemberTypes.PublicProperties, "Microsoft.ApplicationInsights.Extensibility.Implementation.InternalContext", "Microsoft.ApplicationInsights")]
	void CreateTelemetryResources()
	{
		// check state
		if (this.telemetryConfiguration != null)
			return;

		// create telemetry configuration
		var config = TelemetryConfiguration.CreateDefault();
		// The connection string is set before the channel endpoint is read, so the endpoint comes
		// from that connection string.
		config.ConnectionString = this.connectionString;
		// Data goes to a channel that keeps it in storageDirectory, which is what DropDataAsync
		// and RetryPersistedDataAsync act on later.
		this.telemetryChannel = new LocalStorageTelemetryChannel(this.Application, new Uri(config.TelemetryChannel.EndpointAddress), this.storageDirectory);
		config.TelemetryChannel = this.telemetryChannel;
		// Assigned after the channel is in place. Its non-null value is what makes later calls to
		// this method return early.
		this.telemetryConfiguration = config;

		// create telemetry client
		this.telemetryClient = new TelemetryClient(config).Also(client =>
		{
			// setup user and session ID
			if (this.userId != null)
				client.Context.User.Id = this.userId;
			// SessionId is static, so every client in this process shares one session, including
			// clients rebuilt after a drop.
			client.Context.Session.Id = SessionId;

			// role
			client.Context.Cloud.RoleName = this.Application.Name;
			// Uses the hashed user ID instead of a host-specific value, with "anonymous" as the
			// fallback.
			client.Context.Cloud.RoleInstance = this.userId ?? "anonymous";

			// Suppress Internal.NodeName which overrides RoleInstance and leaks machine name
			try
			{
				// Can't AOT/Trim compatible so try catch to avoid unintended errors
				var ctx = typeof(Microsoft.ApplicationInsights.DataContracts.TelemetryContext)
					.GetProperty("Internal", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
					?.GetValue(client.Context);
				// If either property is not found, the null-conditional calls make this step do
				// nothing. Exceptions are logged and not rethrown, so client creation still
				// finishes.
				ctx?.GetType().GetProperty("NodeName")?.SetValue(ctx, this.userId ?? "anonymous");
			}
			catch (Exception ex) 
			{
				this.Logger.LogWarning(ex, "Failed to suppress Internal.NodeName, machine name may leak in telemetry");
			}

			// component
			client.Context.Component.Version = this.Application.Assembly.GetName().Version?.ToString();

			// device
			client.Context.Device.OperatingSystem = Global.Run(() =>
			{
				// Checked in this order. Any other platform is reported as "Unknown".
				if (Platform.IsWindows)
					return "Windows";
				if (Platform.IsMacOS)
					return "macOS";
				if (Platform.IsLinux)
					return "Linux";
				return "Unknown";
			});

			if (Platform.IsLinux)
			{
				// Added only on Linux, so telemetry from other platforms has no such keys.
				client.Context.GlobalProperties["LinuxDesktop"] = Platform.LinuxDesktop.ToString();
				client.Context.GlobalProperties["LinuxDistribution"] = Platform.LinuxDistribution.ToString();
			}

			// global properties
			client.Context.GlobalProperties["ReleasingType"] = this.Application.ReleasingType.ToString();
			// Reports the architecture of the running process, not of the operating system.
			client.Context.GlobalProperties["ProcessorArchitecture"] = RuntimeInformation.ProcessArchitecture.ToString();
		});
	}


    // Drop collected data.
    [Obfuscation(Exclude = false)]
    async Task DropCollectedDataAsync()
    {
        // check state
        if (!this.isInitialized)
            return;

        // drop data
        LocalStorageTelemetryChannel? oldChannel = null;
        // The old set is taken out and a new one is built inside one lock. A Track call therefore
        // gets either the old client or the new one, never null.
        TelemetryConfiguration? oldConfig;
        lock (this.telemetryLock)
        {
            // keep old channel
            oldChannel = this.telemetryChannel;

            // keep old configuration
            oldConfig = this.telemetryConfiguration;

            // reset state
            this.hasPendingFlushing = false;
            // Nulling the configuration is required, because CreateTelemetryResources returns at
            // once while it is non-null.
            this.telemetryConfiguration = null;
            this.telemetryClient = null;
            this.telemetryChannel = null;

            // re-create telemetry resources
            this.CreateTelemetryResources();
        }
        // The old data is dropped outside the lock, because the await cannot happen while the lock
        // is held.
        if (oldConfig != null)
        {
            if (oldChannel != null)
                await oldChannel.DropDataAsync();
            // The old configuration is disposed only after its channel has finished dropping data.
            oldConfig.Dispose();
        }
    }


	/// <inheritdoc/>
	public async Task FlushAsync(CancellationToken cancellationToken = default)
	{
		// check state
		cancellationToken.ThrowIfCancellationRequested();

		// get telemetry client with local copy of flushing task
		TelemetryConfiguration? telemetryConfig = null;
		LocalStorageTelemetryChannel? telemetryChannel = null;
		var isShutdownStarted = false;
		// Takes the current set. Once shutdown has started it also detaches the set, so later
		// calls see no client and only this call disposes it.
		if (this.telemetryLock.Lock(() =>
		{
			telemetryConfig = this.telemetryConfiguration;
			telemetryChannel = this.telemetryChannel;
			var client = this.telemetryClient;
			if (this.Application.IsShutdownStarted)
			{
				this.telemetryClient = null;
				this.telemetryConfiguration = null;
				this.telemetryChannel = null;
				isShutdownStarted = true;
			}
			return client;
		}) is not {} telemetryClient)
		{
			// A null client means a shutdown flush already released the set, or none was created
			// yet.
			this.Logger.LogWarning("Telemetry client already released");
			return;
		}

		// check flushing state
		if (this.hasPendingFlushing && !isShutdownStarted)
		{
			// A deferred flush is already waiting for the network, except during shutdown, which
			// always gets its last attempt.
			this.Logger.LogWarning("Skip for pending flushing");
			return;
		}

		// check network state
		if (!NetworkManager.Default.IsNetworkConnected)
		{
			// On shutdown there is no later reconnect to wait for, so the detached set is disposed
			// without flushing.
			if (isShutdownStarted)
			{
				// The detached resources are released here, since nothing else holds them.
				this.Logger.LogWarning("Network is not connected, skip flushing when shutting down application");
				telemetryChannel?.Dispose();
				telemetryConfig?.Dispose();
			}
			else
			{
				this.Logger.LogWarning("Network is not connected, flush later");
				// The flag makes the next IsNetworkConnected change to connected run the flush.
				this.hasPendingFlushing = true;
			}
			return;
		}

		// start flushing
		var flushingTask = this.telemetryLock.Lock(() =>
		{
			// A shutdown call always starts its own flush on the detached channel and replaces the
			// shared task. Otherwise a caller joins the running flush. With no channel the result
			// is a completed true.
			if (isShutdownStarted || this.flushingTask == null)
			{
				this.Logger.LogDebug("Start flushing collected usage data");
				this.flushingTask = telemetryChannel?.FlushAsync(cancellationToken)
					?? Task.FromResult(true);
			}
			else
				this.Logger.LogWarning("Wait for previous flushing");
			return this.flushingTask;
		});
		try
		{
			// False from the channel means the flush failed without throwing.
			if (await flushingTask)
				this.Logger.LogDebug("Complete flushing collected usage data");
			else
				this.Logger.LogError("Failed to flush collected usage data");
		}
		catch (Exception ex)
		{
			// The IsCanceled check covers a joined task that was cancelled through the token of
			// the caller that started it.
			if (ex is OperationCanceledException || flushingTask.IsCanceled)
			{
				this.Logger.LogError("Flushing collected usage data has been cancelled");
				// Outside shutdown the cancellation reaches the caller. A cancellation not raised
				// as OperationCanceledException is rethrown as one tied to this caller's token.
				if (!isShutdownStarted) // OperationCanceledException will be ignored when shutting down application
				{
					if (ex is OperationCanceledException)
						throw;
					throw new OperationCanceledException(cancellationToken);
				}
			}
			else
				this.Logger.LogError(ex, "Error occurred while flushing collected usage data");
		}
		finally
		{
			this.telemetryLock.Lock(() =>
			{
				// The field is cleared only if it still holds this task, because a shutdown flush
				// may have replaced it in the meantime.
				if (this.flushingTask == flushingTask)
					this.flushingTask = null;
			});
		}

		// check whether shutting down or not
		if (isShutdownStarted)
		{
			// Disposed only after the flush attempt finishes, so persisted data is sent first.
			this.Logger.LogWarning("Release telemetry client");
			telemetryChannel?.Dispose();
			telemetryConfig?.Dispose();
		}
	}


	/// <inheritdoc/>
	public virtual async Task InitializeAsync(CancellationToken cancellationToken = default)
	{
		// Repeat calls return at once once initialization has completed.
		if (this.isInitialized) 
			return;
		// Initialization must start on the owning thread.
		this.VerifyAccess();
		var networkManager = NetworkManager.Default;
		using (var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
		{
			// Waits at most 5 seconds for a physical address. If one appears after 2 seconds, the
			// wait ends then.
			timeoutCts.CancelAfter(TimeSpan.FromSeconds(5));
			try
			{
				await networkManager.WaitForPropertyChangeAsync(
					nameof(NetworkManager.PrimaryPhysicalAddress),
					nm => nm.PrimaryPhysicalAddress != null,
					timeoutCts.Token);
			}
			catch (OperationCanceledException)
			{
				// Cancellation by the caller is rethrown. A timeout only logs, and initialization
				// goes on with a null user ID.
				if (cancellationToken.IsCancellationRequested)
					throw;
				this.Logger.LogWarning("Timeout waiting for primary physical address, user ID will not be set");
			}
		}

		// compute user ID and create telemetry resources
		this.userId = this.ComputeUserId();
		// Creation writes the shared resource fields, so it runs while holding the lock.
		lock (this.telemetryLock)
			this.CreateTelemetryResources();

		// start uploading if enabled
		if (this.isEnabled && NetworkManager.Default.IsNetworkConnected)
			this.telemetryChannel?.RetryPersistedDataAsync();

		// complete
		this.isInitialized = true;
	}


	/// <inheritdoc/>
	[ThreadSafe]
	public bool IsEnabled => this.isEnabled;


	// Called when property of application changed.
	[Obfuscation(Exclude = false)]
	void OnApplicationPropertyChanged(object? sender, PropertyChangedEventArgs e)
	{
		switch (e.PropertyName)
		{
			case nameof(IAppSuiteApplication.IsPrivacyPolicyAgreed):
				{
					// The stored setting is read here, while OnSettingsChanged takes the new value
					// from its event.
					var oldValue = this.isEnabled;
					this.isEnabled = this.Application.IsPrivacyPolicyAgreed && this.Settings.GetValueOrDefault(SettingKeys.IsUsageDataCollectionAllowed);
					// As when the setting changes, revoking the agreement drops collected data.
					if (!oldValue && this.isEnabled)
					{
						this.Logger.LogDebug("Start collecting usage data");
						// The event is raised before the retry of persisted data starts.
						this.PropertyChanged?.Invoke(this, new(nameof(IsEnabled)));
						if (NetworkManager.Default.IsNetworkConnected)
							this.telemetryChannel?.RetryPersistedDataAsync();
					}
					else if (oldValue && !this.isEnabled)
					{
						this.Logger.LogWarning("Stop collecting usage data");
						// Not awaited. The drop does nothing if initialization has not completed.
						_ = this.DropCollectedDataAsync();
						this.PropertyChanged?.Invoke(this, new(nameof(IsEnabled)));
					}
				}
				break;
		}
	}


	// Network manager was changed.
	[Obfuscation(Exclude = false)]
	void OnNetworkManagerPropertyChanged(PropertyChangedEventArgs e)
	{
		if (e.PropertyName == nameof(NetworkManager.IsNetworkConnected))
		{
			// Reconnects during shutdown are ignored.
			if (!this.Application.IsShutdownStarted && NetworkManager.Default.IsNetworkConnected)
			{
				if (this.hasPendingFlushing)
				{
					this.Logger.LogWarning("Network connected, flush collected usage data");
					// Cleared before the call, since FlushAsync returns early while the flag is
					// set.
					this.hasPendingFlushing = false;
					_ = this.FlushAsync();
				}
				// Persisted data is resent on reconnect only while collection is enabled.
				if(this.isEnabled)
					this.telemetryChannel?.RetryPersistedDataAsync();
			}
		}
	}


    // Called when setting changed.
    [Obfuscation(Exclude = false)]
    void OnSettingsChanged(SettingChangedEventArgs e)
    {
        // check key
        if (e.Key != SettingKeys.IsUsageDataCollectionAllowed)
            return;
        
        // enabled or not
        var oldValue = this.isEnabled;
        // Both the new setting value and the privacy agreement are needed for collection.
        this.isEnabled = (bool)e.Value && this.Application.IsPrivacyPolicyAgreed;
        // The event and the drop or retry happen only when the effective state actually changes.
        if (oldValue != this.isEnabled)
        {
            // drop or keep stored data
            if (this.isEnabled)
            {
                this.Logger.LogDebug("Start collecting usage data");
                if (NetworkManager.Default.IsNetworkConnected)
                    this.telemetryChannel?.RetryPersistedDataAsync();
            }
            else
            {
                this.Logger.LogWarning("Stop collecting usage data");
                _ = this.DropCollectedDataAsync();
            }

            // raise event
            this.PropertyChanged?.Invoke(this, new(nameof(IsEnabled)));
        }
    }


	/// <inheritdoc/>
	public event PropertyChangedEventHandler? PropertyChanged;


	/// <inheritdoc/>
	[ThreadSafe]
	public void TrackEvent(
		string eventName, 
		IDictionary<string, string>? properties, 
		IDictionary<string, double>? metrics)
	{
		// check state
		this.VerifyInitialization();
		// Each Track method first requires initialization. It then returns silently when
		// collection is disabled or no client exists, and uses the client taken under the lock.
		if (!this.IsEnabled || this.telemetryLock.Lock(() => this.telemetryClient) is not {} client)
			return;

		// track
		if (this.Application.IsDebugMode)
			this.Logger.LogTrace("Track event '{name}', properties: {properties}, metrics: {metrics}", eventName, properties?.Count ?? 0, metrics?.Count ?? 0);
		client.TrackEvent(eventName, properties, metrics);
	}


	/// <inheritdoc/>
	[ThreadSafe]
	public void TrackException(Exception exception, UsageSeverityLevel severityLevel, IDictionary<string, string>? properties)
	{
		// check state
		this.VerifyInitialization();
		if (!this.IsEnabled || this.telemetryLock.Lock(() => this.telemetryClient) is not {} client)
			return;

		// create exception telemetry
		var telemetry = new Microsoft.ApplicationInsights.DataContracts.ExceptionTelemetry(exception).Also(it =>
		{
			// Any level other than Warning, Error or Fatal is sent as Verbose.
			it.SeverityLevel = severityLevel switch
			{
				UsageSeverityLevel.Warning => Microsoft.ApplicationInsights.DataContracts.SeverityLevel.Warning,
				UsageSeverityLevel.Error => Microsoft.ApplicationInsights.DataContracts.SeverityLevel.Error,
				UsageSeverityLevel.Fatal => Microsoft.ApplicationInsights.DataContracts.SeverityLevel.Critical,
				_ => Microsoft.ApplicationInsights.DataContracts.SeverityLevel.Verbose,
			};
		});
		if (properties != null)
		{
			// A caller key overwrites an entry with the same key already on the telemetry.
			foreach (var (key, value) in properties)
				telemetry.Properties[key] = value;
		}

		// track
		if (this.Application.IsDebugMode)
			this.Logger.LogTrace("Track exception '{name}', level: {level}, properties: {properties}", exception.GetType().Name, severityLevel, properties?.Count ?? 0);
		client.TrackException(telemetry);
	}


	/// <inheritdoc/>
	[ThreadSafe]
	public void TrackMetric(string metricName, double value, IDictionary<string, string>? properties)
	{
		// check state
		this.VerifyInitialization();
		if (!this.IsEnabled || this.telemetryLock.Lock(() => this.telemetryClient) is not {} client)
			return;

		// create metric telemetry
		var telemetry = new Microsoft.ApplicationInsights.DataContracts.MetricTelemetry(metricName, value);
		if (properties != null)
		{
			foreach (var (key, propertyValue) in properties)
				telemetry.Properties[key] = propertyValue;
		}

		// track
		if (this.Application.IsDebugMode)
			this.Logger.LogTrace("Track metric '{name}', value: {value}, properties: {properties}", metricName, value, properties?.Count ?? 0);
		client.TrackMetric(telemetry);
	}


	/// <inheritdoc/>
	[ThreadSafe]
	public void TrackScreenView(string screenName, TimeSpan? duration, IDictionary<string, string>? properties)
	{
		// check state
		this.VerifyInitialization();
		if (!this.IsEnabled || this.telemetryLock.Lock(() => this.telemetryClient) is not {} client)
			return;

		// create page view telemetry
		var telemetry = new Microsoft.ApplicationInsights.DataContracts.PageViewTelemetry(screenName);
		// Without a duration the page view keeps the library default.
		if (duration.HasValue)
			telemetry.Duration = duration.Value;
		if (properties != null)
		{
			foreach (var (key, value) in properties)
				telemetry.Properties[key] = value;
		}

		// track
		if (this.Application.IsDebugMode)
			this.Logger.LogTrace("Track screen view '{name}', duration: {duration}, properties: {properties}", screenName, duration, properties?.Count ?? 0);
		client.TrackPageView(telemetry);
	}


	// Verify component initialization.
	[ThreadSafe]
	protected void VerifyInitialization()
	{
        // Reads the flag set at the end of InitializeAsync, so calls made while initialization is
        // still running also throw.
        if (!this.isInitialized)
            throw new InvalidOperationException("The component is not initialized.");
	}
}
