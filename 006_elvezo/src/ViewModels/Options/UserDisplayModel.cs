/*
 * Holds one user row for display. Permission, PermissionLevel and IsMemberOfSelectedTeam raise
 * change notifications, while UserId, Username, Email and Teams are plain properties whose later
 * changes bindings are not told about.
 */
using Avalonia.Media;
using ReactiveUI;

namespace elvezo.ViewModels.Options
{
    public class UserDisplayModel : ReactiveObject
    {
        private string _permission;
        /// <summary>
        /// This is stored apart from Permission, and setting one does not update the other.
        /// </summary>
        private int _permissionLevel;
        private bool _isMemberOfSelectedTeam;
        public long UserId { get; set; }
        public string Username { get; set; }
        public string Email { get; set; }
        public string Permission
        {
            get => _permission;
            set => this.RaiseAndSetIfChanged(ref _permission, value);
        }
        public int PermissionLevel
        {
            get => _permissionLevel;
            set => this.RaiseAndSetIfChanged(ref _permissionLevel, value);
        }

        public string Teams { get; set; }
        public bool IsMemberOfSelectedTeam
        {
            get => _isMemberOfSelectedTeam;
            set => this.RaiseAndSetIfChanged(ref _isMemberOfSelectedTeam, value);
        }
    }
}
