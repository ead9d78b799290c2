using CybeLor.AppSuite.Scripting;

namespace CybeLor.AppSuite;

/// <summary>
/// Base implementation of <see cref="IProprietaryApplication"/>.
/// </summary>
public abstract class ProprietaryAppSuiteApplication : AppSuiteApplication, IProprietaryApplication
{
	// Fields.
	ScriptManagerImpl? scriptManager;


	/// <summary>
	/// Get the script manager, created and initialized on the application thread when it is first asked for.
	/// </summary>
	internal IScriptManager ScriptManager
	{
		get
		{
			if (this.scriptManager is null)
			{
				this.scriptManager = new ScriptManagerImpl(this);
				this.scriptManager.InitializeAsync();
			}
			return this.scriptManager;
		}
	}
}
