/*
 * Backs a dialog that moves users between an available list and a team's member list, with a
 * search box narrowing the available side. Initialize fills the lists, and the add and remove
 * commands move the selected user and raise an event for each move. FilteredAvailableUsers is kept
 * as the subset of AvailableUsers that matches SearchText. Closing only raises CloseRequested.
 */
using elvezo.ViewModels.Options;
using ReactiveUI;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Windows.Input;

namespace elvezo.ViewModels.Dialogs
{
    public class TeamMemberManagementViewModel : ReactiveUI.ReactiveObject
    {
        private string _teamName;
        private string _searchText;
        private UserDisplayModel? _selectedAvailableUser;
        private UserDisplayModel? _selectedTeamMember;

        public string TeamName
        {
            get => _teamName;
            set
            {
                this.RaiseAndSetIfChanged(ref _teamName, value);
            }
        }

        public string SearchText
        {
            get => _searchText;
            set
            {
                // FilterUsers runs on every assignment, even when the value is unchanged, and
                // rebuilds the filtered list from AvailableUsers.
                this.RaiseAndSetIfChanged(ref _searchText, value);
                FilterUsers();
            }
        }

        public UserDisplayModel? SelectedAvailableUser
        {
            get => _selectedAvailableUser;
            set
            {
                this.RaiseAndSetIfChanged(ref _selectedAvailableUser, value);
            }
        }

        public UserDisplayModel? SelectedTeamMember
        {
            get => _selectedTeamMember;
            set
            {
                this.RaiseAndSetIfChanged(ref _selectedTeamMember, value);
            }
        }

        public ICommand AddUserCommand { get; }
        public ICommand RemoveUserCommand { get; }
        public ICommand CloseCommand { get; }

        public event EventHandler<UserTeamEventArgs>? UserAddedToTeam;
        public event EventHandler<UserTeamEventArgs>? UserRemovedFromTeam;
        public event EventHandler? CloseRequested;

        public ObservableCollection<UserDisplayModel> AvailableUsers { get; } = new();
        public ObservableCollection<UserDisplayModel> FilteredAvailableUsers { get; } = new();
        public ObservableCollection<UserDisplayModel> TeamMembers { get; } = new();

        public TeamMemberManagementViewModel()
        {
            // Commands
            var canAddUser = this.WhenAnyValue(x => x.SelectedAvailableUser)
                .Select(user => user != null);

            var canRemoveUser = this.WhenAnyValue(x => x.SelectedTeamMember)
                .Select(user => user != null);

            AddUserCommand = ReactiveCommand.Create(OnAddUser, canAddUser);
            RemoveUserCommand = ReactiveCommand.Create(OnRemoveUser, canRemoveUser);
            CloseCommand = ReactiveCommand.Create(OnClose);
        }

        /// <summary>
        /// Can run again on the same instance, since all three lists are cleared first. Users are
        /// matched to members by UserId rather than by reference, so a current member is left off
        /// the available side even when it is a different object. The filtered list starts
        /// unfiltered, whatever SearchText holds.
        /// </summary>
        public void Initialize(string teamName, List<UserDisplayModel> allUsers, List<UserDisplayModel> currentMembers)
        {
            TeamName = teamName;

            AvailableUsers.Clear();
            TeamMembers.Clear();
            FilteredAvailableUsers.Clear();

            // Add current members
            foreach (var member in currentMembers)
            {
                TeamMembers.Add(member);
            }

            // Add available users (not already in team)
            var memberIds = currentMembers.Select(m => m.UserId).ToHashSet();
            var availableUsers = allUsers.Where(u => !memberIds.Contains(u.UserId));

            foreach (var user in availableUsers)
            {
                AvailableUsers.Add(user);
                FilteredAvailableUsers.Add(user);
            }
        }

        private void FilterUsers()
        {
            FilteredAvailableUsers.Clear();

            // Matching is a case-insensitive substring test on Username or Email; a null Email
            // never matches, and a blank search shows everyone. For the search "ann", both
            // "Joanna" and "ANN@x" match.
            var searchLower = SearchText?.ToLower() ?? "";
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

            // The event fires after the lists change and before the selection is cleared, so
            // handlers see the new membership.
            var user = SelectedAvailableUser;

            // Remove from available lists
            AvailableUsers.Remove(user);
            FilteredAvailableUsers.Remove(user);

            // Add to team members
            TeamMembers.Add(user);

            // Raise event
            UserAddedToTeam?.Invoke(this, new UserTeamEventArgs { User = user });

            SelectedAvailableUser = null;
        }

        private void OnRemoveUser()
        {
            if (SelectedTeamMember == null) return;

            var user = SelectedTeamMember;

            // Remove from team members
            TeamMembers.Remove(user);

            // Add back to available lists
            AvailableUsers.Add(user);
            // The user goes back at the end of AvailableUsers rather than at its old position, and
            // joins the filtered list only if it passes the same test FilterUsers applies, which
            // keeps that list consistent without a full refilter.
            if (string.IsNullOrWhiteSpace(SearchText) ||
                user.Username.ToLower().Contains(SearchText.ToLower()) ||
                (user.Email?.ToLower().Contains(SearchText.ToLower()) ?? false))
            {
                FilteredAvailableUsers.Add(user);
            }

            // Raise event
            UserRemovedFromTeam?.Invoke(this, new UserTeamEventArgs { User = user });

            SelectedTeamMember = null;
        }

        private void OnClose()
        {
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    public class UserTeamEventArgs : EventArgs
    {
        /// <summary>
        /// Initialized with null! because each raiser in this dialog sets User before invoking.
        /// </summary>
        public UserDisplayModel User { get; set; } = null!;
    }
}
