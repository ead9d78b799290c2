using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace CybeLor.Collections;

/// <summary>
/// Extensions for collections.
/// </summary>
public static class CollectionExtensions
{
	/// <summary>
	/// Add all given elements to the collection.
	/// </summary>
	public static void AddAll<T>(this ICollection<T> collection, IEnumerable<T> elements)
	{
		foreach (var element in elements)
			collection.Add(element);
	}


	/// <summary>
	/// Check whether the collection is empty or not.
	/// </summary>
	public static bool IsEmpty<T>(this ICollection<T> collection) => collection.Count == 0;


	/// <summary>
	/// Check whether the collection is not empty or not.
	/// </summary>
	public static bool IsNotEmpty<T>(this ICollection<T> collection) => collection.Count > 0;


	/// <summary>
	/// Check whether the collection is null or empty.
	/// </summary>
	public static bool IsNullOrEmpty<T>([NotNullWhen(false)] this ICollection<T>? collection) => collection is null || collection.Count == 0;
}
