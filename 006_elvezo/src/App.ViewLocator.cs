/*
 * Avalonia data template that finds a view type by name for each view-model type, caches the
 * answer, and builds a new view instance whenever a matching object is shown.
 */
using System;
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Controls.Templates;

namespace elvezo;

/// <summary>
/// Finds the view of a dockable view model by name: elvezo.ViewModels.Tools.QAPViewModel is shown by
/// elvezo.Views.Tools.QAPView. Objects without such a view (the docks themselves) are left to Dock's templates.
/// </summary>
public class ViewLocator : IDataTemplate
{
    private static readonly Dictionary<Type, Type> _viewTypes = new Dictionary<Type, Type>();

    public Control Build(object data)
    {
        var viewType = GetViewType(data?.GetType());
        // A type without a view is shown as its full type name in a TextBlock; Avalonia normally
        // asks Match first, so this is the fallback.
        return viewType == null ? new TextBlock { Text = data?.GetType().FullName } : (Control)Activator.CreateInstance(viewType);
    }

    public bool Match(object data) => GetViewType(data?.GetType()) != null;

    private static Type GetViewType(Type vmType)
    {
        if (vmType == null)
            return null;
        // The lock keeps the shared static cache consistent if lookups run concurrently.
        lock (_viewTypes)
        {
            if (_viewTypes.TryGetValue(vmType, out var cached))
                return cached;
            Type viewType = null;
            var name = vmType.FullName;
            if (name != null && name.StartsWith("elvezo.ViewModels.") && name.EndsWith("ViewModel"))
            {
                var viewName = "elvezo.Views." + name.Substring("elvezo.ViewModels.".Length, name.Length - "elvezo.ViewModels.".Length - "Model".Length);
                var candidate = vmType.Assembly.GetType(viewName);
                // A candidate that is not a Control or has no parameterless constructor is
                // rejected, so Build can create it with Activator.CreateInstance.
                if (candidate != null && typeof(Control).IsAssignableFrom(candidate) && candidate.GetConstructor(Type.EmptyTypes) != null)
                    viewType = candidate;
            }
            // Misses are cached as null too, so each view-model type is searched in the assembly
            // only once.
            _viewTypes[vmType] = viewType;
            return viewType;
        }
    }
}
