using CybeLor.AppSuite.Net;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;

namespace CybeLor.AppSuite.Product;

/// <summary>
/// <see cref="IProductManager"/> of application, which asks the licence server. It is used on application thread.
/// </summary>
public class ProductManager : IProductManager
{
	// Registered product.
	class ProductInfo(string authorizationCode, string emailAddress)
	{
		public IActiveDeviceInfo[] ActiveDevices = [];
		public readonly string AuthorizationCode = authorizationCode;
		public readonly string EmailAddress = emailAddress;
		public ProductActivationFailure? Failure;
		public ProductState State;
	}


	// Fields.
	readonly Dictionary<string, ProductInfo> products = new();


	// Constructor.
	ProductManager()
	{ }


	/// <inheritdoc/>
	public async void ActivateProductOnline(string productId)
	{
		// check state
		if (!this.products.TryGetValue(productId, out var product) || product.State == ProductState.Activating)
			return;
		product.Failure = null;
		this.SetProductState(productId, product, ProductState.Activating);

		// ask licence server; called on application thread, so it also continues there
		var deviceId = NetworkManager.Default.PrimaryPhysicalAddress?.ToString() ?? "";
		var (failure, devices) = await LicenceServer.ActivateAsync(productId, product.EmailAddress, product.AuthorizationCode, deviceId, Environment.MachineName);

		// A product removed or registered again meanwhile is not touched.
		if (!this.products.TryGetValue(productId, out var currentProduct) || currentProduct != product)
			return;
		product.ActiveDevices = devices;
		product.Failure = failure;
		this.SetProductState(productId, product, failure is null ? ProductState.Activated : ProductState.Unknown);
	}


	/// <inheritdoc/>
	public void AddProduct(string productId, string authorizationCode, string emailAddress) =>
		this.products.Add(productId, new(authorizationCode, emailAddress));


	/// <summary>
	/// Get default instance.
	/// </summary>
	public static IProductManager Default { get; } = new ProductManager();


	/// <inheritdoc/>
	public bool HasProduct(string productId) => this.products.ContainsKey(productId);


	/// <inheritdoc/>
	public event Action<IProductManager, string>? ProductStateChanged;


	/// <inheritdoc/>
	public bool RemoveProduct(string productId) => this.products.Remove(productId);


	/// <inheritdoc/>
	public async Task<bool> RemoveProductActiveDevice(string productId, string deviceId)
	{
		if (!this.products.TryGetValue(productId, out var product)
			|| !await LicenceServer.RemoveActiveDeviceAsync(product.AuthorizationCode, deviceId))
		{
			return false;
		}
		product.ActiveDevices = product.ActiveDevices.Where(it => it.Id != deviceId).ToArray();
		return true;
	}


	// Change state of product.
	void SetProductState(string productId, ProductInfo product, ProductState state)
	{
		product.State = state;
		this.ProductStateChanged?.Invoke(this, productId);
	}


	/// <inheritdoc/>
	public bool TryGetProductActivationFailure(string productId, out ProductActivationFailure failure)
	{
		var lastFailure = this.products.GetValueOrDefault(productId)?.Failure;
		failure = lastFailure ?? default;
		return lastFailure is not null;
	}


	/// <inheritdoc/>
	public bool TryGetProductActiveDevices(string productId, [NotNullWhen(true)] out IActiveDeviceInfo[]? devices)
	{
		// a copy, which the caller may sort
		devices = this.products.GetValueOrDefault(productId)?.ActiveDevices.ToArray();
		return devices is not null;
	}


	/// <inheritdoc/>
	public bool TryGetProductAuthorizationCode(string productId, [NotNullWhen(true)] out string? authorizationCode)
	{
		authorizationCode = this.products.GetValueOrDefault(productId)?.AuthorizationCode;
		return authorizationCode is not null;
	}


	/// <inheritdoc/>
	public bool TryGetProductEmailAddress(string productId, [NotNullWhen(true)] out string? emailAddress)
	{
		emailAddress = this.products.GetValueOrDefault(productId)?.EmailAddress;
		return emailAddress is not null;
	}


	/// <inheritdoc/>
	/// <remarks>A name is known if application has string "Product.{productId}".</remarks>
	public bool TryGetProductName(string productId, [NotNullWhen(true)] out string? name)
	{
		name = IAppSuiteApplication.CurrentOrNull?.GetString($"Product.{productId}");
		return name is not null;
	}


	/// <inheritdoc/>
	/// <remarks>A name is known if application has string "Product.{productId}".</remarks>
	public bool TryGetProductName(string productId, [NotNullWhen(true)] out IObservable<string>? name)
	{
		var app = IAppSuiteApplication.CurrentOrNull;
		name = app?.GetString($"Product.{productId}") is not null ? (IObservable<string>)app.GetObservableString($"Product.{productId}") : null;
		return name is not null;
	}


	/// <inheritdoc/>
	public bool TryGetProductState(string productId, out ProductState state)
	{
		state = this.products.GetValueOrDefault(productId)?.State ?? default;
		return this.products.ContainsKey(productId);
	}
}
