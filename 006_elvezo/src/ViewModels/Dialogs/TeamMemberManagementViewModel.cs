/*
 * Backs a dialog for editing one team's members: Initialize splits the supplied users by UserId
 * into members and non-members, and SearchText narrows the non-members into
 * FilteredAvailableUsers. The add and remove commands move the selected user between the lists,
 * raise UserAddedToTeam or UserRemovedFromTeam after the move and clear the selection, which
 * disables the command again. The lists change only in memory; subscribers learn of each move
 * through the events, and CloseRequested asks the view to close.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Windows.Input;
using ReactiveUI;
using elvezo.ViewModels.Options;

namespace elvezo.ViewModels.Dialogs
{
    public class TeamMemberManagementViewModel : ReactiveObject
    {
        private string _teamName;
        private string? _searchText;
        private UserDisplayModel? _selectedAvailableUser;
        private UserDisplayModel? _selectedTeamMember;

        public string TeamName
        {
            get => _teamName;
            set => this.RaiseAndSetIfChanged(ref _teamName, value);
        }

        public string? SearchText
        {
            get => _searchText;
            set 
            { 
                this.RaiseAndSetIfChanged(ref _searchText, value);
                // Every change, null included, rebuilds the filtered list at once.
                FilterUsers();
            }
        }

        /// <summary>
        /// Non-members; FilteredAvailableUsers is kept as the subset of it that matches SearchText.
        /// </summary>
        public ObservableCollection<UserDisplayModel> AvailableUsers { get; } = new();
        public ObservableCollection<UserDisplayModel> FilteredAvailableUsers { get; } = new();
        public ObservableCollection<UserDisplayModel> TeamMembers { get; } = new();

        public UserDisplayModel? SelectedAvailableUser
        {
            get => _selectedAvailableUser;
            set => this.RaiseAndSetIfChanged(ref _selectedAvailableUser, value);
        }

        public UserDisplayModel? SelectedTeamMember
        {
            get => _selectedTeamMember;
            set => this.RaiseAndSetIfChanged(ref _selectedTeamMember, value);
        }

        public ICommand AddUserCommand { get; }
        public ICommand RemoveUserCommand { get; }
        public ICommand CloseCommand { get; }

        public event EventHandler<UserTeamEventArgs>? UserAddedToTeam;
        public event EventHandler<UserTeamEventArgs>? UserRemovedFromTeam;
        public event EventHandler? CloseRequested;

        public TeamMemberManagementViewModel()
        {
            // Each command is enabled only while its selection is non-null.
            var canAdd = this.WhenAnyValue(x => x.SelectedAvailableUser)
                .Select(user => user != null);
            var canRemove = this.WhenAnyValue(x => x.SelectedTeamMember)
                .Select(user => user != null);

            AddUserCommand = ReactiveCommand.Create(OnAddUser, canAdd);
            RemoveUserCommand = ReactiveCommand.Create(OnRemoveUser, canRemove);
            CloseCommand = ReactiveCommand.Create(OnClose);
        }

        /// <summary>
        /// Users whose UserId belongs to a current member are skipped, while duplicates in allUsers
        /// are kept. The direct adds to FilteredAvailableUsers are redone by FilterUsers, which
        /// also applies any search text already set.
        /// </summary>
        public void Initialize(string teamName, List<UserDisplayModel> allUsers, List<UserDisplayModel> currentMembers)
        {
            TeamName = teamName;
            AvailableUsers.Clear();
            TeamMembers.Clear();
            FilteredAvailableUsers.Clear();

            foreach (var member in currentMembers)
            {
                TeamMembers.Add(member);
            }

            var memberIds = currentMembers.Select(m => m.UserId).ToHashSet();
            foreach (var user in allUsers.Where(u => !memberIds.Contains(u.UserId)))
            {
                AvailableUsers.Add(user);
                FilteredAvailableUsers.Add(user);
            }

            FilterUsers();
        }

        private void FilterUsers()
        {
            FilteredAvailableUsers.Clear();

            // A case-insensitive substring test on Username or Email, e.g. "ann" matches "Joanna";
            // whitespace-only search shows everyone and a missing Email never matches.
            string searchLower = SearchText?.ToLower() ?? "";
            var filtered = string.IsNullOrWhiteSpace(searchLower)
                ? AvailableUsers
                : AvailableUsers.Where(u => 
                    u.Username.ToLower().Contains(searchLower) ||
                    (u.Email?.ToLower().Contains(searchLower) ?? false));

            foreach (var user in filtered)
            {
                FilteredAvailableUsers.Add(user);
            }
        }

        private void OnAddUser()
        {
            if (SelectedAvailableUser == null) return;

            var user = SelectedAvailableUser;
            // The user leaves both available lists before joining the members, so it never shows
            // on both sides.
            AvailableUsers.Remove(user);
            FilteredAvailableUsers.Remove(user);
            TeamMembers.Add(user);
            UserAddedToTeam?.Invoke(this, new UserTeamEventArgs { User = user });
            SelectedAvailableUser = null;
        }

        private void OnRemoveUser()
        {
            if (SelectedTeamMember == null) return;

            var user = SelectedTeamMember;
            TeamMembers.Remove(user);
            // The user returns at the end of the lists and is shown only if it passes FilterUsers'
            // test, keeping the filtered view consistent without a rebuild.
            AvailableUsers.Add(user);
            
            var searchLower = SearchText?.ToLower() ?? "";
            if (string.IsNullOrWhiteSpace(SearchText) ||
                user.Username.ToLower().Contains(searchLower) ||
                (user.Email?.ToLower().Contains(searchLower) ?? false))
            {
                FilteredAvailableUsers.Add(user);
            }
            
            UserRemovedFromTeam?.Invoke(this, new UserTeamEventArgs { User = user });
            SelectedTeamMember = null;
        }

        private void OnClose() => CloseRequested?.Invoke(this, EventArgs.Empty);
    }

    public class UserTeamEventArgs : EventArgs
    {
        /// <summary>
        /// Both raising methods set it before invoking, so handlers get a non-null user.
        /// </summary>
        public UserDisplayModel User { get; set; } = null!;
    }
}
