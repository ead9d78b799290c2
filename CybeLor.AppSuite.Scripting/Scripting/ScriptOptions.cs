using CybeLor.AppSuite.Controls;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace CybeLor.AppSuite.Scripting;

/// <summary>
/// Options of script.
/// </summary>
public struct ScriptOptions
{
	/// <summary>
	/// Get or set type of context which script runs with, <see cref="IContext"/> if null.
	/// </summary>
	public Type? ContextType { get; set; }


	/// <summary>
	/// Get or set namespaces which script can use without importing them.
	/// </summary>
	public ISet<string>? ImportedNamespaces { get; set; }


	/// <summary>
	/// Get or set types which script can use by name without importing them.
	/// </summary>
	public ISet<Type>? ImportedTypes { get; set; }


	/// <summary>
	/// Get or set assemblies which script can use besides the default ones.
	/// </summary>
	public ISet<Assembly>? ReferencedAssemblies { get; set; }
}


// Assemblies and types which C# and JavaScript scripts can use.
static class ScriptImports
{
	// Default assemblies, those of Python scripts, loaded once per process.
	static List<Assembly>? DefaultAssemblies;


	// Get default assemblies, the referenced ones and those of imported types.
	public static ISet<Assembly> GetAssemblies(ScriptOptions options, ILogger logger)
	{
		var assemblies = new HashSet<Assembly>();
		lock (PythonScript.DefaultAssemblyNames)
		{
			// An assembly which fails to load is logged and skipped.
			if (DefaultAssemblies is null)
			{
				DefaultAssemblies = new();
				foreach (var name in PythonScript.DefaultAssemblyNames)
				{
					try
					{
						DefaultAssemblies.Add(AppDomain.CurrentDomain.Load(name));
					}
					catch (Exception ex)
					{
						logger.LogError(ex, "Unable to load default assembly '{name}'", name);
					}
				}
			}
			assemblies.UnionWith(DefaultAssemblies);
		}
		if (options.ReferencedAssemblies is not null)
			assemblies.UnionWith(options.ReferencedAssemblies);
		if (options.ImportedTypes is not null)
		{
			foreach (var type in options.ImportedTypes)
				assemblies.Add(type.Assembly);
		}
		return assemblies;
	}


	// Get imported types, with the types of user interaction when the context is interactive.
	public static IList<Type> GetTypes(ScriptOptions options)
	{
		var types = new List<Type>(options.ImportedTypes ?? new HashSet<Type>());
		if (typeof(IUserInteractiveContext).IsAssignableFrom(options.ContextType))
			types.AddRange([typeof(MessageDialogButtons), typeof(MessageDialogIcon), typeof(MessageDialogResult)]);
		return types;
	}
}
