/*
 * Resolves icon geometries and sizes by resource key. It looks first in the running application's
 * resources and falls back to a dictionary loaded from the assembly on first need. A key found in
 * neither place throws, and a value of the wrong type fails its cast.
 */
using System;
using System.Windows;
using System.Windows.Media;
namespace TalnoLor;

internal static class Icons
{
    private static ResourceDictionary? _leaf;

    /// <summary>
    /// Each read looks the key up again, so a theme change that replaces the resource is seen on
    /// the next read.
    /// </summary>
    internal static double StrokeThickness => Size("IconStrokeThickness");
    internal static double SizeToolbar => Size("IconSizeToolbar");
    internal static double SizePanelHeader => Size("IconSizePanelHeader");
    internal static double SizeCompact => Size("IconSizeCompact");

    internal static Geometry Geometry(string key) => (Geometry)Lookup(key);
    private static double Size(string key) => (double)Lookup(key);

    private static object Lookup(string key)
    {
        if (Application.Current?.TryFindResource(key) is { } value)
        {
            return value;
        }
        // The fallback dictionary is used when there is no Application or it lacks the key.
        return Leaf[key] ?? throw new InvalidOperationException(
            "The icon token '" + key + "' is not declared in Resources/ThemeIcons.xaml.");
    }

    /// <summary>
    /// Loaded on the first fallback and then reused for the process lifetime.
    /// </summary>
    private static ResourceDictionary Leaf => _leaf ??= LoadLeaf();

    private static ResourceDictionary LoadLeaf()
    {
        // Reading this field runs PackUriHelper's static setup, which registers the pack URI
        // scheme so the component URI below can be resolved even without an Application.
        _ = System.IO.Packaging.PackUriHelper.UriSchemePack;
        // Relative component URIs resolve against ResourceAssembly, so it is set to this assembly
        // only when nothing has set it yet.
        Application.ResourceAssembly ??= typeof(Icons).Assembly;
        return new ResourceDictionary
        {
            Source = new Uri("/RTLStation;component/Resources/ThemeIcons.xaml", UriKind.Relative)
        };
    }
}
