using CybeLor.AppSuite.Controls;
using Microsoft.Extensions.Logging;
using System;
using System.Collections;
using System.Collections.Generic;

namespace CybeLor.AppSuite.Scripting;

/// <summary>
/// Context of running script.
/// </summary>
public interface IContext
{
	/// <summary>
	/// Get data shared between script and host.
	/// </summary>
	IDictionary<string, object> Data { get; }


	/// <summary>
	/// Get string for current culture.
	/// </summary>
	/// <param name="key">Key.</param>
	/// <returns>String, or null if not found.</returns>
	string? GetString(string key);


	/// <summary>
	/// Get string for current culture.
	/// </summary>
	/// <param name="key">Key.</param>
	/// <param name="defaultValue">Value returned if string is not found.</param>
	/// <returns>String or <paramref name="defaultValue"/>.</returns>
	string? GetString(string key, string? defaultValue);


	/// <summary>
	/// Get logger for script.
	/// </summary>
	ILogger Logger { get; }


	/// <summary>
	/// Prepare strings of default culture.
	/// </summary>
	/// <param name="preparation">Action to fill strings.</param>
	void PrepareStrings(Action<IDictionary<string, string>> preparation);


	/// <summary>
	/// Prepare strings of given culture.
	/// </summary>
	/// <param name="cultureName">Name of culture, or null for default culture.</param>
	/// <param name="preparation">Action to fill strings.</param>
	void PrepareStrings(string? cultureName, Action<IDictionary<string, string>> preparation);
}


/// <summary>
/// <see cref="IContext"/> which can interact with user.
/// </summary>
public interface IUserInteractiveContext : IContext
{
	/// <summary>
	/// Show message dialog.
	/// </summary>
	MessageDialogResult ShowMessageDialog(object message);


	/// <summary>
	/// Show message dialog with icon.
	/// </summary>
	MessageDialogResult ShowMessageDialog(object message, MessageDialogIcon icon);


	/// <summary>
	/// Show message dialog with icon and buttons.
	/// </summary>
	MessageDialogResult ShowMessageDialog(object message, MessageDialogIcon icon, MessageDialogButtons buttons);


	/// <summary>
	/// Let user select items, and get indices of selected items.
	/// </summary>
	IList<int> ShowMultipleItemsSelectionDialog(string message, IList items);


	/// <summary>
	/// Let user select items, and get indices of selected items.
	/// </summary>
	IList<int> ShowMultipleItemsSelectionDialog(string message, IList items, int defaultItemIndex);


	/// <summary>
	/// Let user select an item, and get its index or -1.
	/// </summary>
	int ShowSingleItemSelectionDialog(string message, IList items);


	/// <summary>
	/// Let user select an item, and get its index or -1.
	/// </summary>
	int ShowSingleItemSelectionDialog(string message, IList items, int defaultItemIndex);


	/// <summary>
	/// Let user input text, and get the text or null if cancelled.
	/// </summary>
	string? ShowTextInputDialog(object message);


	/// <summary>
	/// Let user input text, and get the text or null if cancelled.
	/// </summary>
	string? ShowTextInputDialog(object message, string? initialText);
}
