using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Styling;

namespace CompiledAvaloniaXaml;

/// <summary>
/// The service context which XAML compilation generates for the builders of a XAML file.
/// </summary>
internal static class XamlIlContext
{
    /// <summary>
    /// Serves the markup extensions of one builder: the root object, the object being built (top of
    /// the parent stack) and the property being set, the parent stack, the file's URI and the name
    /// scope; anything else comes from the parent provider.
    /// </summary>
    internal class Context<T> : IServiceProvider, IRootObjectProvider, IProvideValueTarget, IAvaloniaXamlIlParentStackProvider, IUriContext
    {
        private readonly IServiceProvider? parentProvider;
        private readonly object[] staticProviders;
        private readonly List<object> parentStack = new();

        public Context(IServiceProvider? parentProvider, object[] staticProviders, string baseUri)
        {
            this.parentProvider = parentProvider;
            this.staticProviders = staticProviders;
            BaseUri = new Uri(baseUri);
            // Null at the root of a file; templates get theirs from the deferred template provider.
            AvaloniaNameScope = (parentProvider?.GetService(typeof(INameScope)) as INameScope)!;
        }

        public T RootObject { get; set; } = default!;

        public object? IntermediateRoot { get; set; }

        public object? ProvideTargetProperty { get; set; }

        public INameScope AvaloniaNameScope { get; }

        public Uri BaseUri { get; set; }

        object IRootObjectProvider.RootObject => RootObject!;

        object IRootObjectProvider.IntermediateRootObject => IntermediateRoot!;

        object IProvideValueTarget.TargetObject => parentStack.Count > 0 ? parentStack[^1] : null!;

        object IProvideValueTarget.TargetProperty => ProvideTargetProperty!;

        /// <summary>
        /// The objects being built, innermost first, then the parent provider's parents.
        /// </summary>
        public IEnumerable<object> Parents
        {
            get
            {
                for (var i = parentStack.Count - 1; i >= 0; --i)
                    yield return parentStack[i];
                if (parentProvider?.GetService(typeof(IAvaloniaXamlIlParentStackProvider)) is IAvaloniaXamlIlParentStackProvider parentParents)
                {
                    foreach (var parent in parentParents.Parents)
                        yield return parent;
                }
            }
        }

        public void PushParent(object parent) => parentStack.Add(parent);

        public void PopParent() => parentStack.RemoveAt(parentStack.Count - 1);

        public object? GetService(Type serviceType)
        {
            if (serviceType == typeof(IRootObjectProvider) || serviceType == typeof(IProvideValueTarget)
                || serviceType == typeof(IAvaloniaXamlIlParentStackProvider) || serviceType == typeof(IUriContext))
            {
                return this;
            }
            if (serviceType == typeof(INameScope))
                return AvaloniaNameScope;
            foreach (var provider in staticProviders)
            {
                if (serviceType.IsInstanceOfType(provider))
                    return provider;
            }
            return parentProvider?.GetService(serviceType);
        }
    }
}

/// <summary>
/// The static service of a XAML file's contexts; the theme's builders ask for nothing beyond it.
/// </summary>
internal sealed class RootServiceHolder
{
    public static readonly RootServiceHolder Singleton = new();
}

/// <summary>
/// Setters of properties whose value may be a binding or a plain value, known only when the builder runs.
/// </summary>
internal static class DynamicSetters
{
    // StyledElement.Theme.
    public static void SetTheme(StyledElement target, BindingPriority priority, object? value) =>
        Set(target, StyledElement.ThemeProperty, priority, value);

    // StyledElement.DataContext (the thumb's, bound to the value it stands for).
    public static void SetDataContext(StyledElement target, BindingPriority priority, object? value) =>
        Set(target, StyledElement.DataContextProperty, priority, value);

    internal static void Set<TValue>(StyledElement target, StyledProperty<TValue> property, BindingPriority priority, object? value)
    {
        if (value is IBinding binding)
            target.Bind(property, binding);
        // An unset value is a static resource that is not there yet; it is set when it appears.
        else if (value != AvaloniaProperty.UnsetValue)
            target.SetValue(property, (TValue)value!, priority);
    }
}
