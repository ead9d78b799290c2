/*
 * Holds a read-only record of one activated device: its id, name, activation time and a
 * current-device flag, all set once by an internal constructor.
 */
using System;

namespace CybeLor.AppSuite.Product;

/// <summary>
/// <see cref="IActiveDeviceInfo"/> implementation.
/// </summary>
public class ActiveDeviceInfo : IActiveDeviceInfo
{
	// Constructor.
	internal ActiveDeviceInfo(string id, string name, DateTime activationTime, bool isCurrent)
	{
		// Every argument is stored as passed, with no checks, so a null id or name is kept as
		// null.
		this.ActivationTime = activationTime;
		this.Id = id;
		this.IsCurrentDevice = isCurrent;
		this.Name = name;
	}


	/// <inheritdoc/>
	public DateTime ActivationTime { get; }


	/// <inheritdoc/>
	public string Id { get; }


	/// <inheritdoc/>
	public bool IsCurrentDevice { get; }

	
	/// <inheritdoc/>
	public string Name { get; }
}
