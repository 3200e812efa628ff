namespace elvezo.Views.Documents;

using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Threading;
using ReactiveUI;
using elvezo.Helpers;
using elvezo.Models;
using elvezo.Services;
using elvezo.ViewModels.Documents;

public partial class ResultsView : UserControl
{
}
