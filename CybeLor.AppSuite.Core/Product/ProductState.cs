namespace CybeLor.AppSuite.Product;

/// <summary>
/// State of product.
/// </summary>
public enum ProductState
{
	/// <summary>
	/// Not activated.
	/// </summary>
	Unknown,
	/// <summary>
	/// Being activated.
	/// </summary>
	Activating,
	/// <summary>
	/// Activated.
	/// </summary>
	Activated,
}


/// <summary>
/// Reason of failure of product activation.
/// </summary>
public enum ProductActivationFailure
{
	/// <summary>
	/// Unknown reason.
	/// </summary>
	Unknown,
	/// <summary>
	/// The product has been activated on too many devices.
	/// </summary>
	TooManyDevices,
	/// <summary>
	/// Invalid authorization code.
	/// </summary>
	InvalidAuthCode,
	/// <summary>
	/// The product has already been activated.
	/// </summary>
	AlreadyActivated,
}
