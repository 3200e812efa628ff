using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace elvezo.Models.TextFile
{
    /// <summary>
    /// Represents a mapping between a source group and a destination group
    /// </summary>
    public class GroupMapping : INotifyPropertyChanged
    {
        /// <summary>
        /// Sentinel shown in the destination dropdown; treated the same as an empty destination.
        /// </summary>
        public const string NO_ASSIGNED_VALUE = "(no assigned)";

        private string _sourceGroupName = string.Empty;
        private string _destinationGroupName = string.Empty;
        private bool _isEnabled = true;
        private List<string> _availableDestinationGroups = new List<string>();
        private bool _createNewGroup = false;

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// The source group name from the imported text file
        /// </summary>
        public string SourceGroupName
        {
            get => _sourceGroupName;
            set
            {
                if (_sourceGroupName != value)
                {
                    _sourceGroupName = value;
                    OnPropertyChanged(nameof(SourceGroupName));
                    // CanCreateNewGroup depends on the source name, so bound views must re-read
                    // it.
                    OnPropertyChanged(nameof(CanCreateNewGroup));
                }
            }
        }

        /// <summary>
        /// The destination group name to map to
        /// "(no assigned)" means don't assign a group
        /// </summary>
        public string DestinationGroupName
        {
            get => _destinationGroupName;
            set
            {
                if (_destinationGroupName != value)
                {
                    _destinationGroupName = value;
                    OnPropertyChanged(nameof(DestinationGroupName));
                    OnPropertyChanged(nameof(CanCreateNewGroup));
                    
                    // Uncheck CreateNewGroup when selecting an existing group
                    if (!string.IsNullOrEmpty(value) && value != NO_ASSIGNED_VALUE && _createNewGroup)
                    {
                        _createNewGroup = false;
                        OnPropertyChanged(nameof(CreateNewGroup));
                    }
                }
            }
        }

        /// <summary>
        /// Whether this mapping is enabled/active
        /// </summary>
        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                if (_isEnabled != value)
                {
                    _isEnabled = value;
                    OnPropertyChanged(nameof(IsEnabled));
                }
            }
        }

        /// <summary>
        /// Whether to create a new group with the source name when no destination group matches
        /// </summary>
        public bool CreateNewGroup
        {
            get => _createNewGroup;
            set
            {
                if (_createNewGroup != value)
                {
                    _createNewGroup = value;
                    OnPropertyChanged(nameof(CreateNewGroup));
                    
                    // Only allow CreateNewGroup if we can actually create a new group
                    if (value && !CanCreateNewGroup)
                    {
                        _createNewGroup = false;
                        OnPropertyChanged(nameof(CreateNewGroup));
                    }
                }
            }
        }

        /// <summary>
        /// Whether we can create a new group based on current settings
        /// </summary>
        public bool CanCreateNewGroup
        {
            get
            {
                // Can't create a new group if a destination group is selected
                if (!string.IsNullOrEmpty(_destinationGroupName) && _destinationGroupName != NO_ASSIGNED_VALUE)
                    return false;
                
                // Nothing to compare against
                if (_availableDestinationGroups == null || string.IsNullOrEmpty(_sourceGroupName))
                    return true;
                
                // Check if source name matches any existing destination group (excluding "(no assigned)")
                var matches = _availableDestinationGroups
                    .Any(g => g != NO_ASSIGNED_VALUE && g.Equals(_sourceGroupName, StringComparison.OrdinalIgnoreCase));
                
                return !matches;
            }
        }

        /// <summary>
        /// List of available destination groups for the dropdown
        /// </summary>
        public List<string> AvailableDestinationGroups
        {
            get => _availableDestinationGroups;
            set
            {
                // Reference comparison; editing the existing list in place does not refresh
                // CanCreateNewGroup.
                if (_availableDestinationGroups != value)
                {
                    _availableDestinationGroups = value;
                    OnPropertyChanged(nameof(AvailableDestinationGroups));
                    OnPropertyChanged(nameof(CanCreateNewGroup));
                }
            }
        }

        public GroupMapping()
        {
        }

        /// <summary>
        /// Values are set directly, so no notifications fire and CreateNewGroup stays false.
        /// </summary>
        public GroupMapping(string sourceGroupName, string destinationGroupName)
        {
            _sourceGroupName = sourceGroupName;
            _destinationGroupName = destinationGroupName;
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
