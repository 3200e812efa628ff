using Avalonia.Interactivity;
using elvezo.Views.Player;
using static elvezo.Views.NodeTree.CommonTreeDataGridView;
using Avalonia.Diagnostics;
using Avalonia.Collections;
using elvezo.Models.NodeTree;
using elvezo.Tools;
using Avalonia.Data;
using FluentAvalonia.UI.Controls;
using Point = Avalonia.Point;
using Avalonia.Layout;
using Avalonia.Controls.Primitives;
using Interpreter2010;
using System.Reactive;
using ConverterXml2010;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using System.Net.Sockets;
using Avalonia.Input.Platform;
using Avalonia.Input;
using elvezo.Models.Categories;
using Avalonia.Rendering;
using elvezo.Tools.Database;
using elvezo.Model;
using Avalonia.VisualTree;
using System.Text.Json;
using elvezo.Tools.FlacMeta;
using System.Drawing;
using ReactiveUI;
using System.Reactive.Linq;
using elvezo.Model.Configuration;
using elvezo.Model.Additional;
using elvezo.Model.Configuration.ConfigElement;
using static elvezo.Constants;

namespace elvezo.Views.NodeTree;

public partial class CommonTreeDataGridView : GlobalUserControl
{
}
