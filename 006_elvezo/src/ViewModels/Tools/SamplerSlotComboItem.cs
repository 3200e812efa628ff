/*
 * Plain data item for one sampler slot entry in a combo box; ToString returns DisplayName, so the
 * entry shows that text even without a template.
 */
using Avalonia;
using Avalonia.Media;
using elvezo.Database.Domain.Entities;
using elvezo.Models;
using elvezo.Services;
using elvezo.Helper;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Timers;
using elvezo.ViewModels.Documents;
using Path = System.IO.Path;
using elvezo.ViewModels.Dialogs;

namespace elvezo.ViewModels.Tools;

public class SamplerSlotComboItem
{
    public int Index { get; set; }
    public string DisplayName { get; set; } = string.Empty;
    public bool IsLoaded { get; set; }
    public Color SlotColor { get; set; }
    public override string ToString() => DisplayName;
}
