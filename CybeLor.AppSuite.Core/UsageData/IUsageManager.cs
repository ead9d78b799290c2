using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace CybeLor.AppSuite.UsageData;

/// <summary>
/// Collector of usage data of application.
/// </summary>
public interface IUsageManager : INotifyPropertyChanged
{
	/// <summary>
	/// Send collected usage data.
	/// </summary>
	/// <param name="cancellationToken">Cancellation token.</param>
	/// <returns>Task of flushing.</returns>
	Task FlushAsync(CancellationToken cancellationToken = default);


	/// <summary>
	/// Initialize the manager. Tracking is not allowed before initialization.
	/// </summary>
	/// <param name="cancellationToken">Cancellation token.</param>
	/// <returns>Task of initialization.</returns>
	Task InitializeAsync(CancellationToken cancellationToken = default);


	/// <summary>
	/// Check whether usage data is being collected or not.
	/// </summary>
	bool IsEnabled { get; }


	/// <summary>
	/// Track an event.
	/// </summary>
	/// <param name="eventName">Name of event.</param>
	/// <param name="properties">Properties of event.</param>
	/// <param name="metrics">Metrics of event.</param>
	void TrackEvent(string eventName, IDictionary<string, string>? properties, IDictionary<string, double>? metrics);


	/// <summary>
	/// Track an exception.
	/// </summary>
	/// <param name="exception">Exception.</param>
	/// <param name="severityLevel">Severity level.</param>
	/// <param name="properties">Properties of exception.</param>
	void TrackException(Exception exception, UsageSeverityLevel severityLevel, IDictionary<string, string>? properties);


	/// <summary>
	/// Track a metric.
	/// </summary>
	/// <param name="metricName">Name of metric.</param>
	/// <param name="value">Value.</param>
	/// <param name="properties">Properties of metric.</param>
	void TrackMetric(string metricName, double value, IDictionary<string, string>? properties);


	/// <summary>
	/// Track a view of screen.
	/// </summary>
	/// <param name="screenName">Name of screen.</param>
	/// <param name="duration">Duration of view.</param>
	/// <param name="properties">Properties of view.</param>
	void TrackScreenView(string screenName, TimeSpan? duration, IDictionary<string, string>? properties);
}
