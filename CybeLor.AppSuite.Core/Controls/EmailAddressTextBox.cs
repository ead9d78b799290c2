using CybeLor.Controls;
using System;
using System.Net.Mail;

namespace CybeLor.AppSuite.Controls;

/// <summary>
/// <see cref="UriTextBox"/> to input an e-mail address; its object is the URI "mailto://address", whose path is "//address".
/// </summary>
public class EmailAddressTextBox : UriTextBox
{
	/// <inheritdoc/>
	protected override bool TryConvertToUri(string text, out Uri? uri)
	{
		uri = null;
		return MailAddress.TryCreate(text, out var address)
			&& address.Address == text
			&& Uri.TryCreate($"mailto://{text}", UriKind.Absolute, out uri);
	}
}
