/*
 * Window that builds its content from its XAML markup and selects no transparency for itself.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace CybeLor.AppSuite.Controls;

class ScriptLogWindowImpl : Window<IAppSuiteApplication>
{
    public ScriptLogWindowImpl()
    {
        AvaloniaXamlLoader.Load(this);
    }


    /// <summary>
    /// Returning None keeps the window opaque.
    /// </summary>
    protected override WindowTransparencyLevel OnSelectTransparentLevelHint() => WindowTransparencyLevel.None;
}
