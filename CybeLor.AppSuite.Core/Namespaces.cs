// Namespaces which the code imports but whose own types are not part of this build.

namespace CybeLor.AppSuite.Drawing
{
	/// <summary>
	/// Drawing utilities of the application suite.
	/// </summary>
	static class NamespaceDoc
	{ }
}

namespace CybeLor.AppSuite.IO
{
	/// <summary>
	/// File and storage utilities of the application suite.
	/// </summary>
	static class NamespaceDoc
	{ }
}
