using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using CybeLor.AppSuite.Controls;
using CybeLor.AppSuite.Product;
using CybeLor.Controls;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace CybeLor.Tests.Product;

/// <summary>
/// Tests of the product activation dialogs as the example opens them, with the licence stand-in which refuses.
/// </summary>
public class ProductActivationTests
{
	// Open the activation dialog over a new main window, once its e-mail box has the focus.
	static (Window Dialog, Task Closing) OpenDialog(string productId)
	{
		var owner = new Window();
		owner.Show();
		var closing = new ProductActivationDialog { ProductId = productId }.ShowDialog(owner);
		var dialog = owner.OwnedWindows.Single();
		WaitFor(() => dialog.Get<TextBox>("emailAddressTextBox").IsFocused);
		return (dialog, closing);
	}


	// Press and release a key.
	static void Press(Window window, PhysicalKey key)
	{
		window.KeyPressQwerty(key, RawInputModifiers.None);
		window.KeyReleaseQwerty(key, RawInputModifiers.None);
	}


	// Refusal by the licence server shows the message; then the product is removed unless the dialog did not register it.
	[AvaloniaTheory]
	[InlineData(false)]
	[InlineData(true)]
	public void RefusedActivationShowsMessage(bool isRegisteredBefore)
	{
		var productId = $"Refused{isRegisteredBefore}";
		if (isRegisteredBefore)
			ProductManager.Default.AddProduct(productId, "c1x2", "user@example.com");
		var (dialog, closing) = OpenDialog(productId);
		var activateButton = dialog.Get<Button>("activateButton");
		if (!isRegisteredBefore)
		{
			// Enter moves from the e-mail box to the code box
			dialog.KeyTextInput("user@example.com");
			Press(dialog, PhysicalKey.Enter);
			WaitFor(() => dialog.Get<TextBox>("authCodeTextBox").IsFocused);
			foreach (var c in "c1x2")
				dialog.KeyTextInput(c.ToString());
		}
		WaitFor(() => activateButton.IsEffectivelyEnabled);
		activateButton.Command!.Execute(null);
		Assert.True(dialog.GetLogicalDescendants().OfType<ProgressRing>().Single().IsVisible);
		Assert.True(ProductManager.Default.TryGetProductState(productId, out var state) && state == ProductState.Activating);

		// refusal message
		WaitFor(() => dialog.OwnedWindows.Count == 1);
		var messageWindow = dialog.OwnedWindows[0];
		Assert.Contains(messageWindow.GetLogicalDescendants().OfType<TextBlock>(), it => it.Text == $"Unable to activate {productId}: the e-mail address or authorization code is invalid.");
		messageWindow.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
		WaitFor(() => dialog.OwnedWindows.Count == 0);
		Dispatcher.UIThread.RunJobs();
		Assert.Equal(isRegisteredBefore, ProductManager.Default.HasProduct(productId));
		ProductManager.Default.RemoveProduct(productId);

		// Escape closes the dialog
		Press(dialog, PhysicalKey.Escape);
		WaitFor(() => closing.IsCompleted);
	}


	// Activate is enabled only while the e-mail address is valid and the code is not empty.
	[AvaloniaFact]
	public void ActivateFollowsFields()
	{
		var (dialog, _) = OpenDialog("Fields");
		var emailTextBox = dialog.Get<TextBox>("emailAddressTextBox");
		var authCodeTextBox = dialog.Get<TextBox>("authCodeTextBox");
		var activateButton = dialog.Get<Button>("activateButton");
		foreach (var (email, code, expected) in new[] { ("", "", false), ("user@example.com", "", false), ("user@", "c1x2", false), ("user@example.com", "c1x2", true), ("", "c1x2", false) })
		{
			emailTextBox.Text = email;
			authCodeTextBox.Text = code;
			Thread.Sleep(50);
			Dispatcher.UIThread.RunJobs();
			Assert.Equal(expected, activateButton.IsEffectivelyEnabled);
		}
		dialog.Close();
	}


	// The code box takes only 0-9 and a-z, typed or pasted.
	[AvaloniaFact]
	public async Task CodeBoxFiltersInput()
	{
		var (dialog, _) = OpenDialog("Filter");
		var authCodeTextBox = dialog.Get<TextBox>("authCodeTextBox");
		authCodeTextBox.Focus();
		foreach (var c in "A1-b c")
			dialog.KeyTextInput(c.ToString());
		Assert.Equal("1bc", authCodeTextBox.Text);
		await dialog.Clipboard!.SetTextAsync("X9-y ,z");
		authCodeTextBox.Paste();
		WaitFor(() => authCodeTextBox.Text != "1bc");
		Assert.Equal("1bc9yz", authCodeTextBox.Text);
		dialog.Close();
	}


	// The remove-device dialog closes at once, without result, for a product without active devices or not registered.
	[AvaloniaFact]
	public void RemoveDeviceDialogClosesWithoutDevices()
	{
		var owner = new Window();
		owner.Show();
		ProductManager.Default.AddProduct("NoDevices", "c1x2", "user@example.com");
		foreach (var productId in new[] { "NoDevices", "Unregistered" })
		{
			var result = new RemoveProductActiveDeviceDialog { ProductId = productId }.ShowDialog<IActiveDeviceInfo?>(owner);
			WaitFor(() => result.IsCompleted);
			Assert.Null(result.Result);
		}
		ProductManager.Default.RemoveProduct("NoDevices");
	}


	// Run jobs of application thread until the condition is met.
	static void WaitFor(Func<bool> condition)
	{
		var deadline = DateTime.Now.AddSeconds(10);
		while (!condition())
		{
			Assert.True(DateTime.Now < deadline, "Timed out.");
			Dispatcher.UIThread.RunJobs();
			Thread.Sleep(10);
		}
	}
}
