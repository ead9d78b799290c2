namespace CybeLor.AppSuite;

/// <summary>
/// Base implementation of <see cref="IProprietaryApplication"/>.
/// </summary>
public abstract class ProprietaryAppSuiteApplication : AppSuiteApplication, IProprietaryApplication
{ }
