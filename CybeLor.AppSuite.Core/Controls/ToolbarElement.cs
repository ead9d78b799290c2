using Avalonia;
using Avalonia.Controls;

namespace CybeLor.AppSuite.Controls;

/// <summary>
/// Role of an element in a toolbar.
/// </summary>
public enum ToolbarElementRole
{
	/// <summary>
	/// Normal element such as button.
	/// </summary>
	Normal,
	/// <summary>
	/// Separator between groups of elements.
	/// </summary>
	Separator,
}


/// <summary>
/// Attached properties of elements in a toolbar.
/// </summary>
public class ToolbarElement
{
	/// <summary>
	/// Role of element in a toolbar.
	/// </summary>
	public static readonly AttachedProperty<ToolbarElementRole> RoleProperty = AvaloniaProperty.RegisterAttached<ToolbarElement, Control, ToolbarElementRole>("Role");


	/// <summary>
	/// Get role of element in a toolbar.
	/// </summary>
	public static ToolbarElementRole GetRole(Control control) => control.GetValue(RoleProperty);


	/// <summary>
	/// Set role of element in a toolbar.
	/// </summary>
	public static void SetRole(Control control, ToolbarElementRole role) => control.SetValue(RoleProperty, role);
}
