using System;
using System.Collections.Concurrent;

namespace CybeLor.Configuration;

/// <summary>
/// Key of a setting.
/// </summary>
public abstract class SettingKey
{
	/// <summary>
	/// Initialize new <see cref="SettingKey"/> instance.
	/// </summary>
	/// <param name="name">Name.</param>
	protected SettingKey(string name) => this.Name = name;


	/// <summary>
	/// Get name of the setting.
	/// </summary>
	public string Name { get; }


	/// <inheritdoc/>
	public override string ToString() => this.Name;
}


/// <summary>
/// Key of a setting with value type <typeparamref name="T"/>.
/// </summary>
public class SettingKey<T> : SettingKey
{
	/// <summary>
	/// Initialize new <see cref="SettingKey{T}"/> instance.
	/// </summary>
	/// <param name="name">Name.</param>
	/// <param name="defaultValue">Default value.</param>
	public SettingKey(string name, T defaultValue) : base(name) => this.DefaultValue = defaultValue;


	/// <summary>
	/// Get default value.
	/// </summary>
	public T DefaultValue { get; }
}


/// <summary>
/// Data of <see cref="ISettings.SettingChanged"/>.
/// </summary>
public class SettingChangedEventArgs : EventArgs
{
	/// <summary>
	/// Initialize new <see cref="SettingChangedEventArgs"/> instance.
	/// </summary>
	/// <param name="key">Key.</param>
	/// <param name="value">New value.</param>
	public SettingChangedEventArgs(SettingKey key, object value)
	{
		this.Key = key;
		this.Value = value;
	}


	/// <summary>
	/// Get key of changed setting.
	/// </summary>
	public SettingKey Key { get; }


	/// <summary>
	/// Get new value of setting.
	/// </summary>
	public object Value { get; }
}


/// <summary>
/// Set of settings.
/// </summary>
public interface ISettings
{
	/// <summary>
	/// Get value of setting, or its default value if it has not been set.
	/// </summary>
	T GetValueOrDefault<T>(SettingKey<T> key);


	/// <summary>
	/// Raised when value of setting changed.
	/// </summary>
	event EventHandler<SettingChangedEventArgs>? SettingChanged;


	/// <summary>
	/// Set value of setting.
	/// </summary>
	void SetValue<T>(SettingKey<T> key, T value);
}


/// <summary>
/// <see cref="ISettings"/> kept in memory.
/// </summary>
public class Settings : ISettings
{
	// Fields.
	readonly ConcurrentDictionary<SettingKey, object?> values = new();


	/// <inheritdoc/>
	public T GetValueOrDefault<T>(SettingKey<T> key) =>
		this.values.TryGetValue(key, out var value) && value is T typedValue ? typedValue : key.DefaultValue;


	/// <inheritdoc/>
	public event EventHandler<SettingChangedEventArgs>? SettingChanged;


	/// <inheritdoc/>
	public void SetValue<T>(SettingKey<T> key, T value)
	{
		if (this.values.TryGetValue(key, out var prevValue) ? Equals(prevValue, value) : Equals(key.DefaultValue, value))
			return;
		this.values[key] = value;
		this.SettingChanged?.Invoke(this, new(key, value!));
	}
}
