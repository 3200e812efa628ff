/*
 * Flag enum with one bit per Vorbis comment field, so one ulong mask can select any set of fields;
 * for example, ALBUM | TITLE is 0x101.
 */
using System.ComponentModel.Design;
using System.Runtime.CompilerServices;
using elvezo.Model;
using FlacLibSharp;

namespace elvezo.Chunks.Writers
{
    public enum FlacVorbisCommentParameterType : ulong
    {
        NONE = 0,
        ALBUM = 1u << 0,
        ARTIST = 1u << 1,
        DESCRIPTION = 1u << 2,
        DATE = 1u << 3,
        CONTACT = 1u << 4,
        COMMENT = 1u << 5,
        LOCATION = 1u << 6,
        PUBLISHER = 1u << 7,
        TITLE = 1u << 8,
        COMPOSER = 1u << 9,
        GENRE = 1u << 10,
        VERSION = 1u << 11,
        COPYRIGHT = 1u << 12,
        ORGANIZATION = 1u << 13,
        LICENSE = 1u << 14,
        ISRC = 1u << 15,
        /// <summary>
        /// TRACKNUMBER takes bit 16, so all seventeen flags set give 0x1FFFF.
        /// </summary>
        TRACKNUMBER = 1u << 16
    };
}
