/*
 * A single static class holds the program's fixed data and the lookup tables that other code
 * reads. These cover file-name patterns, metadata field names, target-app and DAW entries, search
 * condition symbols and their icons, packed color values, settings choice lists, the default
 * column layout and language maps. A few methods add behavior. The internal thesaurus and the
 * English word list are read from files in the application folder on first request, then cached in
 * private static fields for the rest of the process. Header checks test a field name against
 * per-edition arrays, and GetDefaultCondition picks a number or text default using NumericFields.
 * Many fields are public, static and not readonly, so any caller's change is seen by all the
 * others.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia.Media;
using elvezo.Helper;
using elvezo.Model.Enum;

namespace elvezo.Model
{
  /// <summary>
  /// Field initializers run in source order when the class is first used. HistoryPERFColor and
  /// HistoryDefaultColor call into Avalonia at that point, and an initializer that throws makes
  /// every later use of the class fail with TypeInitializationException.
  /// </summary>
  public static class GeneralDataService
    {
        public const int NoResponseTime = 300; // 300 seconds to KO button for NOT responding box.
        /// <summary>
        /// As a const, its value is copied into any referencing assembly at compile time, so
        /// changing it needs those callers rebuilt.
        /// </summary>
        public const int PingInterval = 30;

        /// <summary>
        /// Entries are lowercase and include the leading dot, the same shape Path.GetExtension
        /// returns. A file named "Rain.WAV" yields ".WAV", so whether it matches depends on how
        /// callers handle case.
        /// </summary>
        public static string[] SoundExtensions = { ".wav", ".mp3", ".ogg", ".aif", ".aiff", ".bwf", ".caf", ".m4a", ".mp4", ".aac", ".flac" };

        /// <summary>
        /// Markers sit just before the extension with dots on both sides, so "Scene.L.wav" contains
        /// ".L." but "Lake.wav" does not. SplitExts0 to SplitExts3 are four separate suffix
        /// schemes.
        /// </summary>
        public static string[] SplitExts0 = { ".L.", ".R.", ".C.", ".Lfe.", ".Ls.", ".Rs." };
        /// <summary>
        /// Numbers here have no zero padding. "_10." to "_16." also appear in SplitExts2, so
        /// "Hit_12.wav" matches both arrays, and code that tries them in turn finds it in whichever
        /// array it checks first.
        /// </summary>
        public static string[] SplitExts1 = { "_1.", "_2.", "_3.", "_4.", "_5.", "_6.", "_7.", "_8.", "_9.", "_10.", "_11.", "_12.", "_13.", "_14.", "_15.", "_16." };
        /// <summary>
        /// Numbers 1 to 9 are zero-padded, so "_01." matches "Hit_01.wav" but not "Hit_1.wav",
        /// which only SplitExts1 matches.
        /// </summary>
        public static string[] SplitExts2 = { "_01.", "_02.", "_03.", "_04.", "_05.", "_06.", "_07.", "_08.", "_09.", "_10.", "_11.", "_12.", "_13.", "_14.", "_15.", "_16." };
        /// <summary>
        /// Each marker is bounded by dots, so ".A1." does not match inside "Take.A10.wav", where
        /// the 1 is followed by 0 rather than a dot.
        /// </summary>
        public static string[] SplitExts3 = { ".A1.", ".A2.", ".A3.", ".A4.", ".A5.", ".A6.", ".A7.", ".A8.", ".A9.", ".A10.", ".A11.", ".A12.", ".A13.", ".A14.", ".A15.", ".A16." };

        /// <summary>
        /// Each name here also appears in EditableFields, but the arrays are separate, so adding a
        /// field to one does not add it to the other.
        /// </summary>
        public static string[] Mp3EditableFields =
        {
            "artist", "cd_title", "genre", "track_title",
            "composer", "comments", "publisher", "cue_number", "bpm"
        };

        /// <summary>
        /// Unlike the MP3 list, this one includes original_date and unique_id, and neither is in
        /// EditableFields. A field editable for one format therefore need not be in the general
        /// list.
        /// </summary>
        public static string[] FlacEditableFields =
        {
            "cd_title", "artist", "description", "original_date", "originator", "comments",
            "location", "publisher", "track_title", "composer", "genre", "episode",
            "copyright", "manufacturer", "notes", "unique_id", "cue_number"
        };

        /// <summary>
        /// Names are lowercase with underscores, the same spelling used in HeaderOptionDefaultList
        /// and NumericFields. filename comes first and user1 to user8 close the list.
        /// </summary>
        public static string[] EditableFields =
        {
            "filename", "cd_title", "groups", "artist", "description", "originator", "subcategory",
            "category", "comments", "frame_rate", "library", "location", "project_name",
            "tape", "scene", "take", "publisher", "track_title", "composer", "designer",
            "genre", "episode", "rating", "copyright", "recordist", "keywords", "microphone",
            "manufacturer", "notes", "bpm", "mood", "short_id", "cue_number", "style",
            "user1", "user2", "user3", "user4", "user5", "user6", "user7", "user8"
        };

        /* TARGET APPS */
        public static TargetAppModel[] TargetApps =
        {
            new TargetAppModel()
                {Title = "(none)", Icon = "", sTargetAppProc = "none"},
            new TargetAppModel()
                {Title = "Cubase", Icon = "/Assets/TargetApps/BHCubase.svg", sTargetAppProc = "Cubase"},
            new TargetAppModel()
                {Title = "Nuendo", Icon = "/Assets/TargetApps/BHNuendo.svg", sTargetAppProc = "Nuendo"},
            new TargetAppModel()
                {Title = "REAPER", Icon = "/Assets/TargetApps/BHReaper.svg", sTargetAppProc = "Reaper"},
            new TargetAppModel()
                {Title = "Pro Tools", Icon = "/Assets/TargetApps/BHProTools.svg", sTargetAppProc = "ProTools"},
            new TargetAppModel()
                {Title = "Logic Pro", Icon = "/Assets/TargetApps/BHLogic.svg", sTargetAppProc = "Logic Pro"},
            new TargetAppModel()
                {Title = "DaVinci Resolve", Icon = "/Assets/TargetApps/BHResolve.svg", sTargetAppProc = "Resolve"},
            new TargetAppModel()
                {Title = "Premiere Pro", Icon = "/Assets/TargetApps/BHPremiere.svg", sTargetAppProc = "Adobe Premiere Pro"},
            new TargetAppModel()
                {Title = "Media Composer", Icon = "/Assets/TargetApps/BHMediaComposer.svg", sTargetAppProc = "AvidMediaComposer"},
        };

        /// <summary>
        /// This is neither const nor readonly, so any code may reassign it at run time and every
        /// later reader sees the new limit.
        /// </summary>
        public static int MAX_HISTORY_COUNT = 10;

        /// <summary>
        /// Neither value is read inside this class. Both are mutable public statics, so a run-time
        /// assignment affects every later reader.
        /// </summary>
        public static double Period_OfflineKey = 2879.99;
        public static double Period_OnlineKey_NoLDB = 5759.99;

        /* SEARCH CONDITIONS */
        public const string Condition_Equal = "=";
        public const string Condition_GreaterThan = ">";
        public const string Condition_LessThan = "<";
        public const string Condition_GreaterThanOrEqual = ">=";
        public const string Condition_LessThanOrEqual = "<=";
        /// <summary>
        /// Unlike the Condition_ constants, this is mutable. GetDefaultCondition returns its
        /// current value for every name in NumericFields, so reassigning it changes the default for
        /// all numeric fields.
        /// </summary>
        public static string DefaultNumberFieldCondition = "=";

        /// <summary>
        /// The array holds the same five strings as the comparison constants, though the first
        /// three are written as literals. String equality compares content, so an entry still
        /// equals Condition_Equal and still finds its icon in ConditionToImageList.
        /// </summary>
        public static string[] NumberFieldConditions =
        {
            "=", ">", "<", Condition_GreaterThanOrEqual, Condition_LessThanOrEqual
        };

        /// <summary>
        /// The empty condition is in neither TextFieldConditions nor NumberFieldConditions.
        /// ConditionToImageList maps it to the same image as Condition_Contains, so an unset
        /// condition and contains show alike.
        /// </summary>
        public const string Condition_Empty = "";
        public const string Condition_Contains = "contains";
        public const string Condition_StartsWith = "starts with";
        public const string Condition_EndsWith = "ends with";
        public const string Condition_HasEither = "has either";
        public const string Condition_HasExactly = "has exactly";
        /// <summary>
        /// Like DefaultNumberFieldCondition, this is mutable. GetDefaultCondition returns it for
        /// every name not found in NumericFields, including names that are not fields at all.
        /// </summary>
        public static string DefaultTextFieldCondition = Condition_Contains;

        /// <summary>
        /// The five text conditions are kept in display order. Condition_Empty is left out, so it
        /// cannot be picked from this list.
        /// </summary>
        public static string[] TextFieldConditions =
        {
            Condition_Contains, Condition_StartsWith, Condition_EndsWith,
            Condition_HasEither, Condition_HasExactly
        };

        /* SEARCH CONDITION IMAGES */
        public static Dictionary<string, string> ConditionToImageList = new()
        {
            {Condition_Empty, "avares://elvezo/Assets/BHSearchGlassLeft.svg"},
            {"=", "avares://elvezo/Assets/Blocks/BHSearchBlockEquals.svg"},
            {">", "avares://elvezo/Assets/Blocks/BHSearchBlockGreaterThan.svg"},
            {"<", "avares://elvezo/Assets/Blocks/BHSearchBlockLessThan.svg"},
            {Condition_GreaterThanOrEqual, "avares://elvezo/Assets/Blocks/BHSearchBlockGreaterThanOrEqual.svg"},
            {Condition_LessThanOrEqual, "avares://elvezo/Assets/Blocks/BHSearchBlockLessThanOrEqual.svg"},
            {Condition_Contains, "avares://elvezo/Assets/BHSearchGlassLeft.svg"},
            {Condition_StartsWith, "avares://elvezo/Assets/Blocks/BHSearchBlockStartsWith.svg"},
            {Condition_EndsWith, "avares://elvezo/Assets/Blocks/BHSearchBlockEndsWith.svg"},
            {Condition_HasEither, "avares://elvezo/Assets/Blocks/BHSearchBlockHasEither.svg"},
            {Condition_HasExactly, "avares://elvezo/Assets/Blocks/BHSearchBlockExact.svg"}
        };

        /* SEARCH FIELDS */
        public static Dictionary<string, bool> DefaultSearchFieldList = new Dictionary<string, bool>()
        {
            { "Category", true }, { "Description", true }, { "Filename", false },
            { "Folder", false }, { "Subcategory", false }, { "Keywords", false },
            { "Location", false }, { "Microphone", false }, { "Directory", false },
            { "FolderPath", false }, { "Composer", false }, { "Publisher", false },
            { "Genre", false }
        };

        /* NUMERIC FIELDS */
        public static string[] NumericFields =
        {
            "length", "bit_depth", "channels",
            "sample_rate", "timecode", "rating",
            "sync_point", "bpm", "cue_number"
        };

        /* PERSONALIZE */
        public static string[] PersonalizeAccentMeterColorList =
        {
            "Blue", "Green", "Gray", "Purple", "Custom"
        };

        /// <summary>
        /// It has the same five entries as PersonalizeAccentMeterColorList but is a separate array,
        /// so editing one leaves the other unchanged. Custom is last in both.
        /// </summary>
        public static string[] PersonalizeWaveformColorList =
        {
            "Blue", "Green", "Gray", "Purple", "Custom"
        };

        /* COLORS */
        public static uint SystemColor = 4280063978;
        /// <summary>
        /// Colors are kept as raw uint values. To add one, the Color.FromArgb(...).ToUInt32() form
        /// used for the history colors below gives a uint whose channels stay readable in the
        /// source.
        /// </summary>
        public static uint BlueColor = 4284574586;
        public static uint GreenColor = 4285888624;
        public static uint PurpleColor = 4286741645;
        public static uint GrayColor = 4286743170;
        public static uint MeterGreenColor = 4288325515;

        /// <summary>
        /// Each of these four is paired by name with an entry in PersonalizeWaveformColorList. That
        /// list also has a Custom entry, which has no value here.
        /// </summary>
        public static uint WaveformBlueColor = 6783892;
        public static uint WaveformGreenColor = 8952179;
        public static uint WaveformGrayColor = 8421504;
        public static uint WaveformPurpleColor = 7566218;

        /// <summary>
        /// Indexing with a PeekItemType that is missing here throws KeyNotFoundException, so a new
        /// enum member needs an entry or a TryGetValue at the call site. CloudPacks and Store share
        /// one value, as do Imports and ImportFolder.
        /// </summary>
        public static Dictionary<PeekItemType, uint> SearchBlockBackgrounds = new Dictionary<PeekItemType, uint>
        {
            {PeekItemType.Browser, 4282402389},
            {PeekItemType.CloudPacks, 4281816162},
            {PeekItemType.Store, 4281816162},
            {PeekItemType.Groups, 4281939264},
            {PeekItemType.Imports, 4281806900},
            {PeekItemType.ImportFolder, 4281806900},
            {PeekItemType.UCS, 4282664768},
            {PeekItemType.ResultLists, 4284501823},
            {PeekItemType.FavoriteSearches, 4281415488},
            {PeekItemType.Thesaurus, 4281811508},
            {PeekItemType.MainSearch, 4283916884},
            {PeekItemType.ExcludeSearch, 4279852913},
            {PeekItemType.FilterName, 4283453520}   // the waveform's channel and save buttons: a plain grey
        };

        public static uint TimeGeneralColor = 2862260133;
        public static uint TimeRecordColor = 4290883235;
        /// <summary>
        /// SoloDefaultColor and MuteDefaultColor hold the same number, so the two controls differ
        /// only in their selected colors.
        /// </summary>
        public static uint SoloDefaultColor = 1287307205;
        public static uint SoloSelectedColor = 4291546018;
        public static uint MuteDefaultColor = 1287307205;
        public static uint MuteSelectedColor = 4291799442;
        public static uint MetadataDefaultColor = 3434398921;
        public static uint MetadataSpecialColor = 4294637493;


        /// <summary>
        /// Avalonia packs the channels as alpha, red, green and blue from the high byte down, so
        /// FromArgb(255, 255, 150, 150) gives 0xFFFF9696. Both history colors are computed once,
        /// during class initialization.
        /// </summary>
        public static uint HistoryPERFColor = Color.FromArgb(255, 255, 150, 150).ToUInt32();
        public static uint HistoryDefaultColor = Color.FromArgb(255, 165, 171, 190).ToUInt32();
        /* GENERAL */
        public static string[] MaxShownList = { "10", "20", "30", "40", "60", "100" };
        /// <summary>
        /// These are ints, unlike MaxShownList whose entries are strings, so a value from
        /// MaxShownList needs parsing before it can be used as a count.
        /// </summary>
        public static int[] MaxRecordsList = { 4000, 8000, 12000, 20000, 40000 };
        public static int[] WeeklyDayForDBBackupList = { 3, 5, 7, 10 };
        public static string[] ChannelOrderList = { "SMPTE", "FILM", "DTS", "Free Routing" };
        /// <summary>
        /// There are 17 entries, the even numbers 0 to 32 as strings. Each value is twice its
        /// index, so index 3 holds "6".
        /// </summary>
        public static string[] ChannelOffsetList = { "0", "2", "4", "6", "8", "10", "12", "14", "16", "18", "20", "22", "24", "26", "28", "30", "32" };

        /// <summary>
        /// Quality equals the array index for every entry, 0 to 3. An entry inserted out of order
        /// would break that match.
        /// </summary>
        public static PlaybackQuality[] PlaybackQualityList =
        {
            new PlaybackQuality() { Title = "0 - (Lowest CPU usage)", Quality = 0},
            new PlaybackQuality() { Title = "1 - (Medium Low CPU usage)", Quality = 1},
            new PlaybackQuality() { Title = "2 - (Medium High CPU usage)", Quality = 2},
            new PlaybackQuality() { Title = "3 - (Highest CPU)", Quality = 3},
        };

        /// <summary>
        /// Handle holds seconds and Title is its label, so 60 shows as "1 min." and 90 as "1.5
        /// min.". Single-digit titles start with a space so they line up with two-digit ones.
        /// </summary>
        public static TargetAppHandle[] TargetAppHandleList =
        {
            new TargetAppHandle(){ Handle = 1, Title = " 1 sec."},
            new TargetAppHandle(){ Handle = 3, Title = " 3 sec."},
            new TargetAppHandle(){ Handle = 5, Title = " 5 sec."},
            new TargetAppHandle(){ Handle = 7, Title = " 7 sec."},
            new TargetAppHandle(){ Handle = 10, Title = "10 sec."},
            new TargetAppHandle(){ Handle = 20, Title = "20 sec."},
            new TargetAppHandle(){ Handle = 40, Title = "40 sec."},
            new TargetAppHandle(){ Handle = 60, Title = "1 min."},
            new TargetAppHandle(){ Handle = 90, Title = "1.5 min."},
            new TargetAppHandle(){ Handle = 120, Title = "2 min."},
            new TargetAppHandle(){ Handle = 180, Title = "3 min."},
        };

        /// <summary>
        /// It has the same nine titles as TargetApps, but Premiere Pro and DaVinci Resolve are in
        /// the opposite order. An index from one array therefore must not be used in the other.
        /// </summary>
        public static string[] DAWList = { "(none)", "Cubase", "Nuendo", "REAPER", "Pro Tools", "Logic Pro", "Premiere Pro", "DaVinci Resolve" , "Media Composer"};

        /// <summary>
        /// The Original entry sets only Title and leaves SampleRate at TransferSampleRate's
        /// default. The other entries pair a rate in hertz with its kHz label, for example 88200
        /// with "88.2 kHz".
        /// </summary>
        public static TransferSampleRate[] TransferSampleRateList =
        {
            new TransferSampleRate() { Title = "Original"},
            new TransferSampleRate() { SampleRate = 44100, Title = "44.1 kHz"},
            new TransferSampleRate() { SampleRate = 48000, Title = "48 kHz"},
            new TransferSampleRate() { SampleRate = 88200, Title = "88.2 kHz"},
            new TransferSampleRate() { SampleRate = 96000, Title = "96 kHz"},
            new TransferSampleRate() { SampleRate = 176400, Title = "176.4 kHz"},
            new TransferSampleRate() { SampleRate = 192000, Title = "192 kHz"}
        };

        /// <summary>
        /// Quality runs 0 to 6 and matches the array position, as in PlaybackQualityList. The two
        /// arrays are still separate scales of different lengths.
        /// </summary>
        public static TransferQuality[] TransferQualitieList =
        {
            new TransferQuality(){Quality = 0, Title = "0 - (Low CPU - Best for Deep Pitch Shifting)"},
            new TransferQuality(){Quality = 1, Title = "1 - (Smoother than 0)"},
            new TransferQuality(){Quality = 2, Title = "2 - (Getting Better...)"},
            new TransferQuality(){Quality = 3, Title = "3 - (Medium CPU usage)"},
            new TransferQuality(){Quality = 4, Title = "4 - (Crack Head Quality)"},
            new TransferQuality(){Quality = 5, Title = "5 - (Even Better than 4)"},
            new TransferQuality(){Quality = 6, Title = "6 - (Ludacris Quality - Maximum CPU)"}
        };

        public static string[] CacheLocationList = { "Subfolder", "CPM Path", "Custom" };
        public static string[] ExtractButtonList = { "Top", "Bottom", "Hidden" };
        /// <summary>
        /// A choice matches only if it equals one of ExtractButtonList's strings exactly. Bottom is
        /// the second entry, index 1.
        /// </summary>
        public static string DefaultExtractButton = "Bottom";
        /// <summary>
        /// Original is a string kept beside the numeric depths, so code reading a choice must
        /// handle that first entry before parsing a number.
        /// </summary>
        public static string[] BitDepthList = { "Original", "16", "24", "32" };
        public static string[] FileFormatList = { "BWAV", "FLAC" };
        public static string[] SystemEngineList = { "Core Audio" };

        public static string[] RenameTransferBaseList = { "Filename", "Description", "Filename - Description", "Description - Filename" };
        /// <summary>
        /// The first entry is an empty string, as in RenameTransferRemoveList and
        /// RenameTransferMaxFilenameLengthList, so index 0 has no option text. The other entries
        /// pad the symbol with spaces before its name.
        /// </summary>
        public static string[] RenameTransferPrePostList = { "", "-        (dash)", "_        (underscore)", "' '       (space)" };
        public static string[] RenameTransferRemoveList = { "", "Duplicate Words", "Decap & Recap", "CamelCase", "Un-CamelCase", "Non-Alpha Numeric", "Non-ASCII Chars.", "Numbers Only" };
        /// <summary>
        /// Lengths are strings with an empty first entry, so parsing an entry as an int must allow
        /// for "".
        /// </summary>
        public static string[] RenameTransferMaxFilenameLengthList = { "", "31", "64", "128", "180" };

        public static string[] RenameBatchModeList =
        {
            "Replace Mode",
            "Add to <Source> <Dest>",
            "Add to <Dest> <Source>"
        };

        /// <summary>
        /// Entry 0 is empty, so the real functions start at index 1.
        /// </summary>
        public static string[] RenameBatchFunctionList =
        {
            "",
            "Add [filename] to [description]",
            "Replace [filename] with [description]",
            "Replace [description] with [filename]",
            "Add [description] to [filename] - Pre",
            "Add [description] to [filename] - Post",
            "Clear Value for Destination [field]",
            "Replace [path] with [folder]+[filename]",
            "Replace [folder]+[filename] with [path]"
        };

        /// <summary>
        /// The 29 names are sorted alphabetically. The list includes unique_id, which
        /// EditableFields lacks, and leaves out tape, scene and take, which
        /// RenameBatchEditableFields has.
        /// </summary>
        public static string[] RenameBatchFiledList =
        {
            "artist", "bpm", "category", "cd_title","comments",
            "composer", "copyright", "cue_number", "description",
            "designer", "episode", "filename", "genre", "keywords",
            "library", "location", "manufacturer", "microphone", "mood",
            "notes", "originator", "project_name", "publisher", "recordist",
            "short_id", "style", "subcategory", "track_title", "unique_id"
        };

        /// <summary>
        /// This list is separate from EditableFields. Among other differences, it adds unique_id
        /// and drops groups, frame_rate and user1 to user8.
        /// </summary>
        public static string[] RenameBatchEditableFields =
        {
            "filename", "cd_title", "artist", "description", "subcategory",
            "category", "comments", "library", "location", "project_name",
            "tape", "scene", "take", "publisher", "track_title", "composer",
            "designer", "genre", "episode", "rating", "keywords", "copyright",
            "recordist", "manufacturer", "notes", "microphone", "originator",
            "bpm", "mood", "short_id", "cue_number", "style",
            "unique_id"
        };

        /// <summary>
        /// Entry 0 is empty. The other options overlap RenameTransferRemoveList but form a
        /// different set in a different order, so the two lists cannot share indexes.
        /// </summary>
        public static string[] RenameBatchStripList =
        {
            "",
            "Remove Spaces",
            "Duplicate Words",
            "Decap & Recap",
            "Non-Alpha Numeric",
            "Non-ASCII Chars.",
            "Numbers Only",
            "Trim Spaces at Head/Tail",
            "Clear Text"
        };

        public static string[] RenameBatchDirectionList =
        {
            "",
            "Chars. from Head",
            "Chars. from Tail"
        };

        /// <summary>
        /// DisplayIndex runs from 1 to 59 in array order. Only the first seven entries are visible
        /// with widths set, and every hidden entry has Width 0. sync_point is listed here even
        /// though _InVisibleHeader also names it.
        /// </summary>
        public static HeaderOption[] HeaderOptionDefaultList =
        {
            new HeaderOption() { Name = "category", Width = 160, IsVisible = true, DisplayIndex = 1},
            new HeaderOption() { Name = "description", Width = 320, IsVisible = true, DisplayIndex = 2},
            new HeaderOption() { Name = "filename", Width = 150, IsVisible = true, DisplayIndex = 3},
            new HeaderOption() { Name = "subcategory", Width = 180, IsVisible = true, DisplayIndex = 4},
            new HeaderOption() { Name = "length", Width = 180, IsVisible = true, DisplayIndex = 5},
            new HeaderOption() { Name = "keywords", Width = 128, IsVisible = true, DisplayIndex = 6},
            new HeaderOption() { Name = "groups", Width = 128, IsVisible = true, DisplayIndex = 7},
            new HeaderOption() { Name = "folder", Width = 0, IsVisible = false, DisplayIndex = 8},
            new HeaderOption() { Name = "path", Width = 0, IsVisible = false, DisplayIndex = 9},
            new HeaderOption() { Name = "bit_depth", Width = 0, IsVisible = false, DisplayIndex = 10},
            new HeaderOption() { Name = "channels", Width = 0, IsVisible = false, DisplayIndex = 11},
            new HeaderOption() { Name = "date_added", Width = 0, IsVisible = false, DisplayIndex = 12},
            new HeaderOption() { Name = "sample_rate", Width = 0, IsVisible = false, DisplayIndex = 13},
            new HeaderOption() { Name = "type", Width = 0, IsVisible = false, DisplayIndex = 14},
            new HeaderOption() { Name = "cd_title", Width = 0, IsVisible = false, DisplayIndex = 15},
            new HeaderOption() { Name = "artist", Width = 0, IsVisible = false, DisplayIndex = 16},
            new HeaderOption() { Name = "coding_history", Width = 0, IsVisible = false, DisplayIndex = 17},
            new HeaderOption() { Name = "original_date", Width = 0, IsVisible = false, DisplayIndex = 18},
            new HeaderOption() { Name = "originator_ref", Width = 0, IsVisible = false, DisplayIndex = 19},
            new HeaderOption() { Name = "originator", Width = 0, IsVisible = false, DisplayIndex = 20},
            new HeaderOption() { Name = "timecode", Width = 0, IsVisible = false, DisplayIndex = 21},
            new HeaderOption() { Name = "comments", Width = 0, IsVisible = false, DisplayIndex = 22},
            new HeaderOption() { Name = "episode", Width = 0, IsVisible = false, DisplayIndex = 23},
            new HeaderOption() { Name = "frame_rate", Width = 0, IsVisible = false, DisplayIndex = 24},
            new HeaderOption() { Name = "library", Width = 0, IsVisible = false, DisplayIndex = 25},
            new HeaderOption() { Name = "location", Width = 0, IsVisible = false, DisplayIndex = 26},
            new HeaderOption() { Name = "project_name", Width = 0, IsVisible = false, DisplayIndex = 27},
            new HeaderOption() { Name = "rating", Width = 0, IsVisible = false, DisplayIndex = 28},
            new HeaderOption() { Name = "tape", Width = 0, IsVisible = false, DisplayIndex = 29},
            new HeaderOption() { Name = "scene", Width = 0, IsVisible = false, DisplayIndex = 30},
            new HeaderOption() { Name = "sync_point", Width = 0, IsVisible = false, DisplayIndex = 31},
            new HeaderOption() { Name = "take", Width = 0, IsVisible = false, DisplayIndex = 32},
            new HeaderOption() { Name = "track_title", Width = 0, IsVisible = false, DisplayIndex = 33},
            new HeaderOption() { Name = "composer", Width = 0, IsVisible = false, DisplayIndex = 34},
            new HeaderOption() { Name = "designer", Width = 0, IsVisible = false, DisplayIndex = 35},
            new HeaderOption() { Name = "publisher", Width = 0, IsVisible = false, DisplayIndex = 36},
            new HeaderOption() { Name = "genre", Width = 0, IsVisible = false, DisplayIndex = 37},
            new HeaderOption() { Name = "copyright", Width = 0, IsVisible = false, DisplayIndex = 38},
            new HeaderOption() { Name = "recordist", Width = 0, IsVisible = false, DisplayIndex = 39},
            new HeaderOption() { Name = "manufacturer", Width = 0, IsVisible = false, DisplayIndex = 40},
            new HeaderOption() { Name = "notes", Width = 0, IsVisible = false, DisplayIndex = 41},
            new HeaderOption() { Name = "microphone", Width = 0, IsVisible = false, DisplayIndex = 42},
            new HeaderOption() { Name = "directory", Width = 0, IsVisible = false, DisplayIndex = 43},
            new HeaderOption() { Name = "origination_time", Width = 0, IsVisible = false, DisplayIndex = 44},
            new HeaderOption() { Name = "bpm", Width = 0, IsVisible = false, DisplayIndex = 45},
            new HeaderOption() { Name = "mood", Width = 0, IsVisible = false, DisplayIndex = 46},
            new HeaderOption() { Name = "markers", Width = 0, IsVisible = false, DisplayIndex = 47},
            new HeaderOption() { Name = "short_id", Width = 0, IsVisible = false, DisplayIndex = 48},
            new HeaderOption() { Name = "cue_number", Width = 0, IsVisible = false, DisplayIndex = 49},
            new HeaderOption() { Name = "style", Width = 0, IsVisible = false, DisplayIndex = 50},
            new HeaderOption() { Name = "unique_id", Width = 0, IsVisible = false, DisplayIndex = 51},
            new HeaderOption() { Name = "user1", Width = 0, IsVisible = false, DisplayIndex = 52},
            new HeaderOption() { Name = "user2", Width = 0, IsVisible = false, DisplayIndex = 53},
            new HeaderOption() { Name = "user3", Width = 0, IsVisible = false, DisplayIndex = 54},
            new HeaderOption() { Name = "user4", Width = 0, IsVisible = false, DisplayIndex = 55},
            new HeaderOption() { Name = "user5", Width = 0, IsVisible = false, DisplayIndex = 56},
            new HeaderOption() { Name = "user6", Width = 0, IsVisible = false, DisplayIndex = 57},
            new HeaderOption() { Name = "user7", Width = 0, IsVisible = false, DisplayIndex = 58},
            new HeaderOption() { Name = "user8", Width = 0, IsVisible = false, DisplayIndex = 59},
        };

        /// <summary>
        /// There are sixteen packed color values, so any index of 16 or above is out of range.
        /// </summary>
        public static uint[] DefaultGroupColor =
        {
            4288567129,
            4288908208,
            4286483363,
            4284053632,
            4288329098,
            4288388727,
            4289569407,
            4289561192,
            4283378989,
            4283781214,
            4282469214,
            4282275659,
            4283784265,
            4283782967,
            4284044355,
            4284037929,
        };

        /* INTERNAL THESAURUS */
        private static List<Thesaurus> _InternalThesaurus = null;

        /// <summary>
        /// On the first call, this reads Thesaurus.tsv from the application base directory and
        /// keeps the rows in _InternalThesaurus. Every call returns a fresh array copy of that
        /// list, so callers can change their array without touching the cache, though the Thesaurus
        /// objects themselves are shared.
        /// </summary>
        public static Thesaurus[] GetInternalThesaurus()
        {
            // The null test is the only guard against reloading. Once the list exists, even empty
            // because the file was missing, later calls skip reading, so a file added after the
            // first call is not seen for the rest of the process.
            if (_InternalThesaurus == null)
            {
                // The list is assigned before any row is read. If a row throws, the rows read
                // before it stay cached for every later call.
                _InternalThesaurus = new List<Thesaurus>();
                // BaseDirectory is the running application's folder, not the working directory, so
                // the file is found the same way whatever directory the process started in.
                var startupPath = AppDomain.CurrentDomain.BaseDirectory;
                var thesaurusSource = Path.Combine(startupPath, "Thesaurus.tsv");
                Utils.LogWrite(LogEventType.Info, "Internal Thesaurus Reading...");
                Utils.LogWrite(LogEventType.Info, "Path: " + thesaurusSource);
                if (File.Exists(thesaurusSource))
                {
                    using var fs = new FileStream(thesaurusSource, FileMode.Open, FileAccess.Read);
                    using var sr = new StreamReader(fs);
                    // Peek returns -1 at end of stream, so the loop reads each line once and stops
                    // after the last one.
                    while (sr.Peek() != -1)
                    {
                        var line = sr.ReadLine();
                        if (!string.IsNullOrEmpty(line))
                        {
                            // RemoveEmptyEntries drops empty columns, so later values shift left.
                            // For example, "7", tab, "dog", tab, tab, "pup" gives three parts, and
                            // pup becomes syn1 rather than syn2.
                            var parts = line.Split('\t', StringSplitOptions.RemoveEmptyEntries);
                            // A line needs at least an id and a root. A single-column line is
                            // skipped without any log entry.
                            if (parts.Length > 1)
                            {
                                // Convert.ToInt32 parses the trimmed first column with the current
                                // culture and throws FormatException for text such as "abc".
                                // Nothing here catches that exception, so it leaves the method.
                                var thesaurusItem = new Thesaurus
                                {
                                    Id = Convert.ToInt32(parts[0].Trim()),
                                    Root = parts[1].Trim()
                                };
                                // Each synonym slot is filled only if its column exists: columns 3
                                // to 10 map to syn1 to syn8, and any column past the tenth is
                                // ignored. With five parts, syn1 to syn3 are set and syn4 onward
                                // keep their defaults.
                                if (parts.Length >= 3)
                                {
                                    thesaurusItem.syn1 = parts[2].Trim();
                                }
                                if (parts.Length >= 4)
                                {
                                    thesaurusItem.syn2 = parts[3].Trim();
                                }
                                if (parts.Length >= 5)
                                {
                                    thesaurusItem.syn3 = parts[4].Trim();
                                }
                                if (parts.Length >= 6)
                                {
                                    thesaurusItem.syn4 = parts[5].Trim();
                                }
                                if (parts.Length >= 7)
                                {
                                    thesaurusItem.syn5 = parts[6].Trim();
                                }
                                if (parts.Length >= 8)
                                {
                                    thesaurusItem.syn6 = parts[7].Trim();
                                }
                                if (parts.Length >= 9)
                                {
                                    thesaurusItem.syn7 = parts[8].Trim();
                                }
                                if (parts.Length >= 10)
                                {
                                    thesaurusItem.syn8 = parts[9].Trim();
                                }

                                // Rows are added in file order, with no check for duplicate ids.
                                _InternalThesaurus.Add(thesaurusItem);
                            }
                        }
                    }
                }
                else
                {
                    Utils.LogWrite(LogEventType.Info,"Internal Thesaurus File Not Found!");
                }
                Utils.LogWrite(LogEventType.Info,"Internal Thesaurus Finished!");
            }
            return _InternalThesaurus.ToArray();
        }

        /// <summary>
        /// Each call queries DriveInfo afresh and adds every drive it reports, ready or not. Name
        /// and DriveType can be read from a drive that is not ready, so an empty card reader still
        /// appears.
        /// </summary>
        public static List<MountedVolume> GetMountedVolumes()
        {
            var volumes = new List<MountedVolume>();
            foreach (var info in DriveInfo.GetDrives())
            {
                volumes.Add(new MountedVolume(info.Name, info.DriveType));
            }
            return volumes;
        }

        /// <summary>
        /// This stays null until the first GetRandomEnglishWord call. ReadEnglishWords then sets
        /// it, and nothing resets it.
        /// </summary>
        private static List<string> _EnglishWords = null;

        /// <summary>
        /// The list is created before the file is opened, so a missing English.txt leaves an empty
        /// list that is kept and never reread.
        /// </summary>
        private static void ReadEnglishWords()
        {
            _EnglishWords = new List<string>();
            // Resolved against the application base directory, the same as the thesaurus.
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "English.txt");
            if (File.Exists(path))
            {
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read);
                using var sr = new StreamReader(fs);
                while (sr.Peek() != -1)
                {
                    var line = sr.ReadLine();
                    if (!string.IsNullOrEmpty(line))
                    {
                        // Lines are kept exactly as read, without trimming, so a line holding only
                        // spaces is added.
                        _EnglishWords.Add(line);
                    }
                }
            }
        }

        /// <summary>
        /// Words are drawn with replacement, so the same word can appear more than once. A count of
        /// zero or less skips the loop and returns an empty list.
        /// </summary>
        public static IList<string> GetRandomEnglishWord(int count)
        {
            var list = new List<string>();
            if (_EnglishWords == null)
            {
                ReadEnglishWords();
            }

            // Casting DateTime.Now.Ticks to int keeps only the low 32 bits. Two calls within the
            // same tick get the same seed and so return the same words.
            var random = new Random(((int)DateTime.Now.Ticks));
            for (int i = 0; i < count; i++)
            {
                // Next(n) returns a value from 0 to n-1. If the word list is empty and count is
                // above zero, Next(0) returns 0 and the indexing throws
                // ArgumentOutOfRangeException.
                var randomIndex = random.Next(_EnglishWords.Count);
                list.Add(_EnglishWords[randomIndex]);
            }

            return list;
        }


        /* InVisible Header */
        private static string[] _InVisibleHeader = { "id", "is_split", "is_cloudpack", "is_edited", "sync_point", "dummy"};
        /// <summary>
        /// Enumerable.Contains compares exactly and case-sensitively, so "ID" is not treated as the
        /// hidden "id".
        /// </summary>
        public static bool ContainsInVisibleHeader(string field)
        {
            return _InVisibleHeader.Contains(field);
        }

        /* InVisible Header for Version */
        private static string[] _InVisibleHeaderForLiteEdition = {"group", "groups"};
        /// <summary>
        /// Only the Lite and Free editions hide extra columns. Every name in the Lite array is also
        /// in the Free array, so Free hides everything Lite hides and more.
        /// </summary>
        public static bool ContainsInVisibleHeaderForVersion(VersionControl version, string field)
        {
            switch (version)
            {
                case VersionControl.Lite:
                    return _InVisibleHeaderForLiteEdition.Contains(field);
                case VersionControl.Free:
                    return _InVisibleHeaderForFreeEdition.Contains(field);
            }

            // Any other VersionControl value falls through the switch and hides nothing extra.
            return false;
        }

        /// <summary>
        /// This gives the same result as ContainsInVisibleHeaderForVersion with
        /// VersionControl.Lite.
        /// </summary>
        public static bool ContainsInVisibleHeaderForLiteEdition(string field)
        {
            return _InVisibleHeaderForLiteEdition.Contains(field);
        }

        /// <summary>
        /// The array is declared after the method that reads it. That works because static field
        /// initializers finish before any static method of the class can read them.
        /// </summary>
        private static string[] _InVisibleHeaderForFreeEdition = {"group", "groups",
            "date_added", "coding_history", "frame_rate",
            "markers", "episode", "location", "project_name",
            "original_date", "origination_time", "originator_ref", "recordist", "scene",
            "short_id", "take", "tape", "timecode", "unique_id"};
        /// <summary>
        /// This gives the same result as ContainsInVisibleHeaderForVersion with
        /// VersionControl.Free.
        /// </summary>
        public static bool ContainsInVisibleHeaderForFreeEdition(string field)
        {
            return _InVisibleHeaderForFreeEdition.Contains(field);
        }

        /// <summary>
        /// One dictionary holds both directions: LangDics["de"] gives "German" and
        /// LangDics["German"] gives "de". A code must never equal a language name, because a
        /// repeated key makes the initializer throw when the class is first used.
        /// </summary>
        public static Dictionary<string, string> LangDics = new Dictionary<string, string>
        {
            { "en", "English" },
            { "fr", "French" },
            { "pl", "Polish" },
            { "de", "German" },
            { "pt", "Portuguese" },
            { "pt-br", "Portuguese2" },
            { "zh", "Chinese" },
            { "tw", "Twi" },
            { "es", "Spanish" },
            { "ja", "Japanese" },
            { "no", "Norwegian" },
            { "da", "Danish" },
            { "sv", "Swedish" },
            { "fi", "Finnish" },
            { "ru", "Russian" },
            { "ua", "Ukrainian" },
            { "it", "Italian" },
            { "nl", "Dutch" },
            { "tr", "Turkish" },
            { "kr", "Korean" },

            { "English", "en" },
            { "French", "fr" },
            { "Polish", "pl" },
            { "German", "de" },
            { "Portuguese", "pt" },
            { "Portuguese2", "pt-br" },
            { "Chinese", "zh" },
            { "Twi", "tw" },
            { "Spanish", "es" },
            { "Japanese", "ja" },
            { "Norwegian", "no" },
            { "Danish", "da" },
            { "Swedish", "sv" },
            { "Finnish", "fi" },
            { "Russian", "ru" },
            { "Ukrainian", "ua" },
            { "Italian", "it" },
            { "Dutch", "nl" },
            { "Turkish", "tr" },
            { "Korean", "kr" },
        };

        /// <summary>
        /// Each language's name in that language, keyed by the English name LangDics gives for its
        /// code.
        /// </summary>
        public static Dictionary<string, string> LangNativeNames = new Dictionary<string, string>
        {
            { "English", "English" },
            { "French", "Français" },
            { "Polish", "Polski" },
            { "German", "Deutsch" },
            { "Portuguese", "Português" },
            { "Portuguese2", "Português (Brasil)" },
            { "Chinese", "中文" },
            { "Twi", "Twi" },
            { "Spanish", "Español" },
            { "Japanese", "日本語" },
            { "Norwegian", "Norsk" },
            { "Danish", "Dansk" },
            { "Swedish", "Svenska" },
            { "Finnish", "Suomi" },
            { "Russian", "Русский" },
            { "Ukrainian", "Українська" },
            { "Italian", "Italiano" },
            { "Dutch", "Nederlands" },
            { "Turkish", "Türkçe" },
            { "Korean", "한국어" },
        };

        /// <summary>
        /// These are display names, not the separator characters, so code that splits text must map
        /// each name to its character.
        /// </summary>
        public static string[] TextFileSeparators = { "Comma", "TAB", "Semi Colon" };
        public static string[] TextFileImportDestinations = { "Merge and Update", "Create New Import" };
        public static string[] TextFileExportFormats = { ".TXT", ".CSV", ".TSV" };
        public static string[] TextFileExportRecords = { "Current Search Results", "All Records in Database" };
        public static string[] TextFileExportFields = { "All Fields", "Results List Shown", "Details Panel (User Defined)" };

        /// <summary>
        /// With the initial values, "bpm" gives "=" and "description" gives "contains". Changing
        /// either default field changes what this returns.
        /// </summary>
        public static string GetDefaultCondition(string field)
        {
            // The lookup is case-sensitive, so "BPM" counts as a text field and gets the text
            // default. A null field is not found and also gets the text default.
            var isNumberField = NumericFields.Contains(field);
            return isNumberField ? DefaultNumberFieldCondition : DefaultTextFieldCondition;
        }
    }
}
