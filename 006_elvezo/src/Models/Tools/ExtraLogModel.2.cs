/*
 * Holds one log entry's fields; these auto-properties raise no change notifications even though
 * the class derives from ReactiveObject.
 */
using System;
using System.Net.Mime;
using Avalonia;
using Avalonia.Media;
using elvezo.Helper;
using ReactiveUI;

namespace elvezo.Models.Tools;

public class ExtraLogModel : ReactiveObject
{
    public int Id { get; set; }
    public DateTime LogDateTime { get; set; }
    public string File { get; set; }
    public string Member { get; set; }
    public int Line { get; set; }
    public string Severity { get; set; }
    public string Message { get; set; }
    public string Log { get; set; }
}
