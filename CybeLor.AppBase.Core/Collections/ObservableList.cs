using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace CybeLor.Collections;

/// <summary>
/// List which notifies changes of its elements.
/// </summary>
public class ObservableList<T> : ObservableCollection<T>
{
	/// <summary>
	/// Add elements to the end of list.
	/// </summary>
	/// <param name="elements">Elements.</param>
	public void AddRange(IEnumerable<T> elements)
	{
		foreach (var element in elements)
			this.Add(element);
	}


	/// <summary>
	/// Get read-only view of the list which follows its changes.
	/// </summary>
	/// <returns>Read-only list.</returns>
	public IList<T> AsReadOnly() => new ReadOnlyObservableCollection<T>(this);
}
