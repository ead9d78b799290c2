using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using CybeLor.AppSuite.IO;
using CybeLor.AppSuite.Product;
using CybeLor.Collections;
using CybeLor.Threading;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CybeLor.AppSuite.Controls;

/// <summary>
/// Dialog to remove device which is bound with product license.
/// </summary>
class RemoveProductActiveDeviceDialog : InputDialog<IAppSuiteApplication>
{
	// Fields.
	readonly ListBox deviceListBox;
	readonly ObservableList<IActiveDeviceInfo> deviceList = new();


	// Static fields.
	static readonly StyledProperty<bool> IsRemovingDeviceProperty = AvaloniaProperty.Register<RemoveProductActiveDeviceDialog, bool>("IsRemovingDevice", false);


	/// <summary>
	/// Initialize new <see cref="RemoveProductActiveDeviceDialog"/> instance.
	/// </summary>
	public RemoveProductActiveDeviceDialog()
	{
		// Devices is set before the XAML is loaded so that bindings to it find a list. It is a
		// read-only view over deviceList and follows later changes to it.
		this.Devices = this.deviceList.AsReadOnly();
		AvaloniaXamlLoader.Load(this);
		this.deviceListBox = this.Get<ListBox>("deviceListBox").Also(it =>
		{
			// The input is revalidated on every selection change, so the check on SelectedItem in
			// OnValidateInput stays current.
			it.GetObservable(SelectingItemsControl.SelectedItemProperty).Subscribe(_ =>
				this.InvalidateInput());
		});
	}


	/// <summary>
	/// Get or set target device to remove (called on <see cref="Window.Opened"/> event).
	/// </summary>
	public IActiveDeviceInfo? DeviceToRemove { get;init; }


	/// <summary>
	/// Get devices.
	/// </summary>
	public IList<IActiveDeviceInfo> Devices { get; }


	/// <inheritdoc/>
	protected override Task<object?> GenerateResultAsync(CancellationToken cancellationToken) => 
		Task.FromResult<object?>(this.deviceListBox.SelectedItem);
	
	
	/// <inheritdoc/>
    protected override void OnOpened(EventArgs e)
    {
	    // call super
	    base.OnOpened(e);

	    // check product ID
	    if (ProductId is null
		    || !ProductManager.Default.TryGetProductActiveDevices(ProductId, out var deviceArray))
	    {
		    // The dialog cannot work without a product ID or its device list. Closing is posted so
		    // that it runs after OnOpened returns.
		    this.SynchronizationContext.Post(this.Close);
		    return;
	    }

	    // sort devices
	    Array.Sort(deviceArray, (lhs, rhs) => rhs.ActivationTime.CompareTo(lhs.ActivationTime));

	    // update device list
	    this.deviceList.AddRange(deviceArray);
	    // With no activated devices there is nothing to choose, so the dialog closes.
	    if (this.deviceList.IsEmpty())
	    {
		    this.SynchronizationContext.Post(this.Close);
		    return;
	    }

	    // capture target device
	    var deviceToRemove = DeviceToRemove;

	    // move focus to list box
	    this.SynchronizationContext.Post(() =>
	    {
		    // move focus
		    this.deviceListBox.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
		    
		    // select and remove specified device
		    if (deviceToRemove is not null && this.deviceList.Contains(deviceToRemove))
		    {
			    // Any other selection is cleared so that the given device alone is selected,
			    // because the result is SelectedItem.
			    this.deviceListBox.SelectedItems?.Clear();
				this.deviceListBox.SelectedItem = deviceToRemove;
				// The removal starts right away, without the user pressing Remove.
				this.RemoveDevice();
		    }
	    });
    }


	/// <inheritdoc/>
	protected override bool OnValidateInput() => 
		base.OnValidateInput() && this.deviceListBox.SelectedItem is not null;


	/// <summary>
	/// Get or set product ID (called on <see cref="Window.Opened"/> event).
	/// </summary>
	public string? ProductId { get; init; }


	// Remove device.
	public async Task RemoveDevice()
	{
		// check state
		if (this.GetValue(IsRemovingDeviceProperty))
			return;
		
		// get device info
		if (this.deviceListBox.SelectedItem is not ActiveDeviceInfo deviceInfo)
			return;
		// RemoveDevice is public, so ProductId is checked here as well as in OnOpened.
		if (this.ProductId is null)
			return;

		// show processing dialog
		this.SetValue(IsRemovingDeviceProperty, true);
		// The flag disables the list and the Remove button, and a second call returns early while
		// it is set.
		var processingDialog = new ProcessingDialog
		{
			Message = new FormattedString().Also(it =>
			{
				it.Bind(FormattedString.FormatProperty, this.Application.GetObservableString("RemoveProductActiveDeviceDialog.RemovingDevice"));
				it.Arg1 = deviceInfo.Name;
			}),
		};
		processingDialog.ShowDialog(this);
		
		// remove device
		var result = await ProductManager.Default.RemoveProductActiveDevice(this.ProductId, deviceInfo.Id);
		
		// complete
		this.SetValue(IsRemovingDeviceProperty, false);
		// The flag is cleared before the outcome is handled, so the user can try again after a
		// failure.
		processingDialog.Complete();
		if (result)
			this.GenerateResultCommand.Execute(null);
		else
		{
			// show message
			await new MessageDialog
            {
                Icon = MessageDialogIcon.Warning,
                Message = this.Application.GetFormattedString("RemoveProductActiveDeviceDialog.FailedToRemoveDevice", deviceInfo.Name),
            }.ShowDialog(this);
			
			// update device list
			if (this.ProductId is not null
				&& ProductManager.Default.TryGetProductActiveDevices(this.ProductId, out var deviceArray))
			{
				// sort devices
				Array.Sort(deviceArray, (lhs, rhs) => rhs.ActivationTime.CompareTo(lhs.ActivationTime));

				// update device list
				this.deviceList.Clear();
				// After a failure the list is reloaded newest first. If no devices remain, the
				// dialog closes.
				this.deviceList.AddRange(deviceArray);
				if (this.deviceList.IsNotEmpty())
					this.deviceListBox.Focus(NavigationMethod.Unspecified, KeyModifiers.None);
				else
					this.Close();
			}
		}
	}
}
