/*
 * Defines the app's edition states; None comes first with value zero, so it is the default of any
 * APPVersion field left unset.
 */
using System.Reactive;
using Avalonia.Controls;
using Avalonia.Input;
using ReactiveUI;
using Avalonia.Threading;
using elvezo.Helper;
using elvezo.Model;
using Avalonia.Layout;
using Avalonia.Svg.Skia;
using elvezo.ViewModels.Tools;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Avalonia.Media;
using Avalonia.VisualTree;
using Avalonia.Platform.Storage;
using elvezo.ViewModels.Options;

namespace elvezo.ViewModels
{
    public enum APPVersion
    {
        None,
        Free,
        Trial,
        Beta
    }
}
