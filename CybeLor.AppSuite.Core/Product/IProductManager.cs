using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace CybeLor.AppSuite.Product;

/// <summary>
/// Registry of products of application and their licences.
/// </summary>
public interface IProductManager
{
	/// <summary>
	/// Start activating a registered product with the licence server.
	/// </summary>
	/// <param name="productId">Product ID.</param>
	void ActivateProductOnline(string productId);


	/// <summary>
	/// Register a product.
	/// </summary>
	/// <param name="productId">Product ID.</param>
	/// <param name="authorizationCode">Authorization code.</param>
	/// <param name="emailAddress">E-mail address of licence.</param>
	void AddProduct(string productId, string authorizationCode, string emailAddress);


	/// <summary>
	/// Check whether a product is registered or not.
	/// </summary>
	/// <param name="productId">Product ID.</param>
	/// <returns>True if the product is registered.</returns>
	bool HasProduct(string productId);


	/// <summary>
	/// Raised on application thread when state of a product changed.
	/// </summary>
	event Action<IProductManager, string>? ProductStateChanged;


	/// <summary>
	/// Unregister a product.
	/// </summary>
	/// <param name="productId">Product ID.</param>
	/// <returns>True if the product was registered.</returns>
	bool RemoveProduct(string productId);


	/// <summary>
	/// Remove a device from the active devices of a product with the licence server.
	/// </summary>
	/// <param name="productId">Product ID.</param>
	/// <param name="deviceId">ID of device.</param>
	/// <returns>Task of removal, true if the device was removed.</returns>
	Task<bool> RemoveProductActiveDevice(string productId, string deviceId);


	/// <summary>
	/// Get reason of the last failed activation of a product.
	/// </summary>
	bool TryGetProductActivationFailure(string productId, out ProductActivationFailure failure);


	/// <summary>
	/// Get devices on which a product is activated.
	/// </summary>
	bool TryGetProductActiveDevices(string productId, [NotNullWhen(true)] out IActiveDeviceInfo[]? devices);


	/// <summary>
	/// Get authorization code of a product.
	/// </summary>
	bool TryGetProductAuthorizationCode(string productId, [NotNullWhen(true)] out string? authorizationCode);


	/// <summary>
	/// Get e-mail address of licence of a product.
	/// </summary>
	bool TryGetProductEmailAddress(string productId, [NotNullWhen(true)] out string? emailAddress);


	/// <summary>
	/// Get name of a product if it is known.
	/// </summary>
	bool TryGetProductName(string productId, [NotNullWhen(true)] out string? name);


	/// <summary>
	/// Get observable name of a product if it is known.
	/// </summary>
	bool TryGetProductName(string productId, [NotNullWhen(true)] out IObservable<string>? name);


	/// <summary>
	/// Get state of a product.
	/// </summary>
	bool TryGetProductState(string productId, out ProductState state);
}
