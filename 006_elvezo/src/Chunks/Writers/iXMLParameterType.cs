/*
 * Flag enum with one bit per iXML metadata field, so one ulong mask can select any mix of fields.
 */
using System.Runtime.CompilerServices;
using elvezo.Model;

namespace elvezo.Chunks.Writers
{
    public enum iXMLParameterType : ulong
    {
        NONE = 0,
        NOTE = 1u << 0,
        TIMECODE_RATE = 1u << 1,
        TIMECODE_FLAG = 1u << 2,
        PROJECT = 1u << 3,
        TAPE = 1u << 4,
        SCENE = 1u << 5,
        TAKE = 1u << 6,
        BWFCodingHistory = 1u << 7,
        BWFDescription = 1u << 8,
        BWFOrigDate = 1u << 9,
        BWFOrigTime = 1u << 10,
        BWFOriginatorRef = 1u << 11,
        BWFOriginator = 1u << 12,
        STMediaAlbum = 1u << 13,
        STAudioActor = 1u << 14,
        STMediaCategoryPost = 1u << 15,
        STMusicalCategory = 1u << 16,
        STMediaTrackNumber = 1u << 17,
        STMediaCompany = 1u << 18,
        STMediaLibraryName = 1u << 19,
        STMediaRecordingLocation = 1u << 20,
        STMediaTrackTitle = 1u << 21,
        STMediaArtist = 1u << 22,
        STAudioSoundEditor = 1u << 23,
        STMediaGenre = 1u << 24,
        STAudioEpisode = 1u << 25,
        STMediaRating = 1u << 26,
        STAudioSyncpoint = 1u << 27,
        STAudioCDName = 1u << 28,
        STMediaComment = 1u << 29,
        STMediaLibraryManufacturerName = 1u << 30,
        /// <summary>
        /// 1u &lt;&lt; 31 is 0x80000000; because it is unsigned, it widens to ulong without sign
        /// extension.
        /// </summary>
        STSmfCopyRight = 1u << 31,
        /// <summary>
        /// From bit 32 on, the shift must be done on 1ul, because C# masks a uint shift count to
        /// five bits, so 1u &lt;&lt; 32 would give 1.
        /// </summary>
        STAudioSoundMixer = 1ul << 32,
        STMusicalInstrument = 1ul << 33,
        STMediaRecordingMethod = 1ul << 34,
        BWFTimeReferenceHigh = 1ul << 35,
        BWFTimeReferenceLow = 1ul << 36,
        STMusicalCharacter = 1ul << 37,
        STMusicalTempo = 1ul << 38,
        STMediaTemplateCategory = 1ul << 39,
        STMusicalStyle = 1ul << 40,
        BWFUmid = 1ul << 41,
        BWFFileSetTotalFiles = 1ul << 42,
        STMediaLibrary = 1ul << 43,
        STSmfSongName = 1ul << 44,
        /// <summary>
        /// BWFTrackList at bit 45 is the highest, so 46 flags fit, and all of them set give
        /// 0x3FFFFFFFFFFF.
        /// </summary>
        BWFTrackList = 1ul << 45
    };
}
