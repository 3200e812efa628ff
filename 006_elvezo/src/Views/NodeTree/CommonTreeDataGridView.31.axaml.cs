using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Metadata;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using elvezo;
using elvezo.Config;
using elvezo.Database;
using elvezo.database.MusicService;
using elvezo.Helper;
using elvezo.Helper.GenreGrouping;
using elvezo.Helper.Protocol;
using elvezo.Helper.Protocol.GenreGrouping;
using elvezo.Helper.SystemHelperService.SystemThemeDetector;
using elvezo.Model;
using elvezo.ModelV3.Storage.Db.InMemory;
using elvezo.Models;
using elvezo.Models.Columns.ColumnExtentions;
using elvezo.Models.Model;
using elvezo.Models.NodeTree;
using elvezo.Models.Settings;
using elvezo.Models.Structs;
using elvezo.Music.ImportHandler;
using elvezo.Music.Metadata;
using elvezo.services.PlayListSaveLoad;
using elvezo.Services;
using elvezo.Services.ToastService;
using elvezo.Services.ToastService.Models;
using elvezo.ViewModels;
using elvezo.ViewModels.NodeTree;
using elvezo.ViewModels.NodeTree.AD2025;
using elvezo.ViewModels.NodeTree.Node;
using elvezo.Views.NodeTree.AD2025;
using CommunityToolkit.Mvvm.ComponentModel;
using FluentAvalonia.UI.Controls;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using ReactiveUI;
using SharpHook.Testing;
using SQLite;
using System.ServiceModel.Syndication;
using System.Threading.Channels;
using Avalonia.Rendering;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Dock.Model.Mvvm.Controls;

namespace elvezo.Views.NodeTree
{
    public partial class CommonTreeDataGridView : GlobalUserControl
    {
    }
}
