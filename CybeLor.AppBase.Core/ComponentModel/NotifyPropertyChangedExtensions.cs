using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace CybeLor.ComponentModel;

/// <summary>
/// Extensions for <see cref="INotifyPropertyChanged"/>.
/// </summary>
public static class NotifyPropertyChangedExtensions
{
	/// <summary>
	/// Wait until the object satisfies the condition, checking it now and whenever the property changes.
	/// </summary>
	/// <param name="obj">Object.</param>
	/// <param name="propertyName">Name of property.</param>
	/// <param name="predicate">Condition.</param>
	/// <param name="cancellationToken">Token to cancel waiting.</param>
	/// <returns>Task of waiting.</returns>
	public static async Task WaitForPropertyChangeAsync<T>(this T obj, string propertyName, Func<T, bool> predicate, CancellationToken cancellationToken = default) where T : INotifyPropertyChanged
	{
		var taskSource = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
		void OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == propertyName && predicate(obj))
				taskSource.TrySetResult();
		}
		obj.PropertyChanged += OnPropertyChanged;
		try
		{
			if (predicate(obj))
				return;
			using var _ = cancellationToken.Register(() => taskSource.TrySetCanceled(cancellationToken));
			await taskSource.Task;
		}
		finally
		{
			obj.PropertyChanged -= OnPropertyChanged;
		}
	}
}
