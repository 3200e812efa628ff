using Avalonia.Controls;
using elvezo.Domain.Commands.Cur;
using elvezo.Domain.Commands.System;
using elvezo.Domain.Restorable;
using elvezo.Helper;
using elvezo.Helper.System;
using elvezo.Library;
using elvezo.Library.CS;
using elvezo.Model.Enums;
using elvezo.Theme.UI.Controls;
using elvezo.Views.Adding.Panes;
using Dock.Model.Core;
using FluentAvalonia.UI.Controls;
using ReactiveUI;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Styling;
using elvezo.Database.API;
using Avalonia.VisualTree;
using elvezo.Controllers;

namespace elvezo.Views.Documents;

public partial class ResultsView : UserControl
{
    
}
