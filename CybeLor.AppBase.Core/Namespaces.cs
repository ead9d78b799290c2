// Namespaces of the base framework which the code imports but whose own types are not part of this build.

namespace CybeLor.Input
{
	/// <summary>
	/// Input utilities of the base framework.
	/// </summary>
	static class NamespaceDoc
	{ }
}

namespace CybeLor.IO
{
	/// <summary>
	/// IO utilities of the base framework.
	/// </summary>
	static class NamespaceDoc
	{ }
}

namespace CybeLor.Linq
{
	/// <summary>
	/// LINQ utilities of the base framework.
	/// </summary>
	static class NamespaceDoc
	{ }
}

namespace CybeLor.Reflection
{
	/// <summary>
	/// Reflection utilities of the base framework.
	/// </summary>
	static class NamespaceDoc
	{ }
}

namespace CybeLor.ViewModels
{
	/// <summary>
	/// View-models of the base framework.
	/// </summary>
	static class NamespaceDoc
	{ }
}
