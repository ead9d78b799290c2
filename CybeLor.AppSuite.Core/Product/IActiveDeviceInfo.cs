using System;

namespace CybeLor.AppSuite.Product;

/// <summary>
/// Information of a device on which a product is activated.
/// </summary>
public interface IActiveDeviceInfo
{
	/// <summary>
	/// Get time of activation on the device.
	/// </summary>
	DateTime ActivationTime { get; }


	/// <summary>
	/// Get identifier of the device.
	/// </summary>
	string Id { get; }


	/// <summary>
	/// Check whether the device is the current one or not.
	/// </summary>
	bool IsCurrentDevice { get; }


	/// <summary>
	/// Get name of the device.
	/// </summary>
	string Name { get; }
}
