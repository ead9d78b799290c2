using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using System;
using System.Text;

namespace CybeLor.AppSuite.Controls;

/// <summary>
/// <see cref="TextBox"/> to input product's authroization code.
/// </summary>
class ProductAuthorizationCodeTextBox : TextBox
{
	/// <summary>
	/// Initialize new <see cref="ProductAuthorizationCodeTextBox"/> instance.
	/// </summary>
	public ProductAuthorizationCodeTextBox()
	{
		// handle pasting from clipboard
		this.PastingFromClipboard += async (_, e) =>
		{
			// Handled is set even when nothing valid was pasted, so the default paste never
			// inserts raw clipboard text.
			var textBuilder = new StringBuilder();
			try
			{
				// get string from clipboard
				var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
				// With no top-level or clipboard, or if reading throws, the builder stays empty
				// and nothing is inserted.
				if (clipboard != null)
					textBuilder.Append(await clipboard.TryGetTextAsync());
			}
			catch
			{ }

			// remove unexpected chars
			for (var i = textBuilder.Length - 1; i >= 0; --i)
			{
				// Walking backward keeps indices of unvisited chars stable after each Remove; e.g.
				// "A1-b" becomes "1b".
				if (!IsValidChar(textBuilder[i]))
					textBuilder.Remove(i, 1);
			}

			// insert text
			if (textBuilder.Length > 0)
				this.SelectedText = textBuilder.ToString();

			// mark as handled
			e.Handled = true;
		};
	}


	// Check whether char can be hanlded or not.
	static bool IsValidChar(char c) => ((c >= '0' && c <= '9')
		|| (c >= 'a' && c <= 'z'));


	// Called when text input.
	protected override void OnTextInput(TextInputEventArgs e)
	{
		// get input char
		var text = e.Text;

		// skip unexpected char
		if (String.IsNullOrWhiteSpace(text))
			e.Handled = true;
		else if (!IsValidChar(text[0]))
			e.Handled = true;

		// call base
		base.OnTextInput(e);
	}


	/// <inheritdoc/>
	protected override Type StyleKeyOverride { get; } = typeof(TextBox);
}
