using CybeLor.AppSuite.Drawing;
using CybeLor.AppSuite.IO;

namespace CybeLor.AppSuite;

/// <summary>
/// Proprietary <see cref="IAppSuiteApplication"/>.
/// </summary>
public interface IProprietaryApplication : IAppSuiteApplication
{ }


/// <summary>
/// Extensions for <see cref="IProprietaryApplication"/>.
/// </summary>
public static class ProprietaryApplicationExtensions
{
	/// <summary>
	/// Check whether the instance is <see cref="IProprietaryApplication"/> or not.
	/// </summary>
	/// <param name="app"><see cref="CybeLor.IApplication"/>.</param>
	/// <returns>True if the instance is <see cref="IProprietaryApplication"/>.</returns>
	public static bool IsProprietary(this CybeLor.IApplication app) => app is IProprietaryApplication;
}
