namespace CybeLor.AppSuite.Controls;

/// <summary>
/// Buttons of message dialog.
/// </summary>
public enum MessageDialogButtons
{
	/// <summary>
	/// OK.
	/// </summary>
	OK,
	/// <summary>
	/// OK and Cancel.
	/// </summary>
	OKCancel,
	/// <summary>
	/// Yes and No.
	/// </summary>
	YesNo,
	/// <summary>
	/// Yes, No and Cancel.
	/// </summary>
	YesNoCancel,
}


/// <summary>
/// Icon of message dialog.
/// </summary>
public enum MessageDialogIcon
{
	/// <summary>
	/// Information.
	/// </summary>
	Information,
	/// <summary>
	/// Question.
	/// </summary>
	Question,
	/// <summary>
	/// Success.
	/// </summary>
	Success,
	/// <summary>
	/// Warning.
	/// </summary>
	Warning,
	/// <summary>
	/// Error.
	/// </summary>
	Error,
}


/// <summary>
/// Result of message dialog.
/// </summary>
public enum MessageDialogResult
{
	/// <summary>
	/// Cancel.
	/// </summary>
	Cancel,
	/// <summary>
	/// No.
	/// </summary>
	No,
	/// <summary>
	/// OK.
	/// </summary>
	OK,
	/// <summary>
	/// Yes.
	/// </summary>
	Yes,
}
