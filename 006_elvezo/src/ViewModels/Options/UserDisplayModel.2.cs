/*
 * Display models for an options screen: users with their permission and selected-team membership,
 * teams, and shared databases with access state and a local-copy flag. The ReactiveObject-based
 * models raise change notifications only for properties whose state can change while shown. A
 * database's opacity and tooltip are computed from HasAccess, and IsPulled comes from a file check
 * on demand.
 */
using ReactiveUI;

namespace elvezo.ViewModels.Options;

public class UserDisplayModel : ReactiveObject
{
    private string _permission;
    private int _permissionLevel;
    private bool _isMemberOfSelectedTeam;
    
    /// <summary>
    /// Only Permission, PermissionLevel and IsMemberOfSelectedTeam raise change notifications;
    /// setting the other properties raises nothing, so bound views will not see those updates.
    /// </summary>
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

/// <summary>
/// Not a ReactiveObject, so no property here raises change notifications.
/// </summary>
public class TeamDisplayModel
{
    public long TeamId { get; set; }
    public string Name { get; set; }
    public int DefaultPermission { get; set; }
    public int MemberCount { get; set; }
}

public class SharedDatabaseDisplayModel : ReactiveObject
{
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
    public bool IsActive { get; set; }
    public bool HasAccess 
    { 
        get => _hasAccess;
        set
        {
            this.RaiseAndSetIfChanged(ref _hasAccess, value);
            this.RaisePropertyChanged(nameof(DisplayOpacity));
            this.RaisePropertyChanged(nameof(AccessTooltip));
        }
    }
    /// <summary>
    /// HasAccess also announces the opacity and tooltip derived from it, so they follow its
    /// current value when it flips.
    /// </summary>
    public double DisplayOpacity => HasAccess ? 1.0 : 0.5;
    /// <summary>
    /// An empty tooltip is used when access is granted.
    /// </summary>
    public string AccessTooltip => HasAccess ? "" : "No access - contact admin";
    public string Teams { get; set; }
    public bool IsPulled 
    { 
        get => _isPulled;
        set => this.RaiseAndSetIfChanged(ref _isPulled, value);
    }
    
    /// <summary>
    /// IsPulled is refreshed only when this is called. It is true when a file named DatabaseName
    /// plus ".db" exists in the app's remote database folder, for example "Sales" maps to Sales.db
    /// there. Only existence is checked, not the file's contents.
    /// </summary>
    public void UpdateIsPulledStatus()
    {
        var remoteDbPath = elvezo.Helper.Utils.GetAppRemoteDatabasePath();
        var localDbPath = System.IO.Path.Combine(remoteDbPath, DatabaseName + ".db");
        IsPulled = System.IO.File.Exists(localDbPath);
    }
}
