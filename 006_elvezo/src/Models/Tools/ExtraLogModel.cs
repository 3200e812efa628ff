/*
 * Holds one parsed log entry as plain auto-properties, which raise no change notifications even
 * though the class derives from ReactiveObject.
 */
using ReactiveUI;
using System;

namespace elvezo.Models.Tools
{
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
}
