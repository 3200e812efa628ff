/*
 * Holds one remapping row: a check flag, a visibility flag, from and to texts, a source drive
 * serial and a target drive letter.
 */
using ReactiveUI;

namespace elvezo.Model
{
    public class ReMappingItem
    {
        public bool IsChecked;
        public bool IsVisibleClonnedDrive;
        public string? FromText;
        public string? ToText;
        public string? FromDriveSerial;
        public string? ToDriveLetter;
    }

}
