/*
 * Runs an Avalonia dialog that takes an email address and authorization code, registers them with
 * the default product manager, starts online activation and reports the result. OnOpened
 * subscribes to ProductStateChanged and fills the fields from any existing registration.
 * ActivateProduct adds or replaces the product and calls ActivateProductOnline. A later change to
 * Activated or Unknown goes to OnProductActivationCompleted, which shows a message and then
 * closes, retries or refocuses. The isNewProduct flag is shared by these paths so that a product
 * this dialog registered is removed if it ends unactivated. WaitForClosingDialogAsync completes in
 * OnClosed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using CybeLor.AppSuite.Net;
using CybeLor.AppSuite.Product;
using CybeLor.AppSuite.Xaml;
using CybeLor.Collections;
using CybeLor.Configuration;
using CybeLor.Controls;
using CybeLor.Logging;
using CybeLor.Threading;
using System;
using System.Threading.Tasks;

namespace CybeLor.AppSuite.Controls
{
	/// <summary>
	/// Implementation of <see cref="ProductActivationDialog"/>.
	/// </summary>
	class ProductActivationDialogImpl : Dialog<IAppSuiteApplication>
	{
		// Static fields.
		static readonly StyledProperty<string?> MessageProperty = AvaloniaProperty.Register<ProductActivationDialogImpl, string?>("Message");
		/// <summary>
		/// True from ActivateProduct until OnProductActivationCompleted; while set,
		/// UpdateIsActivationAllowed forces IsActivationAllowed to false.
		/// </summary>
		static readonly StyledProperty<bool> IsActivatingProperty = AvaloniaProperty.Register<ProductActivationDialogImpl, bool>("IsActivating");
		/// <summary>
		/// Written only by UpdateIsActivationAllowed; ActivateProduct returns at once while it is
		/// false.
		/// </summary>
		static readonly StyledProperty<bool> IsActivationAllowedProperty = AvaloniaProperty.Register<ProductActivationDialogImpl, bool>("IsActivationAllowed");


		// Fields.
		readonly TaskCompletionSource closingTaskSource = new();
		readonly TextBox authCodeTextBox;
		readonly EmailAddressTextBox emailAddressTextBox;
		/// <summary>
		/// Set whenever this dialog adds or re-adds the product and never cleared, so the failure
		/// path and OnClosed may both remove it unless it became Activated.
		/// </summary>
		bool isNewProduct;
		/// <summary>
		/// Input changes only Schedule this update; Execute is used where the flag must be correct
		/// immediately, such as around an activation.
		/// </summary>
		readonly ScheduledAction updateIsActivationAllowedAction;


		/// <summary>
		/// Initialize new <see cref="ProductActivationDialogImpl"/> instance.
		/// </summary>
		public ProductActivationDialogImpl()
		{
			// The XAML must be loaded before FindControl, or the named controls would not exist
			// yet.
			AvaloniaXamlLoader.Load(this);
			this.updateIsActivationAllowedAction = new(this.UpdateIsActivationAllowed);
			this.authCodeTextBox = this.FindControl<TextBox>(nameof(authCodeTextBox)).AsNonNull().Also(it =>
			{
				it.GetObservable(TextBox.TextProperty).Subscribe(_ => this.updateIsActivationAllowedAction.Schedule());
			});
			this.emailAddressTextBox = this.FindControl<EmailAddressTextBox>(nameof(emailAddressTextBox)).AsNonNull().Also(it =>
			{
				// Both the validity and the parsed object of the email box feed
				// UpdateIsActivationAllowed, so either change triggers a recompute.
				it.GetObservable(ObjectTextBox.IsTextValidProperty).Subscribe(_ => this.updateIsActivationAllowedAction.Schedule());
				it.GetObservable(UriTextBox.ObjectProperty).Subscribe(_ => this.updateIsActivationAllowedAction.Schedule());
			});
			// Tunnel routing lets the dialog see Enter and Escape before the focused text boxes
			// handle the key.
			this.AddHandler(KeyUpEvent, (_, e) => this.OnPreviewKeyUp(e), RoutingStrategies.Tunnel);
		}


		/// <summary>
		/// Activate product asynchronously.
		/// </summary>
		/// <returns>Task for activating product.</returns>
		public async Task ActivateProduct()
		{
			// check state
			if (!this.GetValue(IsActivationAllowedProperty))
				return;
			// Shows its own message dialog on failure, so returning here needs no further
			// feedback.
			if (!await this.CheckPreconditionAsync())
				return;

			// get parameters
			var productId = this.ProductId.AsNonNull();
			var productManager = ProductManager.Default;
			// The email comes from the parsed object's AbsolutePath, with a leading "//" cut off,
			// so "//x" becomes "x".
			var emailAddress = this.emailAddressTextBox.Object!.AbsolutePath.Let(it =>
			{
				if (it.StartsWith("//"))
					return it[2..];
				return it;
			});
			var authCode = this.authCodeTextBox.Text.AsNonNull().Trim();

			// add product
			if (!productManager.HasProduct(productId))
			{
				// Not registered yet, so it is added and marked as owned by this dialog.
				this.Logger.LogTrace("Add product '{productId}'", productId);
				this.isNewProduct = true;
				productManager.AddProduct(productId, authCode, emailAddress);
			}
			else if (productManager.TryGetProductEmailAddress(productId, out var existingEmailAddress)
				&& productManager.TryGetProductAuthorizationCode(productId, out var existingAuthCode))
			{
				// Already registered with readable values: it is replaced only if either value
				// differs. Identical input leaves isNewProduct untouched, so the registration
				// survives a failed attempt.
				if (emailAddress != existingEmailAddress 
					|| authCode != existingAuthCode)
				{
					this.Logger.LogTrace("Update product '{productId}'", productId);
					this.isNewProduct = true;
					productManager.RemoveProduct(productId);
					productManager.AddProduct(productId, authCode, emailAddress);
				}
			}
			else
			{
				// Registered, but the email or code can't be read, so the entry is rebuilt from
				// the current input.
				this.Logger.LogError("Product '{productId}' is in strange state while activating", productId);
				this.isNewProduct = true;
				productManager.RemoveProduct(productId);
				productManager.AddProduct(productId, authCode, emailAddress);
			}

			// focus on activate button and trigger VALIDATION of email address
			if (this.emailAddressTextBox.IsFocused || this.authCodeTextBox.IsFocused)
				this.FindControl<Control>("activateButton")?.Focus();

			// reset state
			this.SetValue(IsActivatingProperty, true);
			// Run now rather than scheduled, so IsActivationAllowed turns false before another
			// Enter could start a second activation.
			this.updateIsActivationAllowedAction.Execute();

			// activate
			productManager.ActivateProductOnline(productId);
		}


		// Check precondition.
		async Task<bool> CheckPreconditionAsync()
		{
			// check network
			if (!NetworkManager.Default.IsNetworkConnected)
			{
				await new MessageDialog { Icon = MessageDialogIcon.Information, Message = this.Application.GetObservableString("ProductActivationDialog.NetworkNotConnected") }.ShowDialog(this);
				return false;
			}
			// Even with a connection, a missing primary physical address blocks activation with a
			// warning.
			if (NetworkManager.Default.PrimaryPhysicalAddress is null)
			{
				await new MessageDialog { Icon = MessageDialogIcon.Warning, Message = this.Application.GetObservableString("ProductActivationDialog.NoNetworkAdapter") }.ShowDialog(this);
				return false;
			}
			return true;
		}


		// Called when closed.
		protected override void OnClosed(EventArgs e)
		{
			// Removes the product on close only if this dialog registered it and its state can be
			// read and is not Activated. If the state can't be read, the product is kept.
			if (this.isNewProduct
				&& this.ProductId is not null
				&& ProductManager.Default.TryGetProductState(this.ProductId, out var state)
				&& state != ProductState.Activated)
			{
				ProductManager.Default.RemoveProduct(this.ProductId);
			}
			// Unsubscribing stops the manager from calling into a closed dialog.
			ProductManager.Default.ProductStateChanged -= this.OnProductStateChanged;
			// Completes the task returned by WaitForClosingDialogAsync.
			this.closingTaskSource.SetResult();
			base.OnClosed(e);
		}


		// Called when opened.
		protected override void OnOpened(EventArgs e)
		{
			// call base
			base.OnOpened(e);

			// check parameter
			if (!string.IsNullOrEmpty(this.ProductId))
			{
				// subscribe product manager
				var productManager = ProductManager.Default;
				// Subscribed only when a ProductId is given; with none, the dialog posts Close
				// instead.
				productManager.ProductStateChanged += this.OnProductStateChanged;

				// check registered product
				if (productManager.HasProduct(this.ProductId))
				{
					if (productManager.TryGetProductEmailAddress(this.ProductId, out var emailAddress))
						this.emailAddressTextBox.Text = emailAddress;
					if (productManager.TryGetProductAuthorizationCode(this.ProductId, out var authCode))
						this.authCodeTextBox.Text = authCode;
					if (productManager.TryGetProductState(this.ProductId, out var state))
					{
						// An activation already in progress shows as activating. An activated
						// product goes straight to the completion path and returns, skipping
						// message binding and the precondition check.
						switch (state)
						{
							case ProductState.Activating:
								this.SetValue(IsActivatingProperty, true);
								break;
							case ProductState.Activated:
								this.OnProductActivationCompleted(ProductState.Activated);
								return;
						}
					}
				}

				// bind title and message
				if (productManager.TryGetProductName(this.ProductId, out IObservable<string>? productName))
				{
#pragma warning disable CS8604
					// With a product name, the message is the "Message2" format with the name as
					// Arg1; otherwise it falls back to "Message1".
					this.Bind(MessageProperty, new FormattedString().Also(it =>
					{
						it.Bind(FormattedString.Arg1Property, productName);
						it.Bind(FormattedString.FormatProperty, this.Application.GetObservableString("ProductActivationDialog.Message2"));
					}));
#pragma warning restore CS8604
				}
				else
					this.Bind(MessageProperty, this.Application.GetObservableString("ProductActivationDialog.Message1"));

				// hide title or message
				var titleTextBlock = this.Get<Control>("titleTextBlock");
				var msgTextBlock = this.Get<Control>("msgTextBlock");
				// Only the taller of the two text blocks stays visible; on equal height the title
				// is kept.
				if (titleTextBlock.Bounds.Height >= msgTextBlock.Bounds.Height)
					msgTextBlock.IsVisible = false;
				else
					titleTextBlock.IsVisible = false;

				// [Workaround] Update IsActivationAllowed because sometimes it keeps as false
				this.updateIsActivationAllowedAction.Schedule();

				// check system state
				this.SynchronizationContext.Post(async () =>
				{
					// Posted so the check runs after opening completes; failure closes the dialog
					// and success focuses the email box.
					if (!await this.CheckPreconditionAsync())
						this.Close();
					else
						this.emailAddressTextBox.Focus();
				});
			}
			else
				this.SynchronizationContext.Post(this.Close);
		}


		// Called when key up with tunnel strategy.
		void OnPreviewKeyUp(KeyEventArgs e)
		{
			// check key
			if (e.Key == Key.Escape)
			{
				// Escape closes the dialog through a post rather than inside the key handler.
				this.SynchronizationContext.Post(this.Close);
				return;
			}
			if (e.Key != Key.Enter)
				return;
			
			// focus on next control
			if (this.emailAddressTextBox.IsFocused)
			{
				// Enter in the email box validates it and moves focus on to the code box only when
				// a parsed address exists.
				this.emailAddressTextBox.Validate();
				if (this.emailAddressTextBox.IsTextValid 
					&& this.emailAddressTextBox.Object is not null)
				{
					this.SynchronizationContext.Post(() => this.authCodeTextBox.Focus());
				}
			}
			else if (this.authCodeTextBox.IsFocused
				&& !string.IsNullOrWhiteSpace(this.authCodeTextBox.Text))
			{
				// Enter in a non-blank code box rechecks the email first, sending focus back to it
				// if invalid. Otherwise any pending flag update is flushed so the
				// IsActivationAllowed check sees current input.
				this.emailAddressTextBox.Validate();
				if (!this.emailAddressTextBox.IsTextValid
					|| this.emailAddressTextBox.Object is null)
				{
					this.SynchronizationContext.Post(() => this.emailAddressTextBox.Focus());
					return;
				}
				this.updateIsActivationAllowedAction.ExecuteIfScheduled();
				if (this.GetValue(IsActivationAllowedProperty))
					this.ActivateProduct();
			}
		}


		// Called when activation completed.
		async Task OnProductActivationCompleted(ProductState state)
		{
			// reset state
			this.SetValue(IsActivatingProperty, false);
			// Clears the activating state and recomputes at once so input is enabled before any
			// message is shown.
			this.updateIsActivationAllowedAction.Execute();

			// get product name
			if (!ProductManager.Default.TryGetProductName(this.ProductId, out string? productName))
				productName = this.ProductId;

			// show message
			var failure = ProductActivationFailure.Unknown;
			var dialog = new MessageDialog();
			if (state == ProductState.Activated)
			{
				dialog.Icon = MessageDialogIcon.Success;
#pragma warning disable CS8604
				dialog.Message = new FormattedString().Also(it =>
				{
					it.Arg1 = productName;
					it.Bind(FormattedString.FormatProperty, this.Application.GetObservableString("ProductActivationDialog.ActivationCompleted"));
				});
#pragma warning restore CS8604
			}
			else if (ProductManager.Default.TryGetProductActivationFailure(this.ProductId, out failure))
			{
				// Too many devices is treated as recoverable and shown as a warning; every other
				// recorded failure is shown as an error.
				dialog.Icon = failure == ProductActivationFailure.TooManyDevices ? MessageDialogIcon.Warning : MessageDialogIcon.Error;
				dialog.Message = failure switch
				{
					ProductActivationFailure.TooManyDevices => this.Application.GetFormattedString("ProductActivationDialog.ActivationFailed.TooManyDevices", productName),
					ProductActivationFailure.InvalidAuthCode => this.Application.GetFormattedString("ProductActivationDialog.ActivationFailed.InvalidAuthCode", productName),
					ProductActivationFailure.AlreadyActivated => this.Application.GetFormattedString("ProductActivationDialog.ActivationFailed.AlreadyActivated", productName),
					_ => this.Application.GetFormattedString("ProductActivationDialog.ActivationFailed.Unknown", productName),
				};
			}
			else
			{
				// Not activated with no recorded failure counts as an unknown failure.
				dialog.Icon = MessageDialogIcon.Error;
				dialog.Message = this.Application.GetFormattedString("ProductActivationDialog.ActivationFailed.Unknown", productName);
			}
			await dialog.ShowDialog(this);

			// close activation dialog
			if (state == ProductState.Activated)
			{
				(this.Content as Control)?.Let(it => it.IsEnabled = false);
				// Disables the content, pauses 300 ms, then closes.
				await Task.Delay(300);
				this.Close();
			}

			// done for different failure
			else switch (failure)
			{
				case ProductActivationFailure.TooManyDevices:
					// The user may pick a device to remove; if one is returned, a new activation
					// is posted. The removal below runs first, so the posted ActivateProduct finds
					// no product and adds it again.
					var activeDeviceToRemove = await new RemoveProductActiveDeviceDialog
					{
						ProductId = this.ProductId,
					}.ShowDialog<ActiveDeviceInfo?>(this);
					if (activeDeviceToRemove is not null)
						this.SynchronizationContext.Post(() => this.ActivateProduct());
					break;
				case ProductActivationFailure.InvalidAuthCode:
					// Focuses and selects the whole code so it can be retyped.
					this.authCodeTextBox.Focus();
					this.authCodeTextBox.SelectAll();
					break;
				case ProductActivationFailure.AlreadyActivated:
					(this.Content as Control)?.Let(it => it.IsEnabled = false);
					await Task.Delay(300);
					// Returns before the removal below; OnClosed still removes the product if this
					// dialog added it and it isn't Activated.
					this.Close();
					return;
			}

			// remove product if error occurred
			if (state != ProductState.Activated
				&& this.isNewProduct
				&& this.ProductId is not null)
			{
				// After a failure, a product registered by this dialog is dropped so a later
				// attempt starts from an unregistered product.
				ProductManager.Default.RemoveProduct(this.ProductId);
			}
		}


		// Called when product state changed.
		void OnProductStateChanged(IProductManager productManager, string productId)
		{
			// Events for other products are ignored.
			if (productId != this.ProductId)
				return;
			if (ProductManager.Default.TryGetProductState(productId, out var state))
			{
				switch (state)
				{
					// Unknown is treated as a finished, failed activation. Activating and any
					// other states cause no action here.
					case ProductState.Unknown:
					case ProductState.Activated:
						this.OnProductActivationCompleted(state);
						break;
				}
			}
		}


		/// <summary>
		/// Identifier of product to activate.
		/// </summary>
		public string? ProductId { get; init; }
		
		
		// Update IsActivationAllowed property.
		void UpdateIsActivationAllowed()
		{
			// Disallowed while activating, or unless the email is valid and parsed and the code is
			// non-blank.
			if (this.GetValue(IsActivatingProperty))
			{
				this.SetValue(IsActivationAllowedProperty, false);
				return;
			}
			if (!this.emailAddressTextBox.IsTextValid
				|| this.emailAddressTextBox.Object is null
				|| string.IsNullOrWhiteSpace(this.authCodeTextBox.Text))
			{
				this.SetValue(IsActivationAllowedProperty, false);
				return;
			}
			this.SetValue(IsActivationAllowedProperty, true);
		}


		// Wait for closing of dialog.
		public Task WaitForClosingDialogAsync() => this.closingTaskSource.Task;
	}
}
