/*
 * Holds one shared database entry for display. Only the flag properties (active, pointer-over,
 * access and pulled) raise change notifications, so later changes to the plain descriptive
 * properties are not announced to bindings.
 */
using ReactiveUI;
using System.IO;

namespace elvezo.ViewModels.Options
{
    public class SharedDatabaseDisplayModel : ReactiveObject
    {
        private bool _isActive;
        private bool _isPointerOver;
        private bool _hasAccess;
        private bool _isPulled;
        public long Id { get; set; }
        public string DatabaseUUID { get; set; }
        public string DatabaseName { get; set; }
        public string HostIP { get; set; }
        public int Port { get; set; }
        public long CreatedByUserId { get; set; }
        public string CreatedByUsername { get; set; }
        public string CreatedDate { get; set; }
        public bool IsActive
        {
            get => _isActive;
            set => this.RaiseAndSetIfChanged(ref _isActive, value);
        }
        public bool IsPointerOver
        {
            get => _isPointerOver;
            set => this.RaiseAndSetIfChanged(ref _isPointerOver, value);
        }
        public bool HasAccess
        {
            get => _hasAccess;
            set
            {
                // DisplayOpacity and AccessTooltip are raised on every set, even when the value is
                // unchanged and RaiseAndSetIfChanged sends no notice of its own.
                this.RaiseAndSetIfChanged(ref _hasAccess, value);
                this.RaisePropertyChanged(nameof(DisplayOpacity));
                this.RaisePropertyChanged(nameof(AccessTooltip));
            }
        }
        /// <summary>
        /// Both values are computed from HasAccess on read; the HasAccess setter raises their notifications.
        /// </summary>
        public double DisplayOpacity => HasAccess ? 1.0 : 0.5;
        public string AccessTooltip => HasAccess ? "" : "No access - contact admin";
        public string Teams { get; set; }

        public bool IsPulled
        {
            get => _isPulled;
            set => this.RaiseAndSetIfChanged(ref _isPulled, value);
        }

        /// <summary>
        /// Sets IsPulled from whether a file named DatabaseName plus ".db" exists in the app's
        /// remote database folder; for "sales" it checks for sales.db there. The disk is read only
        /// when this is called, so IsPulled can go stale between calls.
        /// </summary>
        public void UpdateIsPulledStatus()
        {
            string dbPath = Path.Combine(elvezo.Helper.Utils.GetAppRemoteDatabasePath(), $"{DatabaseName}.db");
            IsPulled = File.Exists(dbPath);
        }
    }
}
