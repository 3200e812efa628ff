/*
 * Loads, saves and converts sound collections stored as XML files ending in .col or .lib.
 * GetCollectionData emits one RootCollection for each file that Open can deserialize. A file that
 * fails is parsed as legacy XML by ReadOldCollection and BuildNodes into LibraryTreeItem nodes,
 * and BuildCollections turns those into collections, after which the file is deleted. Open and
 * Save share one cached XmlSerializer per type. GetCollectionFolders walks a FolderCollection
 * recursively into display items, probing audio files with BASS when sample rate or bit depth is
 * zero. decodeForXML restores legacy names and paths, using DecodeString on macOS.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive.Concurrency;
using System.Text;
using Avalonia;
using elvezo.Helper;
using elvezo.Model.Interface;
using elvezo.Models;
using elvezo.Models.NodeTree;
using elvezo.Views;
using DynamicData;
using ReactiveUI;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Tags;
using Usb.Events;
using static System.Reactive.Linq.Observable;

namespace elvezo.Services
{
    /// <summary>
    /// Fields shared by every collection node. XmlSerializer maps these public fields to XML by
    /// name, so renaming one means existing files no longer fill it.
    /// </summary>
    public abstract class Collection
    {
        #region // Fields

        public string Title;
        public bool IsExported;
        public bool IsExpanded;

        #endregion

        #region // Constructors

        protected Collection()
        {
        }

        #endregion
    }

    /// <summary>
    /// Folder node holding sub-folders and sounds. Neither list is initialized here, so a
    /// deserialized folder whose XML lacks one keeps it null; GetCollectionFolders checks both for
    /// null.
    /// </summary>
    public class FolderCollection : Collection
    {
        #region // Fields

        public List<FolderCollection> Folders;
        public List<FileCollection> Sounds;

        #endregion

        #region // Constructors

        public FolderCollection() : base()
        {
        }

        #endregion
    }

    /// <summary>
    /// Top node of one collection file. It has folders but no sound list, so every sound sits
    /// inside some FolderCollection.
    /// </summary>
    public class RootCollection : Collection
    {
        #region // Fields

        public List<FolderCollection> Folders;

        #endregion

        #region // Constructors

        public RootCollection() : base()
        {
        }

        #endregion
    }

    public class CollectionService
    {
        #region // Properties

        static CollectionService _Inst = null;
        public static CollectionService Instance
        {
            get
            {
                if (_Inst == null)
                {
                    _Inst = new CollectionService();
                }
                return _Inst;
            }
        }

        #endregion

        #region // Methods

        private static readonly Dictionary<Type, System.Xml.Serialization.XmlSerializer> _serializers = new Dictionary<Type, System.Xml.Serialization.XmlSerializer>();

        /// <summary>
        /// Returns the cached serializer for the type, building it on first request. The
        /// XmlSerializer constructor that takes extra types is not cached by .NET and generates a
        /// new serialization assembly on each call, so one instance is kept per type. The lock
        /// stops concurrent callers from racing on the dictionary.
        /// </summary>
        private static System.Xml.Serialization.XmlSerializer GetSerializer(Type type)
        {
            lock (_serializers)
            {
                if (!_serializers.TryGetValue(type, out var ser))
                {
                    ser = new System.Xml.Serialization.XmlSerializer(type, type.GetNestedTypes());
                    _serializers[type] = ser;
                }
                return ser;
            }
        }

        /// <summary>
        /// Cold observable: each subscription rescans the folder and does all the work
        /// synchronously inside Subscribe, then calls OnCompleted. An exception that escapes, such
        /// as a missing collections folder, is logged and ends the sequence with OnError; roots
        /// already emitted stay delivered.
        /// </summary>
        public System.IObservable<RootCollection> GetCollectionData()
        {
            return Create<RootCollection>(obs =>
            {
                try
                {
                    RootCollection root = null;
                    string pathCollections = Utils.GetCollectionsFolder();
                    string[] extensions = [".col", ".lib"];
                    var files = Directory.EnumerateFiles(pathCollections);
                    if (files.Any())
                    {
                        // EndsWith is case-sensitive here, so a file named Drums.COL is not read.
                        files = files.Where(x => extensions.Any(x.EndsWith));
                    }

                    List<string> FilesWithErrors = new List<string>();
                    int LibraryFilesConverted = 0;
                    int ErroredFilesDeleted = 0;
                    foreach (string file in files)
                    {
                        // Passing false keeps a file that fails to deserialize on disk, because
                        // the second loop may still convert it as a legacy file.
                        root = Open(typeof(RootCollection), file, false) as RootCollection;
                        if (root != null)
                        {

                            // The file name wins over the stored title: a Drums.col whose XML says
                            // Percussion is retitled Drums and saved back before it is emitted.
                            if (root.Title != Path.GetFileNameWithoutExtension(file))
                            {
                                root.Title = Path.GetFileNameWithoutExtension(file);
                                Save(root, file);
                            }
                            obs.OnNext(root);


                            // A .lib file that already reads in the current format is renamed to
                            // .col after its root is emitted. Any failure, such as a .col of the
                            // same name already existing, is swallowed and the file stays .lib.
                            if (Path.GetExtension(file).ToLower() == ".lib")
                            {
                                try
                                {
                                    File.Move(file, file.Replace(".lib", ".col"));
                                }
                                catch { }
                            }
                        }
                        else
                        {
                            FilesWithErrors.Add(file);
                        }
                    }

                    List<string> FilesWithNoCollectionsInside = new List<string>();
                    // Second pass over the files Open could not read. When a file parses as a
                    // legacy collection, its converted roots are emitted and the file is then
                    // deleted; this method does not save those roots.
                    foreach (string err in FilesWithErrors)
                    {
                        if (AnalysisOldCollectionFile(err, out List<RootCollection> collections))
                        {
                            foreach (var c in collections)
                            {
                                obs.OnNext(c);
                            }

                            LibraryFilesConverted++;

                            try
                            {
                                // If this delete fails, the legacy file stays and is converted and
                                // emitted again on the next scan.
                                File.Delete(err);
                            }
                            catch { }
                        }
                        else
                        {
                            FilesWithNoCollectionsInside.Add(err);
                        }
                    }
                    if (LibraryFilesConverted > 0)
                    { RxApp.MainThreadScheduler.Schedule(() => Utils.ShowInfoMessage(LogEventType.Information, "Collections File(s) Updated:", $"One of more Collection files were just updated to the newer 6.x format.")); }
                    
                    // Files that neither format could read are deleted; only deletes that succeed
                    // count toward the second message.
                    foreach(var err in FilesWithNoCollectionsInside)
                    {

                        try
                        {
                            File.Delete(err);
                            ErroredFilesDeleted++;
                        }
                        catch { }

                    }
                    if (ErroredFilesDeleted > 0)
                    { RxApp.MainThreadScheduler.Schedule(() => Utils.ShowInfoMessage(LogEventType.Information, "Incorrectly Formatted Collection File:", $"Corrupt Collection files were found and it was just removed.")); }


                    obs.OnCompleted();
                }
                catch (Exception xe)
                {
                    Utils.LogWrite(LogEventType.Error, $"GetCollectionData : " + xe.Message + ", " + xe.StackTrace.ToString());
                    obs.OnError(xe);
                }

                // All work is finished by the time Subscribe returns, so there is nothing to
                // cancel and an empty disposable is returned.
                return System.Reactive.Disposables.Disposable.Empty;
            });
        }

        public string RemoveInvalidXmlChars(string xmlContent)
        {
            // 去除所有非法的 XML 字符  
            return System.Text.RegularExpressions.Regex.Replace(xmlContent,
            @"[\x00-\x08\x0B\x0C\x0E-\x1F]", string.Empty);
        }

        /// <summary>
        /// Deserializes the file with the cached serializer for the type. Returns null when the
        /// file does not exist or deserialization throws, including when the root element does not
        /// match the type. On a throw the file is deleted unless isRemoveFile is false.
        /// </summary>
        public object Open(Type type, string path, bool isRemoveFile = true)
        {
            string libName = Path.GetFileNameWithoutExtension(path);
            if (File.Exists(path))
            {
                try
                {
                    Utils.LogWrite(LogEventType.Information, $"Collection.{libName} Loading...");
                    System.Xml.Serialization.XmlSerializer ser = GetSerializer(type);
                    var packageSettings = new System.Xml.XmlReaderSettings();
                    // With CheckCharacters off, the reader accepts characters XML forbids, such as
                    // control characters, instead of throwing on them.
                    packageSettings.CheckCharacters = false;
                    using (FileStream fs = new FileStream(path, System.IO.FileMode.Open, FileAccess.Read))
                    using (System.Xml.XmlReader r = System.Xml.XmlReader.Create(fs, packageSettings))
                    {
                        object root = ser.Deserialize(r);
                        Utils.LogWrite(LogEventType.Information, $"Collection.{libName} Completed.");
                        return root;
                    }
                }
                catch (Exception xe)
                {
                    Utils.LogWrite(LogEventType.Information, $"Collection.{libName} Error >>> {xe.Message}");
                    if (isRemoveFile)
                    {
                        File.Delete(path);
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Writes obj as indented UTF-8 XML using the serializer for its runtime type. Errors are
        /// logged and shown to the user but not rethrown, so callers are not told whether the save
        /// succeeded.
        /// </summary>
        public void Save(object obj, string path)
        {
            Type type = obj.GetType();
            string libName = Path.GetFileNameWithoutExtension(path);
            try
            {
                // The content is written to a temporary file first; the old file is replaced
                // only after serialisation succeeds.
                string tmpPath = path + ".tmp";
                System.Xml.Serialization.XmlSerializer ser = GetSerializer(type);
                using (System.Xml.XmlTextWriter tw = new System.Xml.XmlTextWriter(tmpPath, System.Text.Encoding.UTF8))
                {
                    tw.Formatting = System.Xml.Formatting.Indented;
                    ser.Serialize(tw, obj);
                }

                // The overwrite flag replaces any existing file at path. If serialization threw,
                // this line is never reached and the previous file is left as it was.
                File.Move(tmpPath, path, true);
            }
            catch (Exception xe)
            {
                Utils.LogWrite(LogEventType.Information, $"Collection.{libName} Error >>> {xe.Message}");
                Utils.ShowMessage(LogEventType.Error, $"Legacy 'Collections' Importing Error:", $"Show the User.log to elvezo Support.");
            }
        }

        /// <summary>
        /// Deletes the file if it exists; a missing file is a no-op, and a failed delete is only
        /// logged.
        /// </summary>
        public void Remove(string path)
        {
            string libName = Path.GetFileNameWithoutExtension(path);
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception xe)
            {
                Utils.LogWrite(LogEventType.Information, $"Collection.{libName} Error >>> {xe.Message}");
            }
        }

        /// <summary>
        /// Builds a display subtree from folderCollection: sub-folders first, each converted
        /// recursively, then one file item per sound. A null input returns null. Each item keeps
        /// its model object in Model.
        /// </summary>
        public CollectionFolderItem GetCollectionFolders(FolderCollection folderCollection)
        {
            if (folderCollection == null)
            {
                return null;
            }

            var root = new CollectionFolderItem
            {
                Id = Guid.NewGuid().ToString(),
                Title = folderCollection.Title,
                Children = new ObservableCollection<IChildItemBase>(),
                FontSize = elvezoOptions.Instance.NodeTreeOption.NodeTreeFontSize,
                IsShowHide = !folderCollection.IsExported,
                Model = folderCollection,
                IsExpanded = folderCollection.IsExpanded,
            };

            if (folderCollection.Folders != null)
            {
                foreach (FolderCollection item in folderCollection.Folders)
                {
                    FolderCollection folder = item;
                    if (folder != null)
                    {
                        CollectionFolderItem fItem = GetCollectionFolders(item);
                        if (fItem != null)
                        {
                            // IsEnabledText is set only after the recursive call has filled the
                            // child, so it is false for a sub-folder with neither folders nor
                            // sounds.
                            fItem.Owner = root;
                            fItem.IsEnabledText = fItem.Children.Count > 0;
                            root.Children.Add(fItem);
                        }
                    }
                }
            }

            if (folderCollection.Sounds != null)
            {
                foreach (FileCollection item in folderCollection.Sounds)
                {
                    CollectionFileItem fItem = new CollectionFileItem
                    {
                        Id = Guid.NewGuid().ToString(),
                        Title = item.Title,
                        FullPath = item.FullPath,
                        FontSize = elvezoOptions.Instance.NodeTreeOption.NodeTreeFontSize,
                        IsShowHide = !item.IsExported,
                        Owner = root,
                        Length = item.Length,
                        Channels = item.Channels,
                        Desc = item.Desc,
                        Cat = item.Cat,
                        SubCat = item.SubCat,
                        Sample = item.Sample,
                        Bit = item.Bit,
                        Sync = item.Sync,
                        IsSplit = item.IsSplit,
                        IsCloudPacks = item.IsCloudPacks,
                        IsStrata = item.IsStrata,
                        Model = item,
                        SoundId = item.SoundId,
                        PSELibId = item.PSELibId,
                        IsStayingOnSelect = false,
                    };
                    // A sample rate or bit depth stored as zero is read from the file now, if the
                    // file exists. For a file BASS reports at 48000 Hz with a 24-bit original
                    // resolution, the item gets Sample 48000 and Bit 24. If the file is absent or
                    // BASS cannot open it, the stored values stay.
                    if (fItem.Sample == 0 || fItem.Bit == 0)
                    {
                        if (File.Exists(fItem.FullPath))
                        {
                            int handle = 0;
                            try
                            {
                                // A decode-only stream is enough to read channel info without
                                // output; finally frees it even when reading the info fails.
                                handle = Bass.BASS_StreamCreateFile(fItem.FullPath, 0, 0, BASSFlag.BASS_STREAM_DECODE);
                                if (handle != 0)
                                {
                                    BASS_CHANNELINFO info = new BASS_CHANNELINFO();
                                    if (Bass.BASS_ChannelGetInfo(handle, info))
                                    {
                                        fItem.Sample = info.freq;
                                        fItem.Bit = info.origres;
                                    }
                                }
                            }
                            finally
                            {
                                if (handle != 0)
                                {
                                    Bass.BASS_StreamFree(handle);
                                }
                            }
                        }
                    }

                    root.Children.Add(fItem);
                }
            }


            return root;
        }

        /// <summary>
        /// Converts a legacy file into current-format roots, one per top-level entry. Returns false
        /// only when ReadOldCollection yields null. A Libs element with no children returns true
        /// with an empty list, which the caller still counts as converted and deletes.
        /// </summary>
        public bool AnalysisOldCollectionFile(string path, out List<RootCollection> collections)
        {
            collections = new List<RootCollection>();
            List<LibraryTreeItem> items = ReadOldCollection(path);
            if (items == null)
                return false;

            foreach (LibraryTreeItem item in items)
            {
                RootCollection collection = new RootCollection
                {
                    Title = item.Title,
                    IsExpanded = item.IsExpanded,
                    IsExported = item.Exported,
                    Folders = new List<FolderCollection>()
                };
                collections.Add(collection);
                this.BuildCollections(item, collection);
            }
            return true;
        }

        /// <summary>
        /// Sounds only land inside folders; as RootCollection has no Sounds list, sound entries
        /// directly under a root go into a folder of the root's title, after its other folders.
        /// </summary>
        private void BuildCollections(LibraryTreeItem parent, Collection rootItem)
        {
            // When rootItem is a FolderCollection, soundFolder is that folder itself, so the final
            // check adds nothing. For a root it is a detached folder, attached only if it collects
            // at least one sound.
            FolderCollection soundFolder = rootItem as FolderCollection ?? new FolderCollection
            {
                Title = rootItem.Title,
                IsExpanded = rootItem.IsExpanded,
                Folders = new List<FolderCollection>(),
                Sounds = new List<FileCollection>()
            };
            foreach (LibraryTreeItem treeItem in parent.Items)
            {
                if (!treeItem.isSoundFile)
                {
                    FolderCollection folderCollection = new FolderCollection
                    {
                        Title = treeItem.Title,
                        IsExpanded = treeItem.IsExpanded,
                        IsExported = treeItem.Exported,
                        Folders = new List<FolderCollection>(),
                        Sounds = new List<FileCollection>()
                    };

                    (rootItem as FolderCollection)?.Folders.Add(folderCollection);
                    if (rootItem is RootCollection rootCollection)
                        rootCollection?.Folders.Add(folderCollection);

                    BuildCollections(treeItem, folderCollection);
                }
                else
                {
                    // An existing file is probed for length and format. A missing one is still
                    // kept, with only its title, path, export flag and description set.
                    if (File.Exists(treeItem.Path))
                    {
                        BASS_CHANNELINFO info = null;
                        int stream = 0;
                        try
                        {
                            string extension = Path.GetExtension(treeItem.Path);
                            // The decode-only, prescanned stream is used only to measure length
                            // and read format, and is freed in finally.
                            stream = Bass.BASS_StreamCreateFile((string)treeItem.Path, 0L, 0L, BASSFlag.BASS_STREAM_DECODE | BASSFlag.BASS_STREAM_PRESCAN);
                            // A continue inside try still runs finally. A file BASS cannot open,
                            // or whose info cannot be read, is dropped from the collection, unlike
                            // a missing file.
                            if (stream == 0) continue;

                            double length = Bass.BASS_ChannelBytes2Seconds(stream, Bass.BASS_ChannelGetLength(stream));

                            // For extensions containing wma, mp4 or flac, channel info comes from
                            // the tag reader instead of the stream; a null tag result drops the
                            // sound.
                            if (extension.ToLower().Contains("wma") || extension.ToLower().Contains("mp4") || extension.ToLower().Contains("flac"))
                            {
                                var tInfo = BassTags.BASS_TAG_GetFromFile(treeItem.Path);
                                if (tInfo != null)
                                {
                                    info = tInfo.channelinfo;
                                }
                            }
                            else
                            {
                                info = new BASS_CHANNELINFO();
                                if (!Bass.BASS_ChannelGetInfo(stream, info)) continue;
                            }
                            if (info == null) continue;

                            FileCollection soundItem = new FileCollection
                            {
                                Title = treeItem.Title,
                                IsExported = treeItem.Exported,
                                FullPath = treeItem.Path,
                                Channels = info.chans,
                                Length = length,
                                Sample = info.freq,
                                Bit = info.origres,

                                Desc = Path.GetFileNameWithoutExtension(treeItem.Path),
                                Cat = "",
                                SubCat = "",
                                Comments = "",
                            };

                            // Only reached when probing succeeded; an exception anywhere above
                            // skips the sound without a log entry.
                            soundFolder.Sounds.Add(soundItem);
                        }
                        catch (Exception)
                        {
                        }
                        finally
                        {
                            if (stream != 0)
                            {
                                Bass.BASS_StreamFree(stream);
                            }
                        }
                    }
                    else
                    {
                        soundFolder.Sounds.Add(new FileCollection
                        {
                            Title = treeItem.Title,
                            IsExported = treeItem.Exported,
                            FullPath = treeItem.Path,
                            Desc = Path.GetFileNameWithoutExtension(treeItem.Path),
                            Cat = "",
                            SubCat = "",
                            Comments = "",
                        });
                    }
                }
            }
            // For example, a legacy root Drums holding folder Kick and sound a.wav becomes a root
            // whose Folders are Kick and then a folder Drums containing a.wav.
            if (rootItem is RootCollection root && soundFolder.Sounds.Count > 0)
                root.Folders.Add(soundFolder);
        }

        /// <summary>
        /// Parses a legacy XML file into LibraryTreeItem nodes, one per child of the Libs element.
        /// Any exception, such as a malformed file, an invalid boolean attribute or a bad sound
        /// path, yields null, and GetCollectionData then deletes the file.
        /// </summary>
        private List<LibraryTreeItem> ReadOldCollection(string pathOfLib)
        {
            try
            {
                System.Xml.XmlDocument locBookDom = new System.Xml.XmlDocument();
                locBookDom.Load(pathOfLib);
                // SelectSingleNode on the document matches only when the document element itself
                // is named Libs; otherwise null is returned and the file counts as having no
                // collections.
                System.Xml.XmlNode root = locBookDom.SelectSingleNode("Libs");
                if (root == null) return null;

                List<LibraryTreeItem> items = new List<LibraryTreeItem>();
                foreach (System.Xml.XmlNode ele in root)
                {
                    LibraryTreeItem e = new LibraryTreeItem();
                    e.Title = decodeForXML(ele.Name);
                    e.isSoundFile = false;
                    if (ele.Attributes != null)
                    {
                        if (ele.Attributes["Exported"] != null)
                        {
                            // Convert.ToBoolean accepts True or False in any letter case; any
                            // other text throws and fails the whole file. A missing attribute
                            // means false.
                            e.Exported = Convert.ToBoolean(ele.Attributes["Exported"].Value);
                        }
                        else
                        {
                            e.Exported = false;
                        }

                        if (ele.Attributes["IsExpanded"] != null)
                        {
                            e.IsExpanded = Convert.ToBoolean(ele.Attributes["IsExpanded"].Value);
                        }
                        else
                        {
                            e.IsExpanded = false;
                        }
                    }
                    items.Add(e);


                    BuildNodes(e, ele);
                }

                return items;
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Adds the children of element to treeNode in two passes: every non-sfile child first, as
        /// a folder, recursing into it, then every sfile child as a sound. Folders therefore
        /// precede sounds in Items, whatever their order in the file.
        /// </summary>
        private void BuildNodes(LibraryTreeItem treeNode, System.Xml.XmlNode element)
        {
            foreach (System.Xml.XmlNode childElement in element.ChildNodes)
            {
                if (!childElement.Name.Equals("sfile"))
                {
                    LibraryTreeItem lItem = new LibraryTreeItem();
                    lItem.Title = decodeForXML(childElement.Name);
                    lItem.isSoundFile = false;
                    if (childElement.Attributes != null)
                    {
                        if (childElement.Attributes["Exported"] != null)
                        {
                            lItem.Exported = Convert.ToBoolean(childElement.Attributes["Exported"].Value);
                        }
                        else
                        {
                            lItem.Exported = false;
                        }

                        if (childElement.Attributes["IsExpanded"] != null)
                        {
                            lItem.IsExpanded = Convert.ToBoolean(childElement.Attributes["IsExpanded"].Value);
                        }
                        else
                        {
                            lItem.IsExpanded = false;
                        }
                    }

                    treeNode.Items.Add(lItem);
                    BuildNodes(lItem, childElement);
                }
            }

            foreach (System.Xml.XmlNode soundElement in element.ChildNodes)
            {
                if (soundElement.Name.Equals("sfile"))
                {
                    LibraryTreeItem lItem = new LibraryTreeItem();
                    lItem.Title = decodeForXML(soundElement.Name);
                    string path = decodeForXML(soundElement.InnerText);
                    // A local path takes its file name as the title. A path starting with http
                    // takes the text after its last slash, with backslashes treated as slashes
                    // first.
                    if (!path.StartsWith("http"))
                    {
                        FileInfo info = new FileInfo(path);
                        lItem.Title = info.Name;
                    }
                    else
                    {
                        string tmpPath = path;
                        tmpPath = tmpPath.Replace("\\", "/");
                        int nIndex = tmpPath.LastIndexOf("/");
                        if (nIndex < 0)
                            continue;
                        lItem.Title = tmpPath.Substring(nIndex + 1);
                    }
                    lItem.isSoundFile = true;
                    lItem.Path = path;
                    // The export flag comes from the first attribute, whatever its name; with no
                    // attributes it is false.
                    if (soundElement.Attributes.Count > 0)
                    {
                        lItem.Exported = Convert.ToBoolean(soundElement.Attributes[0].Value);
                    }
                    else
                    {
                        lItem.Exported = false;
                    }
                    treeNode.Items.Add(lItem);
                }
            }
        }

        /// <summary>
        /// Intermediate node for legacy parsing. isSoundFile defaults to true, so folder nodes set
        /// it to false explicitly. Items starts empty, so recursion never meets a null list.
        /// </summary>
        private class LibraryTreeItem
        {
            #region // Fields

            public string Title;
            public string Path;
            public bool Exported;
            public bool IsExpanded;
            public bool isSoundFile = true;
            public List<LibraryTreeItem> Items = new List<LibraryTreeItem>();
            #endregion
        }

        /// <summary>
        /// Escapes characters that are not valid in an XML name as _xHHHH_ sequences, so any title
        /// can be an element name; for example "My Sounds" becomes "My_x0020_Sounds".
        /// </summary>
        public static string encodeForXML(string data)
        {
            return System.Xml.XmlConvert.EncodeLocalName(data);
        }

        /// <summary>
        /// Reverses that escaping with XmlConvert.DecodeName, except on macOS, where the text goes
        /// through DecodeString instead, so _xHHHH_ sequences are left as they are there.
        /// </summary>
        public static string decodeForXML(string data)
        {
            if (Utils.IsMacOS())
                return DecodeString(data);
            else
                return System.Xml.XmlConvert.DecodeName(data);
        }

        /// <summary>
        /// Returns the UTF-8 bytes of input unless it contains both _-_Az and zA_-_. In that case
        /// it takes the text between the first _-_Az and the next zA_-_, maps '_' to '+' and '-' to
        /// '/', pads with '=' and Base64-decodes it. Null or empty input gives no bytes.
        /// </summary>
        public static byte[] Decode(string input)
        {
            if (string.IsNullOrEmpty(input))
                return Array.Empty<byte>();

            if (input.Contains("_-_Az") && input.Contains("zA_-_"))
            {
                // 检查并修正字符串数组长度  
                var parts = input.Split(new[] { "_-_Az" }, StringSplitOptions.None);
                if (parts.Length < 2) return Encoding.UTF8.GetBytes(input);

                var subParts = parts[1].Split(new string[] { "zA_-_" }, StringSplitOptions.None);
                if (subParts.Length == 0) return Encoding.UTF8.GetBytes(input);

                string data = subParts[0];
                data = data.Replace("_", "+");
                data = data.Replace("-", "/");

                // Example: 6 characters leave a remainder of 2, so two '=' are appended to reach
                // 8. Invalid Base64 still throws FormatException to the caller.
                int mod4 = data.Length % 4;
                if (mod4 > 0)
                {
                    data = data.PadRight(data.Length + (4 - mod4), '=');
                }

                return Convert.FromBase64String(data);
            }
            else
            {
                return Encoding.UTF8.GetBytes(input);
            }
        }

        /// <summary>
        /// Decodes as above and reads the bytes back as UTF-8, so ordinary text without the markers
        /// comes back unchanged and null becomes an empty string.
        /// </summary>
        public static string DecodeString(string value)
        {
            var decodedText = Decode(value);
            return Encoding.UTF8.GetString(decodedText);
        }
        #endregion
    }
}
