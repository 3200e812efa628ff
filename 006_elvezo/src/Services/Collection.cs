/*
 * Describes a titled tree: a root holds folders, and each folder holds subfolders and sound files.
 */
using System.Collections.Generic;

namespace elvezo.Services;

public class RootCollection : Collection
{
    public List<FolderCollection> Folders;
}

public class FolderCollection : Collection
{
    public List<FolderCollection> Folders;
    public List<FileCollection> Sounds;
}

public abstract class Collection
{
    public string Title;
    public bool IsExported, IsExpanded;
}
