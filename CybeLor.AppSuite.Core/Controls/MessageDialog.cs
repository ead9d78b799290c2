using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using System;
using System.Threading.Tasks;

namespace CybeLor.AppSuite.Controls;

/// <summary>
/// Dialog which shows a message with an icon.
/// </summary>
public class MessageDialog
{
	/// <summary>
	/// Get or set icon of message.
	/// </summary>
	public MessageDialogIcon Icon { get; set; }


	/// <summary>
	/// Get or set message: a <see cref="string"/>, an <see cref="IObservable{T}"/> of string or a <see cref="FormattedString"/>.
	/// </summary>
	public object? Message { get; set; }


	/// <summary>
	/// Show the dialog and wait for its closing.
	/// </summary>
	/// <param name="owner">Owner window.</param>
	/// <returns>Task of showing dialog.</returns>
	public async Task<MessageDialogResult> ShowDialog(Avalonia.Controls.Window owner)
	{
		var image = new Image();
		image[!Image.SourceProperty] = new DynamicResourceExtension($"Image/Icon.{this.Icon}");
		await new MessageDialogWindow(image, this.Message, true).ShowDialog(owner);
		return MessageDialogResult.OK;
	}
}


/// <summary>
/// Window of <see cref="MessageDialog"/> and <see cref="ProcessingDialog"/>.
/// </summary>
class MessageDialogWindow : Dialog<IAppSuiteApplication>
{
	/// <summary>
	/// Initialize new <see cref="MessageDialogWindow"/> instance.
	/// </summary>
	/// <param name="icon">Icon.</param>
	/// <param name="message">Message.</param>
	/// <param name="hasButton">Whether OK button is shown, which Enter and Escape press.</param>
	public MessageDialogWindow(Control icon, object? message, bool hasButton)
	{
		var messageTextBlock = new TextBlock { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
		if (message is IObservable<string?> observableMessage)
			messageTextBlock.Bind(TextBlock.TextProperty, observableMessage);
		else
			messageTextBlock.Text = message as string;
		Grid.SetColumn(messageTextBlock, 1);
		var content = new DockPanel();
		if (hasButton)
		{
			var button = new Button { Content = this.Application.GetString("Common.OK"), IsCancel = true, IsDefault = true };
			button.Click += (_, _) => this.Close();
			var buttonPanel = new Border { Child = new StackPanel { Children = { button } } };
			buttonPanel.Classes.Add("Dialog_ControlButtonsPanel");
			buttonPanel.Child.Classes.Add("Dialog_ControlButtonsPanel");
			DockPanel.SetDock(buttonPanel, Dock.Bottom);
			content.Children.Add(buttonPanel);
		}
		var contentPanel = new Grid { ColumnDefinitions = new("Auto,*"), Children = { icon, messageTextBlock } };
		contentPanel.Classes.Add("Dialog_IconContentPanel");
		content.Children.Add(contentPanel);
		this.Content = content;
		this.Width = 400;
	}
}
