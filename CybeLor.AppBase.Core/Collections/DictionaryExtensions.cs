using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace CybeLor.Collections;

/// <summary>
/// Extensions for dictionaries.
/// </summary>
public static class DictionaryExtensions
{
	/// <summary>
	/// Get value of given key if it is of type <typeparamref name="T"/>.
	/// </summary>
	/// <returns>True if the value was found and is of type <typeparamref name="T"/>.</returns>
	public static bool TryGetValue<TKey, T>(this IDictionary<TKey, object> dictionary, TKey key, [MaybeNullWhen(false)] out T value)
	{
		if (dictionary.TryGetValue(key, out var obj) && obj is T typedValue)
		{
			value = typedValue;
			return true;
		}
		value = default;
		return false;
	}
}
