namespace elvezo.Model.Enums
{
    /// <summary>
    /// Operations that a permission level may allow or that are audited.
    /// </summary>
    public enum OperationType
    {
        SearchAndPlay,
        EditMetadata,
        AddFiles,
        CreateGroup,
        RenameGroup, 
        DeleteGroup,
        DeleteRecords,
        DeleteFiles,
        DestructiveEdit,
        ManageImports,
        ManageUsers,
        ManageTeams,
        ManageSettings
    }
    
    /// <summary>
    /// User roles, listed from least to most privileged.
    /// </summary>
    public enum PermissionLevel
    {
        Reader,
        Editor,
        Curator,
        Admin
    }
}
