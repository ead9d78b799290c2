// Stand-in for the licence server which product activation (004) asks; the real server can't be
// had. It always refuses: every activation is refused as an invalid authorization code and every
// device removal fails; no key, setting or date changes that.
using System.Threading.Tasks;

namespace CybeLor.AppSuite.Product;

/// <summary>
/// Stand-in for the licence server.
/// </summary>
static class LicenceServer
{
	/// <summary>
	/// Activate a product on a device.
	/// </summary>
	/// <returns>Task of activation: the failure, or null and the active devices of the licence.</returns>
	public static async Task<(ProductActivationFailure? Failure, IActiveDeviceInfo[] Devices)> ActivateAsync(string productId, string emailAddress, string authCode, string deviceId, string deviceName)
	{
		// round trip of the request
		await Task.Delay(1000);
		return (ProductActivationFailure.InvalidAuthCode, []);
	}


	/// <summary>
	/// Remove a device from the devices activated with an authorization code.
	/// </summary>
	/// <returns>Task of removal, true if the device has been removed.</returns>
	public static async Task<bool> RemoveActiveDeviceAsync(string authCode, string deviceId)
	{
		// round trip of the request
		await Task.Delay(1000);
		return false;
	}
}
