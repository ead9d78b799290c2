using System;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;

namespace CybeLor.AppSuite.Net;

/// <summary>
/// State of network of the machine.
/// </summary>
public class NetworkManager : INotifyPropertyChanged
{
	// Static fields.
	static readonly Lazy<NetworkManager> defaultInstance = new(() => new NetworkManager());


	// Constructor.
	NetworkManager()
	{
		NetworkChange.NetworkAvailabilityChanged += (_, _) => this.Update();
		NetworkChange.NetworkAddressChanged += (_, _) => this.Update();
		this.Update();
	}


	/// <summary>
	/// Get default instance.
	/// </summary>
	public static NetworkManager Default => defaultInstance.Value;


	/// <summary>
	/// Check whether network is connected or not.
	/// </summary>
	public bool IsNetworkConnected { get; private set; }


	/// <summary>
	/// Get physical address of primary network interface, or null if there is no such interface.
	/// </summary>
	public PhysicalAddress? PrimaryPhysicalAddress { get; private set; }


	/// <summary>
	/// Raised when property changed.
	/// </summary>
	public event PropertyChangedEventHandler? PropertyChanged;


	// Update state from network interfaces.
	void Update()
	{
		// The first interface which is up and has a hardware address is the primary one.
		var address = Global.RunOrDefault(() => NetworkInterface.GetAllNetworkInterfaces()
			.Where(it => it.OperationalStatus == OperationalStatus.Up && it.NetworkInterfaceType != NetworkInterfaceType.Loopback)
			.Select(it => it.GetPhysicalAddress())
			.FirstOrDefault(it => it.GetAddressBytes().Any(b => b != 0)));
		var isConnected = Global.RunOrDefault(NetworkInterface.GetIsNetworkAvailable);
		bool isAddressChanged, isConnectedChanged;
		lock (this)
		{
			isAddressChanged = !Equals(this.PrimaryPhysicalAddress, address);
			isConnectedChanged = this.IsNetworkConnected != isConnected;
			this.PrimaryPhysicalAddress = address;
			this.IsNetworkConnected = isConnected;
		}
		if (isAddressChanged)
			this.PropertyChanged?.Invoke(this, new(nameof(PrimaryPhysicalAddress)));
		if (isConnectedChanged)
			this.PropertyChanged?.Invoke(this, new(nameof(IsNetworkConnected)));
	}
}
