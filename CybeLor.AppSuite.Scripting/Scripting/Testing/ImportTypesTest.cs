/*
 * Checks that a CLR type listed in ScriptOptions.ImportedTypes can be constructed and used by its
 * bare name inside a script. Each source creates a MockClrType, calls TestMethod and stores both
 * the result and the IsTestMethodCalled field in the context's Data dictionary. OnRunScriptAsync
 * then reads both keys back from the MockContext and asserts on them. MockClrType refuses
 * construction unless the current application is in testing mode.
 */
using CybeLor.AppSuite.Scripting;
using CybeLor.Collections;
using NUnit.Framework;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CybeLor.AppSuite.Scripting.Testing;

class ImportTypesTest : BaseScriptTest
{
	// Fields.
	ScriptOptions options;


	// Constructor.
	public ImportTypesTest(IAppSuiteApplication app) : base(app, "Import CLR Types")
	{ }


	// Create script.
	protected override IScript OnCreateScript(ScriptLanguage language)
	{
		// All three sources write the same two Data keys that the assertions read. JavaScript
		// reaches the method and field through camel-cased names.
		var source = language switch
		{
			ScriptLanguage.CSharpApplication or ScriptLanguage.CSharpScript => """
				var obj = new MockClrType();
				Context.Data["TestMethodResult"] = obj.TestMethod();
				Context.Data["IsTestMethodCalled"] = obj.IsTestMethodCalled;
				""",
			ScriptLanguage.JavaScript => """
				var obj = new MockClrType();
				context.data["TestMethodResult"] = obj.testMethod();
				context.data["IsTestMethodCalled"] = obj.isTestMethodCalled;
				""",
			ScriptLanguage.Python => """
				obj = MockClrType()
				context.Data["TestMethodResult"] = obj.TestMethod()
				context.Data["IsTestMethodCalled"] = obj.IsTestMethodCalled
				""",
			_ => throw new NotImplementedException($"Unsupported language: {language}."),
		};
		return ScriptManager.Default.CreateScript(language, source, this.options);
	}


	// Run script.
	protected override async Task OnRunScriptAsync(IScript script, CancellationToken cancellationToken)
	{
		// run script
		var context = new MockContext(this.Application);
		// The script must finish before the checks below read the values it stored in
		// context.Data.
		await script.RunAsync(context, cancellationToken);

		// check result
		Assert.That(context.Data.TryGetValue("IsTestMethodCalled", out bool boolData), "Data with key 'IsTestMethodCalled' is not found.");
		Assert.That(boolData, "Value of 'IsTestMethodCalled' is not incorrect.");
		// The same bool variable is reused for the second key. Its value must equal the
		// MockClrType constant, which is true.
		Assert.That(context.Data.TryGetValue("TestMethodResult", out boolData), "Data with key 'TestMethodResult' is not found.");
		Assert.That(MockClrType.TestMethodResult == boolData, "Value of 'TestMethodResult' is not incorrect.");
	}


	// Setup.
	protected override async Task OnSetupAsync()
	{
		await base.OnSetupAsync();
		// Only MockClrType is imported, which is why the sources can name it without a namespace.
		this.options = new ScriptOptions()
		{
			ContextType = typeof(IContext),
			ImportedTypes = new HashSet<Type>
			{
				typeof(MockClrType),
			},
		};
	}
}

[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
[System.ComponentModel.Browsable(false)]
public class MockClrType
{
	// Constants.
	public const bool TestMethodResult = true;


	// Fields.
	public bool IsTestMethodCalled;


	// Constructor.
	public MockClrType()
	{
		// Construction throws InvalidOperationException when there is no current application or it
		// is not in testing mode, so scripts can create this type only during test runs.
		if (IAppSuiteApplication.CurrentOrNull?.IsTestingMode != true)
			throw new InvalidOperationException();
	}


	// Test method.
	public bool TestMethod()
	{
		// The flag is set before returning, so when the script reads IsTestMethodCalled after the
		// call it sees true.
		this.IsTestMethodCalled = true;
		return true;
	}
}
