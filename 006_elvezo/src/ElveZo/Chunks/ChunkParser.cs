/*
 * Collects audio-file metadata into two shared lists: tags receives one Tag per field, grouped
 * under a dotted source prefix such as WAV.BEXT or MP3.ID3v2, and chunks receives the raw chunks
 * whose parser succeeded. Each public Parse method handles one format: WAV through BASS or a
 * WaveStreamReader chunk walk, AIF through a hand-written big-endian chunk scan, MP3 through
 * UltraID3Lib, and OGG, WMA, MP4 and FLAC through BASS tag calls. The caller passes an
 * insertParameters object, whose flags record which sections were found, and a StringCollection
 * that collects error lines. Exceptions raised while reading are caught and reported as a 0 result
 * plus an error line. Results accumulate across calls until Dispose clears both lists.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using HundredMilesSoftware.UltraID3Lib;
using Un4seen.Bass;
using Un4seen.Bass.AddOn.Tags;

namespace ElveZo.Chunks
{
    public class ChunkParser : IDisposable
    {
        /// <summary>
        /// Holds one Tag per extracted field, built as (source prefix, field name, value). Names
        /// can repeat: a file with both ID3v1 and ID3v2, or with two frames of the same kind,
        /// yields several entries with the same name.
        /// </summary>
        public IList<Tag> tags;
        /// <summary>
        /// Holds the Chunk objects from the WAV and AIF walks whose specific parser returned
        /// nonzero. Chunks with no parser, or whose parser failed, are left out, and
        /// ParseWaveTagsLight and the BASS-only formats never add here.
        /// </summary>
        public IList<Chunk> chunks;

        /// <summary>
        /// constructor
        /// </summary>
        public ChunkParser()
        {
            // Both lists are created up front so every Parse method can Add without null checks.
            // They are never replaced; only Dispose empties them.
            tags = new List<Tag>();
            chunks = new List<Chunk>();
        }

        /// <summary>
        /// gets Wave format metadata, specific frames and chunks using BASS methods. Ignores invalid chunk data.
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="parms"></param>
        /// <param name="strErrors"></param>
        /// <returns>0=error or 1=no error</returns>
        public int ParseWaveTagsLight(string fileName, insertParameters parms, StringCollection strErrors)
        {
            // Zero means no BASS stream exists. The finally block relies on this to skip
            // BASS_StreamFree when creation failed or threw.
            int swave = 0;
            bool flag = true;
            // Every tag this method adds is grouped under WAV.ID3v2 or WAV.BEXT.
            string prefix = "WAV";

            try
            {
                // BASS_STREAM_DECODE opens the file for decoding only, without playback, because
                // the stream is needed just to query its tags.
                swave = Bass.BASS_StreamCreateFile(fileName, 0, 0, BASSFlag.BASS_STREAM_DECODE);
                if (swave == 0)
                {
                    // The BASS error code is included so the failure reason reaches the caller.
                    // swave stays 0, so the finally block frees nothing.
                    strErrors.Add(string.Format("Couldn't create BASS stream (error = %{0})",
                        Bass.BASS_ErrorGetCode()));
                    return 0;
                }

                // BASS returns ID3v2 frames as strings of the form ID=value. A null array and an
                // empty array both mean there is no usable ID3v2 block, and both clear flag.
                string[] iD3V2Tags = Bass.BASS_ChannelGetTagsID3V2(swave);
                if (iD3V2Tags == null)
                {
                    flag = false;
                }
                else if (iD3V2Tags.Length == 0)
                {
                    flag = false;
                }

                if (!flag)
                {
                    // ID3v1 is probed only so it can be reported: a v1 block adds an error line
                    // but no tags, and the method still returns 1. isWAVId3 stays unset on this
                    // path.
                    iD3V2Tags = Bass.BASS_ChannelGetTagsID3V1(swave);
                    if (iD3V2Tags != null && iD3V2Tags.Length > 0)
                    {
                        // ignore ID3v1 tags
                        strErrors.Add("ParseWaveTagsLight: " + fileName + "\tID3 v1 is unsupported");
                    }
                }
                else if (iD3V2Tags.Length > 0)
                {
                    // ID3v2
                    foreach (string tag2 in iD3V2Tags)
                    {
                        // The four-letter IDs are the ID3v2.3/2.4 frame names, and the
                        // three-letter IDs further down are their ID3v2.2 forms, so both map to
                        // the same field names. The Length test skips frames with nothing after
                        // the '='. For example, "TIT2=" (length 5) adds nothing, while
                        // "TIT2=Intro" adds Title=Intro. Frames not listed are ignored, and a
                        // repeated frame adds a second Tag.
                        if (tag2.StartsWith("TPE1=") && tag2.Length > 5)
                        {
                            this.tags.Add(new Tag($"{prefix}.ID3v2", "Artist", tag2.Substring(5)));
                        }
                        else if (tag2.StartsWith("TALB=") && tag2.Length > 5)
                        {
                            this.tags.Add(new Tag($"{prefix}.ID3v2", "Album", tag2.Substring(5)));
                        }
                        else if (tag2.StartsWith("COMM=") && tag2.Length > 5)
                        {
                            this.tags.Add(new Tag($"{prefix}.ID3v2", "Comment", tag2.Substring(5)));
                        }
                        else if (tag2.StartsWith("TCON=") && tag2.Length > 5)
                        {
                            this.tags.Add(new Tag($"{prefix}.ID3v2", "Genre", tag2.Substring(5)));
                        }
                        else if (tag2.StartsWith("TIT2=") && tag2.Length > 5)
                        {
                            this.tags.Add(new Tag($"{prefix}.ID3v2", "Title", tag2.Substring(5)));
                        }
                        else if (tag2.StartsWith("TRCK=") && tag2.Length > 5)
                        {
                            this.tags.Add(new Tag($"{prefix}.ID3v2", "Track", tag2.Substring(5)));
                        }
                        else if (tag2.StartsWith("TYER=") && tag2.Length > 5)
                        {
                            this.tags.Add(new Tag($"{prefix}.ID3v2", "Year", tag2.Substring(5)));
                        }
                        else if (tag2.StartsWith("TPUB=") && tag2.Length > 5)
                        {
                            this.tags.Add(new Tag($"{prefix}.ID3v2", "Publisher", tag2.Substring(5)));
                        }
                        else if (tag2.StartsWith("TCOM=") && tag2.Length > 5)
                        {
                            this.tags.Add(new Tag($"{prefix}.ID3v2", "Composer", tag2.Substring(5)));
                        }
                        else if (tag2.StartsWith("TP1=") && tag2.Length > 4)
                        {
                            // Substring(4) drops the three-letter ID and its '='. For "TP1=Band"
                            // the value is "Band".
                            this.tags.Add(new Tag($"{prefix}.ID3v2", "Artist", tag2.Substring(4)));
                        }
                        else if (tag2.StartsWith("TLB=") && tag2.Length > 4)
                        {
                            this.tags.Add(new Tag($"{prefix}.ID3v2", "Album", tag2.Substring(4)));
                        }
                        else if (tag2.StartsWith("COM=") && tag2.Length > 4)
                        {
                            this.tags.Add(new Tag($"{prefix}.ID3v2", "Comment", tag2.Substring(4)));
                        }
                        else if (tag2.StartsWith("TCO=") && tag2.Length > 4)
                        {
                            this.tags.Add(new Tag($"{prefix}.ID3v2", "Genre", tag2.Substring(4)));
                        }
                        else if (tag2.StartsWith("TT2=") && tag2.Length > 4)
                        {
                            this.tags.Add(new Tag($"{prefix}.ID3v2", "Title", tag2.Substring(4)));
                        }
                        else if (tag2.StartsWith("TRK=") && tag2.Length > 4)
                        {
                            this.tags.Add(new Tag($"{prefix}.ID3v2", "Track", tag2.Substring(4)));
                        }
                        else if (tag2.StartsWith("TYE=") && tag2.Length > 4)
                        {
                            this.tags.Add(new Tag($"{prefix}.ID3v2", "Year", tag2.Substring(4)));
                        }
                        else if (tag2.StartsWith("TPB=") && tag2.Length > 4)
                        {
                            this.tags.Add(new Tag($"{prefix}.ID3v2", "Publisher", tag2.Substring(4)));
                        }
                        else if (tag2.StartsWith("TCM=") && tag2.Length > 4)
                        {
                            this.tags.Add(new Tag($"{prefix}.ID3v2", "Composer", tag2.Substring(4)));
                        }
                    }

                    // Set once a non-empty ID3v2 array has been seen, even if none of its frames
                    // matched a mapped ID.
                    parms.isWAVId3 = true;
                }

                flag = true;
                // Reads the Broadcast Wave bext chunk straight from BASS. IntPtr.Zero means the
                // file has none, and this section is skipped.
                IntPtr ptr = Bass.BASS_ChannelGetTags(swave, BASSTag.BASS_TAG_RIFF_BEXT);
                if (ptr != IntPtr.Zero)
                {
                    parms.isBext = true;
                    // The pointer is copied into a managed BASS_TAG_BEXT. GetCodingHistory takes
                    // the same pointer because the coding-history text is variable-length and
                    // follows the fixed-size part of the chunk.
                    BASS_TAG_BEXT bASS_TAG_BEXT = (BASS_TAG_BEXT)Marshal.PtrToStructure(ptr, typeof(BASS_TAG_BEXT));
                    string text = bASS_TAG_BEXT.Description;

                    tags.Add(new Tag($"{prefix}.BEXT", "CodingHistory", bASS_TAG_BEXT.GetCodingHistory(ptr)));
                    tags.Add(new Tag($"{prefix}.BEXT", "Description", text));
                    tags.Add(new Tag($"{prefix}.BEXT", "OriginationDate", bASS_TAG_BEXT.OriginationDate));
                    tags.Add(new Tag($"{prefix}.BEXT", "OriginationTime", bASS_TAG_BEXT.OriginationTime));
                    tags.Add(new Tag($"{prefix}.BEXT", "Originator", bASS_TAG_BEXT.Originator));
                    tags.Add(new Tag($"{prefix}.BEXT", "OriginatorReference", bASS_TAG_BEXT.OriginatorReference));
                    // This path emits the time reference as a single TimeReference value, whereas
                    // ParseBextChunk emits TimeReferenceHigh and TimeReferenceLow. The tag names
                    // therefore differ depending on which WAV path ran.
                    tags.Add(new Tag($"{prefix}.BEXT", "TimeReference", bASS_TAG_BEXT.TimeReference.ToString()));
                    tags.Add(new Tag($"{prefix}.BEXT", "UMID", bASS_TAG_BEXT.UMID));
                    tags.Add(new Tag($"{prefix}.BEXT", "Version", bASS_TAG_BEXT.Version.ToString()));
                }
            }
            catch (Exception e)
            {
                // Any exception, including one from marshalling, is recorded with the file name.
                // Tags added before it remain in the list.
                strErrors.Add("ParseID3: " + fileName + "\t" + e.Message);
                return 0;
            }
            finally
            {
                if (swave != 0)
                    Bass.BASS_StreamFree(swave);
            }

            // Also reached when no ID3 or bext data exists, so 1 means no failure, not that tags
            // were found.
            return 1;
        }

        /// <summary>
        /// gets Wave format ID3 metdata
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="parms"></param>
        /// <param name="strErrors"></param>
        /// <param name="prefix">= tag prefix: WAV, MP3, AIF</param>
        /// <returns>0=error or 1=no error</returns>
        public int ParseID3(string fileName, insertParameters parms, StringCollection strErrors, string prefix)
        {
            int sound = 0;
            bool flag = true;
            try
            {
                sound = Bass.BASS_StreamCreateFile(fileName, 0, 0,
                    BASSFlag.BASS_STREAM_DECODE);
                if (sound == 0)
                {
                    strErrors.Add(string.Format("Couldn't create BASS stream (error = %{0})",
                        Bass.BASS_ErrorGetCode()));
                    return 0;
                }

                // This local array shadows the tags field, which is why the additions below go
                // through this.tags. Without the qualifier, Add would target the string array and
                // the code would not compile.
                string[] tags = Bass.BASS_ChannelGetTagsID3V2(sound);
                if (tags == null)
                {
                    flag = false;
                }
                else if (tags.Length == 0)
                {
                    flag = false;
                }

                // Same fallback as ParseWaveTagsLight: a v1-only file yields an error line, no
                // tags, and a return of 1.
                if (!flag)
                {
                    tags = Bass.BASS_ChannelGetTagsID3V1(sound);
                    if (tags != null && tags.Length > 0)
                    {
                        // ignore ID3v1 tags                    
                        strErrors.Add("ParseID3: " + fileName + "\tID3 v1 is unsupported");
                    }
                }
                else if (tags.Length > 0)
                {
                    // ID3v2
                    foreach (string tag in tags)
                    {
                        // Same ID mapping as in ParseWaveTagsLight, grouped under the caller's
                        // prefix. When called from ParseAifTags, for example, the group is
                        // AIF.ID3v2.
                        if (tag.StartsWith("TPE1=") && tag.Length > 5)
                        {
                            this.tags.Add(new Tag($"{prefix}.ID3v2","Artist",tag.Substring(5)));
                        }
                        else if (tag.StartsWith("TALB=") && tag.Length > 5)
                        {
                            this.tags.Add(new Tag($"{prefix}.ID3v2", "Album", tag.Substring(5)));
                        }
                        else if (tag.StartsWith("COMM=") && tag.Length > 5)
                        {
                            this.tags.Add(new Tag($"{prefix}.ID3v2", "Comment", tag.Substring(5)));
                        }
                        else if (tag.StartsWith("TCON=") && tag.Length > 5)
                        {
                            this.tags.Add(new Tag($"{prefix}.ID3v2", "Genre", tag.Substring(5)));
                        }
                        else if (tag.StartsWith("TIT2=") && tag.Length > 5)
                        {
                            this.tags.Add(new Tag($"{prefix}.ID3v2", "Title", tag.Substring(5)));
                        }
                        else if (tag.StartsWith("TRCK=") && tag.Length > 5)
                        {
                            this.tags.Add(new Tag($"{prefix}.ID3v2", "Track", tag.Substring(5)));
                        }
                        else if (tag.StartsWith("TYER=") && tag.Length > 5)
                        {
                            this.tags.Add(new Tag($"{prefix}.ID3v2", "Year", tag.Substring(5)));
                        }
                        else if (tag.StartsWith("TPUB=") && tag.Length > 5)
                        {
                            this.tags.Add(new Tag($"{prefix}.ID3v2", "Publisher", tag.Substring(5)));
                        }
                        else if (tag.StartsWith("TCOM=") && tag.Length > 5)
                        {
                            this.tags.Add(new Tag($"{prefix}.ID3v2", "Composer", tag.Substring(5)));
                        }
                        else if (tag.StartsWith("TP1=") && tag.Length > 4)
                        {
                            this.tags.Add(new Tag($"{prefix}.ID3v2", "Artist", tag.Substring(4)));
                        }
                        else if (tag.StartsWith("TLB=") && tag.Length > 4)
                        {
                            this.tags.Add(new Tag($"{prefix}.ID3v2", "Album", tag.Substring(4)));
                        }
                        else if (tag.StartsWith("COM=") && tag.Length > 4)
                        {
                            this.tags.Add(new Tag($"{prefix}.ID3v2", "Comment", tag.Substring(4)));
                        }
                        else if (tag.StartsWith("TCO=") && tag.Length > 4)
                        {
                            this.tags.Add(new Tag($"{prefix}.ID3v2", "Genre", tag.Substring(4)));
                        }
                        else if (tag.StartsWith("TT2=") && tag.Length > 4)
                        {
                            this.tags.Add(new Tag($"{prefix}.ID3v2", "Title", tag.Substring(4)));
                        }
                        else if (tag.StartsWith("TRK=") && tag.Length > 4)
                        {
                            this.tags.Add(new Tag($"{prefix}.ID3v2", "Track", tag.Substring(4)));
                        }
                        else if (tag.StartsWith("TYE=") && tag.Length > 4)
                        {
                            this.tags.Add(new Tag($"{prefix}.ID3v2", "Year", tag.Substring(4)));
                        }
                        else if (tag.StartsWith("TPB=") && tag.Length > 4)
                        {
                            this.tags.Add(new Tag($"{prefix}.ID3v2", "Publisher", tag.Substring(4)));
                        }
                        else if (tag.StartsWith("TCM=") && tag.Length > 4)
                        {
                            this.tags.Add(new Tag($"{prefix}.ID3v2", "Composer", tag.Substring(4)));
                        }
                    }

                    // Any prefix other than wav, in any letter case, sets isAifID3. The callers in
                    // this class pass WAV or AIF.
                    if (prefix.ToLower().CompareTo("wav") == 0)
                        parms.isWAVId3 = true;
                    else
                        parms.isAifID3 = true;
                }
            }
            catch (Exception e)
            {
                // The error line says ParseID3 whichever format called it. Each caller then
                // decides what this 0 means for its own result.
                strErrors.Add("ParseID3: " + fileName + "\t" + e.Message);
                return 0;
            }
            finally
            {
                // The stream is freed on every path once created, including the error returns and
                // the v1-only case.
                if (sound != 0)
                    Bass.BASS_StreamFree(sound);
            }

            return 1;
        }

        /// <summary>
        /// gets Wave format metadata and specific chunks
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="parms"></param>
        /// <param name="strErrors"></param>
        /// <returns>0=error or 1=no error</returns>
        public int ParseWaveTags(string fileName, insertParameters parms, StringCollection strErrors)
        {
            // Declared outside try so the finally block can close it on every exit path, including
            // the early return for a bad float format.
            WaveStreamReader reader = null;
            int ret = 0;

            // ParseID3 runs first and its return value is not checked. An ID3 failure only leaves
            // an error line and possibly some WAV.ID3v2 tags, and the chunk walk still proceeds.
            try
            {
                // get metadata frames
                ParseID3(fileName, parms, strErrors, "WAV");
        
                // get metadata chunks

                // first, create stream to fill-up wave-header
                reader = new WaveStreamReader(fileName);
                // FormatTag 3 with fewer than 32 bits per sample is rejected before any chunk is
                // parsed. For example, a header claiming 16-bit float returns 0 with an error
                // line, though any WAV.ID3v2 tags added above stay.
                if (reader.FormatTag == 3 /*IEEE floating-point IEEE 754*/ &&
                    reader.BitsPerSample < 32)
                {
                    strErrors.Add("ParseWaveTags: " + fileName + "\twrong bits per sample=" +
                                  reader.BitsPerSample.ToString() + " for FormatTag=3 (IEEE floating-point)");
                    return 0;
                }

                // close file binding & free stream, if will needs to write the file...
                reader.Close();

                foreach (Chunk chunk in reader.chunkList)
                {
                    // data and fmt are skipped because they hold samples and format, not metadata.
                    // Signatures are lower-cased first, so "bext", "BEXT" and "Bext" all match.
                    // "fmt " keeps its trailing space because chunk IDs are four characters.
                    if (chunk.signature.ToLower().CompareTo("data") == 0)
                        continue;
                    if (chunk.signature.ToLower().CompareTo("fmt ") == 0)
                        continue;

                    // Each known chunk is added to chunks only when its parser returns nonzero. A
                    // parser failure adds an error line but does not change this method's result
                    // of 1, and unlisted signatures are neither parsed nor kept.
                    if (chunk.signature.ToLower().CompareTo("bext") == 0)
                    {
                        ret = ParseBextChunk(fileName, chunk, parms, strErrors);
                        if (ret != 0) chunks.Add(chunk);
                    }
                    else if (chunk.signature.ToLower().CompareTo("ixml") == 0)
                    {
                        ret = ParseiXmlChunk(fileName, chunk, parms, strErrors);
                        if (ret != 0) chunks.Add(chunk);
                    }
                    else if (chunk.signature.ToLower().CompareTo("axml") == 0)
                    {
                        ret = ParseAxmlChunk(fileName, chunk, parms, strErrors);
                        if (ret != 0) chunks.Add(chunk);
                    }
                    else if (chunk.signature.ToLower().CompareTo("sndm") == 0)
                    {
                        // SNDM is shared with AIF, so the WAV prefix is passed to produce WAV.SNDM
                        // tags.
                        ret = ParseSndmChunk(fileName, chunk, parms, strErrors, "WAV");
                        if (ret != 0) chunks.Add(chunk);
                    }
                    else if (chunk.signature.ToLower().CompareTo("nmix") == 0)
                    {
                        ret = ParseNmixChunk(fileName, chunk, parms, strErrors);
                        if (ret != 0) chunks.Add(chunk);
                    }
                }
            }
            catch (Exception ex)
            {
                // A throw anywhere in the walk, including from WaveStreamReader itself, ends the
                // whole method with 0. Tags and chunks added so far stay in the lists.
                strErrors.Add("ParseWaveTags: " + fileName + "\t" + ex.Message);
                return 0;
            }
            finally
            {
                // Close also ran inside try; this call covers paths that leave before it, such as
                // the float check or an exception.
                if (reader != null)
                    reader.Close();
            }

            return 1;
        }

        /// <summary>
        /// gets BEXT Wave metadata chunk
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="tag"></param>
        /// <param name="parms"></param>
        /// <param name="strErrors"></param>
        /// <returns>0=error or 1=no error</returns>
        int ParseBextChunk(string fileName, Chunk tag, insertParameters parms, StringCollection strErrors)
        {
            string text = "";
            BextChunk tmp;

            try
            {
                // The flag is set before the chunk is decoded, so it stays true even if BextChunk
                // throws and the method returns 0.
                parms.isBext = true;
                // BextChunk decodes the raw chunk bytes, and its fields become ten WAV.BEXT tags
                // added in this fixed order. An exception partway through leaves the tags already
                // added in place.
                tmp = new BextChunk(tag);
                text = tmp.Description;

                tags.Add(new Tag("WAV.BEXT", "CodingHistory", tmp.CodingHistory));
                tags.Add(new Tag("WAV.BEXT", "Description", text));
                tags.Add(new Tag("WAV.BEXT", "OriginationDate", tmp.OriginationDate));
                tags.Add(new Tag("WAV.BEXT", "OriginationTime", tmp.OriginationTime));
                tags.Add(new Tag("WAV.BEXT", "Originator", tmp.Originator));
                tags.Add(new Tag("WAV.BEXT", "OriginatorReference", tmp.OriginatorReference));
                tags.Add(new Tag("WAV.BEXT", "TimeReferenceHigh", tmp.TimeReferenceHigh.ToString()));
                tags.Add(new Tag("WAV.BEXT", "TimeReferenceLow", tmp.TimeReferenceLow.ToString()));
                tags.Add(new Tag("WAV.BEXT", "UMID", tmp.UMID));
                tags.Add(new Tag("WAV.BEXT", "Version", tmp.Version.ToString()));
            }
            catch (Exception ex)
            {
                strErrors.Add("ParseBextChunk: " + fileName + ": " + ex.Message);
                return 0;
            }

            return 1;
        }

        /// <summary>
        /// gets AXML Wave metadata chunk
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="tag"></param>
        /// <param name="parms"></param>
        /// <param name="strErrors"></param>
        /// <returns>0=error or 1=no error</returns>
        int ParseAxmlChunk(string fileName, Chunk tag, insertParameters parms, StringCollection strErrors)
        {
            try
            {
                // As in ParseBextChunk, the flag is set before decoding and survives a failure.
                parms.isAxml = true;
                AxmlChunk tmp = new AxmlChunk(tag);
                // Indexes is read once. Zero or a negative count adds no tags and leaves
                // countAxmlIndexes at its previous value.
                int indexAxml = tmp.Indexes;
                if (indexAxml > 0)
                {
                    parms.countAxmlIndexes = indexAxml;
                    // Each entry adds three tags in the order Description, Start, Time, and every
                    // entry uses the same three names, so a reader pairs them by position. For
                    // example, 2 entries give 6 tags, with entry 1 at positions 3 to 5 of this
                    // run.
                    for (int ij = 0; ij < indexAxml; ij++)
                    {
                        tags.Add(new Tag("WAV.AXML", "Description", tmp.Description(ij)));
                        tags.Add(new Tag("WAV.AXML", "Start", tmp.Start(ij)));
                        tags.Add(new Tag("WAV.AXML", "Time", tmp.Time(ij)));
                    }
                }
            }
            catch (Exception ex)
            {
                strErrors.Add("ParseAxmlChunk: " + fileName + ": " + ex.Message);
                return 0;
            }

            return 1;
        }

        /// <summary>
        /// gets IXML Wave metadata chunk
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="tag"></param>
        /// <param name="parms"></param>
        /// <param name="strErrors"></param>
        /// <returns>0=error or 1=no error</returns>
        int ParseiXmlChunk(string fileName, Chunk tag, insertParameters parms, StringCollection strErrors)
        {
            try
            {
                // The flag is set before decoding, so it stays true even when iXmlChunk throws.
                parms.isIxml = true;

                iXmlChunk tmp = new iXmlChunk(tag);

                // Only non-empty values become tags, whereas the bext path adds all its fields.
                // The names match the WAV.BEXT ones but sit under WAV.IXML.BWF, which keeps the
                // two sources apart.
                string Value = tmp.BWF_Coding_History;
                if (Value.Length > 0)
                    tags.Add(new Tag("WAV.IXML.BWF", "CodingHistory", Value));

                Value = tmp.BWF_Description;
                if (Value.Length > 0)
                    tags.Add(new Tag("WAV.IXML.BWF", "Description", Value));

                Value = tmp.BWF_Orig_Date;
                if (Value.Length > 0)
                    tags.Add(new Tag("WAV.IXML.BWF", "OriginationDate", Value));

                Value = tmp.BWF_Orig_Time;
                if (Value.Length > 0)
                    tags.Add(new Tag("WAV.IXML.BWF", "OriginationTime", Value));

                Value = tmp.BWF_Originator;
                if (Value.Length > 0)
                    tags.Add(new Tag("WAV.IXML.BWF", "Originator", Value));

                Value = tmp.BWF_Originator_Ref;
                if (Value.Length > 0)
                    tags.Add(new Tag("WAV.IXML.BWF", "OriginatorReference", Value));
            }
            catch (Exception ex)
            {
                strErrors.Add("ParseiXmlChunk: " + fileName + ": " + ex.Message);
                return 0;
            }

            return 1;
        }

        /// <summary>
        /// gets SNDM metadata chunk for Wave & Aif formats
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="tag"></param>
        /// <param name="parms"></param>
        /// <param name="strErrors"></param>
        /// <param name="prefix"></param>
        /// <returns>0=error or 1=no error</returns>
        int ParseSndmChunk(string fileName, Chunk tag, insertParameters parms, StringCollection strErrors, string prefix)
        {
            try
            {
                parms.isSNDM = true;

                // Up to twelve fields are added, each only when non-empty. The group is the prefix
                // plus .SNDM, so WAV and AIF callers get WAV.SNDM and AIF.SNDM.
                SndmChunk sndmTag = new SndmChunk(tag);
                if (sndmTag.Artist.Length > 0)
                    tags.Add(new Tag(prefix + ".SNDM", "Artist", sndmTag.Artist));

                if (sndmTag.Category.Length > 0)
                    tags.Add(new Tag(prefix + ".SNDM", "Category", sndmTag.Category));

                if (sndmTag.CategoryShort.Length > 0)
                    tags.Add(new Tag(prefix + ".SNDM", "CategoryShort", sndmTag.CategoryShort));

                if (sndmTag.Comment.Length > 0)
                    tags.Add(new Tag(prefix + ".SNDM", "Comment", sndmTag.Comment));

                if (sndmTag.Composer.Length > 0)
                    tags.Add(new Tag(prefix + ".SNDM", "Composer", sndmTag.Composer));

                if (sndmTag.Description.Length > 0)
                    tags.Add(new Tag(prefix + ".SNDM", "Description", sndmTag.Description));

                if (sndmTag.Designer.Length > 0)
                    tags.Add(new Tag(prefix + ".SNDM", "Designer", sndmTag.Designer));

                if (sndmTag.Genre.Length > 0)
                    tags.Add(new Tag(prefix + ".SNDM", "Genre", sndmTag.Genre));

                if (sndmTag.Group.Length > 0)
                    tags.Add(new Tag(prefix + ".SNDM", "Group", sndmTag.Group));

                if (sndmTag.Library.Length > 0)
                    tags.Add(new Tag(prefix + ".SNDM", "Library", sndmTag.Library));

                if (sndmTag.ProjectName.Length > 0)
                    tags.Add(new Tag(prefix + ".SNDM", "ProjectName", sndmTag.ProjectName));

                if (sndmTag.Publisher.Length > 0)
                    tags.Add(new Tag(prefix + ".SNDM", "Publisher", sndmTag.Publisher));
            }
            catch (Exception ex)
            {
                // The error line carries no prefix, so a failure reads the same for WAV and AIF
                // input apart from the file name.
                strErrors.Add("ParseSndmChunk: " + fileName + ": " + ex.Message);
                return 0;
            }

            return 1;
        }

        /// <summary>
        /// gets NMIX metadata Wave chunk
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="tag"></param>
        /// <param name="parms"></param>
        /// <param name="strErrors"></param>
        /// <returns>0=error or 1=no error</returns>
        int ParseNmixChunk(string fileName, Chunk tag, insertParameters parms, StringCollection strErrors)
        {
            try
            {
                parms.isNmix = true;

                // The whole chunk yields one WAV.NMIX Description tag, which is added even when
                // empty.
                NmixChunk tmp = new NmixChunk(tag);
                tags.Add(new Tag("WAV.NMIX", "Description", tmp.Description));
            }
            catch (Exception ex)
            {
                strErrors.Add("ParseNmixChunk: " + fileName + ": " + ex.Message);
                return 0;
            }

            return 1;
        }

        /// <summary>
        /// gets MP3 format metadata, specific ID3v1 & ID3v2 frames
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="parms"></param>
        /// <param name="strErrors"></param>
        /// <returns>0=error or 1=no error</returns>
        public int ParseMp3Tags(string fileName, insertParameters parms, StringCollection strErrors)
        {
            // UltraID3 reads both tag versions from the file itself. No BASS stream is involved,
            // so this method has no finally block.
            UltraID3 id3 = new UltraID3();

            // UltraID3Lib
            try
            {
                // Read happens inside try, so an unreadable or malformed file is reported as an
                // error line and 0.
                id3.Read(fileName);

                // parse ID3v1 
                if (id3.ID3v1Tag.ExistsInFile)
                {
                    // ID3v1 and ID3v2 are handled independently. A file with both gets two sets of
                    // tags, MP3.ID3v1 and MP3.ID3v2, with the same field names.
                    parms.isMP3IDv1 = true;

                    tags.Add(new Tag("MP3.ID3v1", "Artist", id3.ID3v1Tag.Artist));
                    tags.Add(new Tag("MP3.ID3v1", "Album", id3.ID3v1Tag.Album));
                    tags.Add(new Tag("MP3.ID3v1", "Comment", id3.ID3v1Tag.Comments));
                    tags.Add(new Tag("MP3.ID3v1", "Genre", id3.ID3v1Tag.GenreName));
                    tags.Add(new Tag("MP3.ID3v1", "Title", id3.ID3v1Tag.Title));
                    tags.Add(new Tag("MP3.ID3v1", "Track", id3.ID3v1Tag.TrackNum.ToString()));
                    tags.Add(new Tag("MP3.ID3v1", "Year", id3.ID3v1Tag.Year.ToString()));
                }

                // parse ID3v2 
                if (id3.ID3v2Tag.ExistsInFile)
                {
                    parms.isMP3IDv2 = true;

                    tags.Add(new Tag("MP3.ID3v2", "Artist", id3.ID3v2Tag.Artist));
                    tags.Add(new Tag("MP3.ID3v2", "Album", id3.ID3v2Tag.Album));
                    tags.Add(new Tag("MP3.ID3v2", "Comment", id3.ID3v2Tag.Comments));
                    tags.Add(new Tag("MP3.ID3v2", "Genre", id3.ID3v2Tag.Genre));
                    tags.Add(new Tag("MP3.ID3v2", "Title", id3.ID3v2Tag.Title));
                    tags.Add(new Tag("MP3.ID3v2", "Track", id3.ID3v2Tag.TrackNum.ToString()));
                    tags.Add(new Tag("MP3.ID3v2", "Year", id3.ID3v2Tag.Year.ToString()));

                    // Besides the summary fields above, selected frames are walked one by one, and
                    // each adds an extra tag. Publisher and Composer appear only from here, a
                    // subtitle becomes Description, and the track number appears twice, as Track
                    // and as TrackNum.
                    foreach (ID3v2Frame frame in id3.ID3v2Tag.Frames)
                    {
                        if (frame.FrameType == ID3v2FrameTypes.Subtitle ||
                            frame.FrameType == ID3v2FrameTypes.Subtitle2)
                        {
                            // The cast relies on the frame type matching its class. If it does
                            // not, the cast throws, the catch returns 0, and tags added so far
                            // remain.
                            ID3v2SubtitleFrame Frame = (ID3v2SubtitleFrame) frame;
                            tags.Add(new Tag("MP3.ID3v2", "Description", Frame.Subtitle));
                        }
                        else if (frame.FrameType == ID3v2FrameTypes.Publisher ||
                                 frame.FrameType == ID3v2FrameTypes.Publisher2)
                        {
                            ID3v2PublisherFrame Frame = (ID3v2PublisherFrame) frame;
                            tags.Add(new Tag("MP3.ID3v2", "Publisher", Frame.Publisher));
                        }
                        else if (frame.FrameType == ID3v2FrameTypes.TrackNum ||
                                 frame.FrameType == ID3v2FrameTypes.TrackNum2)
                        {
                            ID3v2TrackNumFrame Frame = (ID3v2TrackNumFrame) frame;
                            tags.Add(new Tag("MP3.ID3v2", "TrackNum", Frame.TrackNum.ToString()));
                        }
                        else if (frame.FrameType == ID3v2FrameTypes.Composers ||
                                 frame.FrameType == ID3v2FrameTypes.Composers2)
                        {
                            ID3v2ComposersFrame Frame = (ID3v2ComposersFrame) frame;
                            string Value = "";
                            // Composers are joined with single spaces: A and B give " A B", which
                            // Trim turns into "A B". An empty list yields an empty Composer tag.
                            foreach (string s in Frame.Composers)
                            {
                                Value += " " + s;
                            }

                            tags.Add(new Tag("MP3.ID3v2", "Composer", Value.Trim()));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                strErrors.Add("ParseMp3Tags: " + fileName + ": " + e.Message);
                return 0;
            }

            return 1;
        }

        /// <summary>
        /// gets OGG metdata tags
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="parms"></param>
        /// <param name="strErrors"></param>
        /// <returns>0=error or 1=no error</returns>
        public int ParseOggTags(string fileName, insertParameters parms, StringCollection strErrors)
        {
            int stream = 0;
            BASS_CHANNELINFO info = new BASS_CHANNELINFO();
            IntPtr ptr = IntPtr.Zero;
            // Items are split on '=' and rebuilt from the second piece on, so only the first '='
            // divides the name from the value.
            char[] separators = {'='};

            // Set before try, so the flag is true even when the stream cannot be opened.
            parms.isOgg = true;

            try
            {
                stream = Bass.BASS_StreamCreateFile(fileName, 0, 0,
                    BASSFlag.BASS_STREAM_DECODE);
                if (stream == 0)
                {
                    strErrors.Add(string.Format("Couldn't create BASS stream (error = %{0})",
                        Bass.BASS_ErrorGetCode()));
                    return 0;
                }

                // Only the success of BASS_ChannelGetInfo is used. The filled info is not read
                // afterwards, so this serves as a check that the channel is valid before tags are
                // requested.
                if (!Bass.BASS_ChannelGetInfo(stream, info))
                {
                    strErrors.Add(string.Format("Couldn't get BASS channel info (error = {0})",
                        Bass.BASS_ErrorGetCode()));
                    return 0;
                }

                // The pointer is only tested for presence; the strings themselves come from
                // BASS_ChannelGetTagsOGG.
                ptr = Bass.BASS_ChannelGetTags(stream, BASSTag.BASS_TAG_OGG);
                if (ptr != IntPtr.Zero)
                {
                    string[] aTag = Bass.BASS_ChannelGetTagsOGG(stream);
                    foreach (string item in aTag)
                    {
                        // For example, "COMMENT=a=b" splits into COMMENT, a and b and is rebuilt
                        // as the value "a=b". "TITLE=" gives an empty value that is still added,
                        // and an item with no '=' is skipped.
                        string[] Values = item.Split(separators);
                        if (Values.Length >= 2)
                        {
                            string Value = Values[1];
                            if (Values.Length > 2)
                            {
                                for (int ii = 2; ii < Values.Length; ii++)
                                {
                                    Value += "=" + Values[ii];
                                }
                            }

                            // The Vorbis field name is used as the tag name exactly as given, with
                            // no case mapping, so ARTIST and artist stay distinct.
                            tags.Add(new Tag("OGG.VORBIS", Values[0], Value));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                strErrors.Add("ParseOggTags: " + fileName + ": " + e.Message);
                return 0;
            }
            finally
            {
                // Freed whenever a stream was created, including after the channel-info failure
                // return.
                if (stream != 0)
                    Bass.BASS_StreamFree(stream);
            }

            return 1;
        }

        /// <summary>
        /// gets NAME metadata Aif chunk
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="tag"></param>
        /// <param name="parms"></param>
        /// <param name="strErrors"></param>
        /// <returns>0=error or 1=no error</returns>
        int ParseName(string fileName, Chunk tag, insertParameters parms, StringCollection strErrors)
        {
            try
            {
                parms.isName = true;

                // The chunk's Data text is stored as a single AIF.NAME Description tag. The flag
                // was already set during the scan in ParseAifTags.
                NameChunk tmp = new NameChunk(tag);
                tags.Add(new Tag("AIF.NAME", "Description", tmp.Data));
            }
            catch (Exception ex)
            {
                strErrors.Add("ParseName: " + fileName + ": " + ex.Message);
                return 0;
            }

            return 1;
        }

        /// <summary>
        /// gets AUTH metadata Aif chunk. Same function for AuthChunk class
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="tag"></param>
        /// <param name="parms"></param>
        /// <param name="strErrors"></param>
        /// <returns>0=error or 1=no error</returns>
        int ParseAuth(string fileName, Chunk tag, insertParameters parms, StringCollection strErrors)
        {
            try
            {
                parms.isAuth = true;

                // AUTH text becomes a single AIF.AUTH Description tag. The flag was already set
                // during the chunk scan in ParseAifTags.
                AuthChunk tmp = new AuthChunk(tag);
                tags.Add(new Tag("AIF.AUTH", "Description", tmp.Data));
            }
            catch (Exception ex)
            {
                strErrors.Add("ParseAuth: " + fileName + ": " + ex.Message);
                return 0;
            }

            return 1;
        }

        /// <summary>
        /// gets SD2 type of APPL metadata Aif chunk
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="tag"></param>
        /// <param name="parms"></param>
        /// <param name="strErrors"></param>
        /// <returns>0=error or 1=no error</returns>
        int ParseAppl(string fileName, Chunk tag, insertParameters parms, StringCollection strErrors)
        {
            try
            {
                // The flag is cleared first and set again only for an SD2 application, overriding
                // the true set by the ParseAifTags scan. When there are several APPL chunks, the
                // last one decides.
                parms.isAppl = false;
                ApplChunk tmp = new ApplChunk(tag);
                // The application ID is compared in upper case, so sd2 matches too. Other
                // applications add no tag but still return 1, so their chunk is still added to
                // chunks.
                if (tmp.Application.ToUpper().CompareTo("SD2") == 0)
                {
                    parms.isAppl = true;
                    tags.Add(new Tag("AIF.APPL", "Description", tmp.Data));
                }
            }
            catch (Exception ex)
            {
                strErrors.Add("ParseAppl: " + fileName + ": " + ex.Message);
                return 0;
            }

            return 1;
        }

        /// <summary>
        /// gets ANNO metadata Aif chunk
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="tag"></param>
        /// <param name="parms"></param>
        /// <param name="strErrors"></param>
        /// <returns>0=error or 1=no error</returns>
        int ParseAnno(string fileName, Chunk tag, insertParameters parms, StringCollection strErrors)
        {
            try
            {
                parms.isAuth = true;
                AuthChunk tmp = new AuthChunk(tag);
                tags.Add(new Tag("AIF.ANNO", "Description", tmp.Data));
            }
            catch (Exception ex)
            {
                strErrors.Add("ParseAnno: " + fileName + ": " + ex.Message);
                return 0;
            }

            return 1;
        }

        /// <summary>
        /// gets AIF format metadata chunks
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="parms"></param>
        /// <param name="strErrors"></param>
        /// <returns>0=error or 1=no error</returns>
        public int ParseAifTags(string fileName, insertParameters parms, StringCollection strErrors)
        {
            int ret = 0;

            // Set before try, so the flag is true even when the file is rejected.
            parms.isAif = true;
            // Holds the file length, which bounds every read in the scan below.
            long lEndPos = 0;

            // Collects the bodies of wanted chunks during the file scan. They are decoded in a
            // second pass after the file is closed.
            List<Chunk> chunkList = new List<Chunk>();

            try
            {
                // The using block closes the file on every exit, including the early returns and
                // exceptions; the explicit Close calls inside act on the same handle.
                using (BinaryReader bs = new BinaryReader(new FileStream(fileName, FileMode.Open, FileAccess.Read)))
                {
                    lEndPos = bs.BaseStream.Length;

                    // The name is built from up to four bytes and stops at the first zero byte. In
                    // a file shorter than four bytes, the array is shorter, the indexing throws,
                    // and the outer catch returns 0.
                    Byte[] bHeader = bs.ReadBytes(4);

                    StringBuilder pStrBuild = new StringBuilder();
                    for (int ii = 0; ii < 4; ii++)
                    {
                        if (bHeader[ii] == 0)
                            break;
                        pStrBuild.Append(Convert.ToChar(bHeader[ii]).ToString());
                    }

                    string chunkName = pStrBuild.ToString();
                    // The header is 'FORM', a 4-byte size, then the form type. Only AIFF or AIFC,
                    // in any letter case, proceed.
                    if (chunkName.ToUpper().CompareTo("FORM") != 0)
                    {
                        strErrors.Add("ParseAifTags: " + fileName + ": Not found FORM chunk");
                        bs.Close();
                        return 0;
                    }

                    // AIFF stores sizes big-endian, hence the Endian.SwapUInt32 on every UInt32
                    // read. The FORM size is read only to move past it; the scan below is bounded
                    // by lEndPos instead.
                    UInt32 do_not_read_size_form = Endian.SwapUInt32(bs.ReadUInt32()); // not used

                    bHeader = bs.ReadBytes(4);
                    // Setting Length to 0 empties the builder so it can be reused for the next
                    // name.
                    pStrBuild.Length = 0;
                    for (int ii = 0; ii < 4; ii++)
                    {
                        if (bHeader[ii] == 0)
                            break;
                        pStrBuild.Append(Convert.ToChar(bHeader[ii]).ToString());
                    }

                    chunkName = pStrBuild.ToString();
                    if ((chunkName.ToUpper().CompareTo("AIFF") != 0) &&
                        (chunkName.ToUpper().CompareTo("AIFC") != 0))
                    {
                        strErrors.Add("ParseAifTags: " + fileName + ": Not found AIFx chunk");
                        bs.Close();
                        return 0;
                    }

                    // get AIF header
                    Boolean flag = true;
                    // Starts at 12, just past the FORM header. From here on, it is advanced by
                    // hand instead of by asking the stream.
                    long lCurPos = bs.BaseStream.Seek(0, SeekOrigin.Current);
                    UInt32 Size = 0;

                    do
                    {
                        bHeader = bs.ReadBytes(4);
                        lCurPos += 4;
                        if (lCurPos < lEndPos)
                        {
                            pStrBuild.Length = 0;
                            for (int ii = 0; ii < 4; ii++)
                            {
                                if (bHeader[ii] == 0)
                                    break;
                                pStrBuild.Append(Convert.ToChar(bHeader[ii]).ToString());
                            }

                            chunkName = pStrBuild.ToString();
                            lCurPos += 4;
                            if (lCurPos < lEndPos)
                            {
                                Size = Endian.SwapUInt32(bs.ReadUInt32());
                                // A chunk whose declared size runs past the end of the file is not
                                // read. Adding Size to lCurPos below then moves it past lEndPos,
                                // which ends the scan.
                                if (lCurPos + Size <= lEndPos)
                                {
                                    // SSND is tested before the size limit, so its flag is set
                                    // whatever its size. Its sample data is skipped, not read.
                                    if (chunkName.ToUpper().CompareTo("SSND") == 0)
                                    {
                                        parms.isSSND = true;
                                        bs.BaseStream.Seek(Size, SeekOrigin.Current);
                                    }
                                    else if (Size > 0x400000) // 4M
                                    {
                                        // Other chunks over 0x400000 bytes (4,194,304) are skipped
                                        // unread, even if their name would match below.
                                        bs.BaseStream.Seek(Size, SeekOrigin.Current);
                                    }
                                    else if (chunkName.ToUpper().CompareTo("FVER") == 0)
                                    {
                                        // Size is cast to int for ReadBytes. The 4 MB limit above
                                        // keeps it well within the int range.
                                        Byte[] Value = bs.ReadBytes((int) Size);
                                        // The Chunk records lCurPos, which at this point is the
                                        // offset of the body. For the first chunk after the
                                        // 12-byte header, that offset is 12 + 4 + 4 = 20.
                                        chunkList.Add(new Chunk(lCurPos, chunkName, Value));
                                        parms.isFver = true;
                                    }
                                    else if (chunkName.ToUpper().CompareTo("COMM") == 0)
                                    {
                                        Byte[] Value = bs.ReadBytes((int) Size);
                                        chunkList.Add(new Chunk(lCurPos, chunkName, Value));
                                        parms.isComm = true;
                                    }
                                    else if (chunkName.ToUpper().CompareTo("NAME") == 0)
                                    {
                                        Byte[] Value = bs.ReadBytes((int) Size);
                                        chunkList.Add(new Chunk(lCurPos, chunkName, Value));
                                        parms.isName = true;
                                    }
                                    else if (chunkName.ToUpper().CompareTo("AUTH") == 0)
                                    {
                                        Byte[] Value = bs.ReadBytes((int) Size);
                                        chunkList.Add(new Chunk(lCurPos, chunkName, Value));
                                        parms.isAuth = true;
                                    }
                                    else if (chunkName.ToUpper().CompareTo("APPL") == 0)
                                    {
                                        Byte[] Value = bs.ReadBytes((int) Size);
                                        chunkList.Add(new Chunk(lCurPos, chunkName, Value));
                                        parms.isAppl = true;
                                    }
                                    else if (chunkName.ToUpper().CompareTo("ANNO") == 0)
                                    {
                                        Byte[] Value = bs.ReadBytes((int) Size);
                                        chunkList.Add(new Chunk(lCurPos, chunkName, Value));
                                        parms.isAuth = true;
                                    }
                                    else if (chunkName.ToUpper().CompareTo("SNDM") == 0)
                                    {
                                        Byte[] Value = bs.ReadBytes((int) Size);
                                        chunkList.Add(new Chunk(lCurPos, chunkName, Value));
                                        parms.isSNDM = true;
                                    }
                                    else if (chunkName.ToUpper().CompareTo("ID3") == 0) // ID3v1
                                    {
                                        // The name loop stops at a zero byte, so this branch sees
                                        // "ID3" only when the fourth byte is zero. The chunk is
                                        // kept and isMP3IDv1 is set, but the second pass has no
                                        // handler for it.
                                        Byte[] Value = bs.ReadBytes((int) Size);
                                        chunkList.Add(new Chunk(lCurPos, chunkName, Value));
                                        parms.isMP3IDv1 = true;
                                    }
                                    else
                                        bs.BaseStream.Seek(Size, SeekOrigin.Current);
                                }
                            }
                        }

                        // lCurPos tracks the reader position by hand: 4 bytes of name, 4 bytes of
                        // size, then the body. For example, 12 + 8 + 18 = 38 after a COMM chunk
                        // whose body is 18 bytes. An odd-sized body is followed by one pad byte.
                        if ((Size & 1) != 0 && lCurPos + Size < lEndPos)
                        {
                            // The pad byte is skipped only if more data follows the body. For Size
                            // 17 at lCurPos 20, the sum 37 is below the length of a longer file,
                            // so the stream moves one byte, lCurPos becomes 21, and it becomes 38
                            // after adding Size.
                            bs.BaseStream.Seek(1, SeekOrigin.Current);
                            lCurPos += 1;
                        }
                        lCurPos += Size;
                        // The scan ends once the computed position reaches or passes the file
                        // length. This includes a final odd-sized chunk that has no pad byte after
                        // it.
                        if (lCurPos >= lEndPos)
                            flag = false;
                    } while (flag);

                    bs.Close();
                }

                // get Chunks
                if (!parms.isComm)
                {
                    // A file without COMM is rejected after the scan. No chunk tags have been
                    // added by this point, because decoding happens only in the loop below.
                    strErrors.Add("ParseAifTags: " + fileName + ": Not found COMM chunk");
                    return 0;
                }

                // FVER and COMM serve only the COMM check and produce no tags. ret is reset on
                // each pass so that a chunk with no handler, such as ID3, is not added to chunks.
                foreach (Chunk iChunk in chunkList)
                {
                    if (iChunk.signature.ToUpper().CompareTo("FVER") == 0)
                        continue;
                    if (iChunk.signature.ToUpper().CompareTo("COMM") == 0)
                        continue;

                    ret = 0;
                    if (iChunk.signature.ToUpper().CompareTo("NAME") == 0)
                        ret = ParseName(fileName, iChunk, parms, strErrors);
                    else if (iChunk.signature.ToUpper().CompareTo("AUTH") == 0)
                        ret = ParseAuth(fileName, iChunk, parms, strErrors);
                    else if (iChunk.signature.ToUpper().CompareTo("APPL") == 0)
                        ret = ParseAppl(fileName, iChunk, parms, strErrors);
                    else if (iChunk.signature.ToUpper().CompareTo("ANNO") == 0)
                        ret = ParseAnno(fileName, iChunk, parms, strErrors);
                    else if (iChunk.signature.ToUpper().CompareTo("SNDM") == 0)
                        ret = ParseSndmChunk(fileName, iChunk, parms, strErrors, "AIF");

                    // A chunk is kept only when its handler returned 1. A failing handler has
                    // already added its own error line, and the loop continues with the next
                    // chunk.
                    if (ret != 0) chunks.Add(iChunk);
                }
            }
            catch (Exception ex)
            {
                // Covers both the scan and the decode pass. Tags added before the exception stay
                // in the list.
                strErrors.Add("ParseAifTags: " + fileName + ": " + ex.Message);
                return 0;
            }

            // The BASS ID3 pass runs last and decides the final result. A 0 here can mean the
            // chunk tags were gathered but the BASS stream or ID3 step failed.
            return ParseID3(fileName, parms, strErrors, "AIF");
        }

        /// <summary>
        /// gets WMA format metadata
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="parms"></param>
        /// <param name="strErrors"></param>
        /// <returns>0=error or 1=no error</returns>
        public int ParseWmaTags(string fileName, insertParameters parms, StringCollection strErrors)
        {
            // As in the MP4 and FLAC methods below, the flag is set before reading, so it is true
            // even on failure.
            parms.isWMA = true;

            try
            {
                // BassTags reads the common tag fields into a TAG_INFO. A null result adds nothing
                // and still returns 1; otherwise all nine fields are added, empty ones included.
                TAG_INFO info = BassTags.BASS_TAG_GetFromFile(fileName);
                if (info != null)
                {
                    tags.Add(new Tag("WMA", "Artist", info.albumartist));
                    tags.Add(new Tag("WMA", "Album", info.album));
                    tags.Add(new Tag("WMA", "Comment", info.comment));
                    tags.Add(new Tag("WMA", "Genre", info.genre));
                    tags.Add(new Tag("WMA", "Title", info.title));
                    tags.Add(new Tag("WMA", "Track", info.track));
                    tags.Add(new Tag("WMA", "Year", info.year));
                    tags.Add(new Tag("WMA", "Publisher", info.publisher));
                    tags.Add(new Tag("WMA", "Composer", info.composer));
                }
            }
            catch (Exception ex)
            {
                strErrors.Add("ParseWmaTags: " + fileName + ": " + ex.Message);
                return 0;
            }

            return 1;
        }

        /// <summary>
        /// gets MP4 format metadata
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="parms"></param>
        /// <param name="strErrors"></param>
        /// <returns>0=error or 1=no error</returns>
        public int ParseMP4Tags(string fileName, insertParameters parms, StringCollection strErrors)
        {
            parms.isMP4 = true;

            try
            {
                // Same nine-field mapping as ParseWmaTags, grouped under MP4, with a null result
                // again returning 1 and adding nothing.
                TAG_INFO info = BassTags.BASS_TAG_GetFromFile(fileName);
                if (info != null)
                {
                    tags.Add(new Tag("MP4", "Artist", info.albumartist));
                    tags.Add(new Tag("MP4", "Album", info.album));
                    tags.Add(new Tag("MP4", "Comment", info.comment));
                    tags.Add(new Tag("MP4", "Genre", info.genre));
                    tags.Add(new Tag("MP4", "Title", info.title));
                    tags.Add(new Tag("MP4", "Track", info.track));
                    tags.Add(new Tag("MP4", "Year", info.year));
                    tags.Add(new Tag("MP4", "Publisher", info.publisher));
                    tags.Add(new Tag("MP4", "Composer", info.composer));
                }
            }
            catch (Exception ex)
            {
                strErrors.Add("ParseMP4Tags: " + fileName + ": " + ex.Message);
                return 0;
            }

            return 1;
        }

        /// <summary>
        /// gets FLAC format metdata tags
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="parms"></param>
        /// <param name="strErrors"></param>
        /// <returns>0=error or 1=no error</returns>
        public int ParseFLACTags(string fileName, insertParameters parms, StringCollection strErrors)
        {
            parms.isFLAC = true;

            try
            {
                // Same nine-field mapping again, grouped under FLAC. Only the prefix, the flag and
                // the error text differ from the WMA and MP4 methods.
                TAG_INFO info = BassTags.BASS_TAG_GetFromFile(fileName);
                if (info != null)
                {
                    tags.Add(new Tag("FLAC", "Artist", info.albumartist));
                    tags.Add(new Tag("FLAC", "Album", info.album));
                    tags.Add(new Tag("FLAC", "Comment", info.comment));
                    tags.Add(new Tag("FLAC", "Genre", info.genre));
                    tags.Add(new Tag("FLAC", "Title", info.title));
                    tags.Add(new Tag("FLAC", "Track", info.track));
                    tags.Add(new Tag("FLAC", "Year", info.year));
                    tags.Add(new Tag("FLAC", "Publisher", info.publisher));
                    tags.Add(new Tag("FLAC", "Composer", info.composer));
                }
            }
            catch (Exception ex)
            {
                strErrors.Add("ParseFLACTags: " + fileName + ": " + ex.Message);
                return 0;
            }

            return 1;
        }


        #region IDisposable Members

        /// <summary>
        /// This is an explicit interface implementation, so it is reachable only through an
        /// IDisposable reference, such as a using statement. It empties both lists but keeps the
        /// list objects, so the instance can be filled again afterwards.
        /// </summary>
        void IDisposable.Dispose()
        {
            tags.Clear();
            chunks.Clear();
        }

        #endregion
    }
}
