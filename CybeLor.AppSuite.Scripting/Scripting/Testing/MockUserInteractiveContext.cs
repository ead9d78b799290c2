using CybeLor.AppSuite.Controls;
using System.Collections;
using System.Collections.Generic;

namespace CybeLor.AppSuite.Scripting.Testing;

/// <summary>
/// Mock implementation of <see cref="IUserInteractiveContext"/>.
/// </summary>
class MockUserInteractiveContext : MockContext, IUserInteractiveContext
{
	/// <summary>
	/// Check whether <see cref="ShowMessageDialog(object, MessageDialogIcon, MessageDialogButtons)"/> is called or not.
	/// </summary>
	public bool IsShowMessageDialogCalled;


	/// <summary>
	/// Check whether <see cref="ShowMultipleItemsSelectionDialog(string, IList, int)"/> is called or not.
	/// </summary>
	public bool IsShowMultipleItemsSelectionDialogCalled;


	/// <summary>
	/// Check whether <see cref="ShowSingleItemSelectionDialog(string, IList, int)"/> is called or not.
	/// </summary>
	public bool IsShowSingleItemSelectionDialogCalled;


	/// <summary>
	/// Check whether <see cref="ShowTextInputDialog(object, string?)"/> is called or not.
	/// </summary>
	public bool IsShowTextInputDialogCalled;


	/// <summary>
	/// Result of <see cref="ShowMessageDialog(object)"/>.
	/// </summary>
	public MessageDialogResult ShowMessageDialogResult;


	/// <summary>
	/// Result of <see cref="ShowTextInputDialog(object, string?)"/>.
	/// </summary>
	public string? ShowTextInputDialogResult = "Test";


	/// <summary>
	/// Initialize new <see cref="MockUserInteractiveContext"/> instance.
	/// </summary>
	/// <param name="app">Application.</param>
	public MockUserInteractiveContext(IApplication app) : base(app)
	{ }


	/// <inheritdoc/>
	public MessageDialogResult ShowMessageDialog(object message) =>
		this.ShowMessageDialog(message, MessageDialogIcon.Information, MessageDialogButtons.OK);


	/// <inheritdoc/>
	public MessageDialogResult ShowMessageDialog(object message, MessageDialogIcon icon) =>
		this.ShowMessageDialog(message, MessageDialogIcon.Information, MessageDialogButtons.OK);


	/// <inheritdoc/>
	public MessageDialogResult ShowMessageDialog(object message, MessageDialogIcon icon, MessageDialogButtons buttons)
	{
		// Every ShowMessageDialog overload ends here. The shorter overloads pass Information/OK,
		// even the one that takes an icon.
		this.IsShowMessageDialogCalled = true;
		// This is the field's default value unless a test assigns it before the run.
		return this.ShowMessageDialogResult;
	}


	/// <inheritdoc/>
	public IList<int> ShowMultipleItemsSelectionDialog(string message, IList items) =>
		this.ShowMultipleItemsSelectionDialog(message, items, -1);


	/// <inheritdoc/>
	public IList<int> ShowMultipleItemsSelectionDialog(string message, IList items, int defaultItemIndex)
	{
		// The two-argument overload ends here with -1 as the default index.
		this.IsShowMultipleItemsSelectionDialogCalled = true;
		// Always a one-element list holding -1, whatever items and defaultItemIndex are.
		return [-1];
	}


	/// <inheritdoc/>
	public int ShowSingleItemSelectionDialog(string message, IList items) =>
		this.ShowSingleItemSelectionDialog(message, items, -1);


	/// <inheritdoc/>
	public int ShowSingleItemSelectionDialog(string message, IList items, int defaultItemIndex)
	{
		// The two-argument overload ends here, passing the same -1 that is returned below.
		this.IsShowSingleItemSelectionDialogCalled = true;
		// Always -1, whatever items and defaultItemIndex are.
		return -1;
	}


	/// <inheritdoc/>
	public string? ShowTextInputDialog(object message) =>
		this.ShowTextInputDialog(message, null);


	/// <inheritdoc/>
	public string? ShowTextInputDialog(object message, string? initialText)
	{
		// Both overloads end here. initialText is ignored.
		this.IsShowTextInputDialogCalled = true;
		// "Test" unless a test assigns another value, including null.
		return this.ShowTextInputDialogResult;
	}
}
