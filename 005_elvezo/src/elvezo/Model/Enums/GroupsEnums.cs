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
        ManageSettings,
        // Names the callers check; CanPerformOperation files each under one of the kinds above.
        MetadataEdit,
        MetadataCellEdit,
        MarkerEdit,
        Modify,
        SoundOperations,
        Sound_Update,
        ApplyUCSToFiles,
        BurnInMetadata,
        SplitFileManagement,
        MultiTrackDetection,
        CreateGroups,
        CreateData,
        CreateGroupFromSearchSelection,
        Collection_Create,
        EditGroups,
        UpdateGroup,
        UpdateData,
        Write,
        Collection_Update,
        DeleteGroups,
        DeleteData,
        Collection_Delete,
        Import,
        ImportExportData,
        AddCloudPack,
        Delete,
        Results,
        ImportOperations,
        Import_Create,
        CreateImport,
        RescanFiles,
        Toggle,
        EditOptions,
        EditDatabase,
        DatabaseEdit,
        ManageRemapping,
        ReMapping,
        CreateWorkspace,
        ShareDatabases
    }
    
    /// <summary>
    /// User roles, listed from least to most privileged.
    /// </summary>
    public enum PermissionLevel
    {
        Reader,
        Editor,
        Curator,
        Admin,
        /// <summary>
        /// The lowest level that may edit: the same value as Editor (the server numbers the levels
        /// Reader 0, Editor 1, Curator 2, Admin 3).
        /// </summary>
        Staff = Editor
    }
}
