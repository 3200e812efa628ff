using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using AHD.ID3;
using AHD.ID3.Frames;
using AHD.ID3.Types;
using elvezo.Chunks;
using elvezo.Chunks.Writers;
using elvezo.Helper;

namespace elvezo
{
    /// <summary>
    /// The members of Utils that work on the app's audio-file classes: the cover image in a
    /// file's ID3 tag (WAV, AIFF, MP3) or FLAC picture block, and the fmt extension of a WAV.
    /// </summary>
    public static class UtilsAppAudio
    {
        extension(Utils)
        {
            /// <summary>
            /// The file's cover image (the front cover when there are several) and its MIME type;
            /// null when it has none.
            /// </summary>
            public static byte[] ID3GetCoverImage(string filePath, out string imageType)
            {
                imageType = "";
                try
                {
                    if (Utils.isFlacFile(filePath))
                    {
                        using (var flac = new FlacLibSharp.FlacFile(filePath))
                        {
                            var picture = flac.GetAllPictures().OrderBy(p => p.PictureType != TagLib.PictureType.FrontCover).FirstOrDefault();
                            if (picture == null)
                            {
                                return null;
                            }
                            imageType = picture.MIMEType;
                            return picture.Data;
                        }
                    }
                    var frame = ReadTag(filePath)?.Frames.OfType<AttachedPictureFrame>()
                        .OrderBy(f => f.PictureType != ID3FrameConsts.PictureTypes[3]).FirstOrDefault();
                    if (frame == null)
                    {
                        return null;
                    }
                    imageType = frame.MIME;
                    return frame.PictureData;
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Error, $"ID3GetCoverImage {Path.GetFileName(filePath)}: {ex.Message}");
                    return null;
                }
            }

            /// <summary>Embeds an image file (png, jpg) as the file's only cover image.</summary>
            public static bool ID3SetCoverImage(string filePath, string imagePath)
            {
                try
                {
                    string ext = Path.GetExtension(imagePath).ToLower();
                    string mime = ext == ".png" ? "image/png" : ext == ".gif" ? "image/gif" : ext == ".bmp" ? "image/bmp" : "image/jpeg";
                    return SetCover(filePath, File.ReadAllBytes(imagePath), mime);
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Error, $"ID3SetCoverImage {Path.GetFileName(filePath)}: {ex.Message}");
                    return false;
                }
            }

            /// <summary>Removes every embedded image; false when there was none or it failed.</summary>
            public static bool ID3RemoveCoverImage(string filePath)
            {
                return SetCover(filePath, null, null);
            }

            /// <summary>
            /// Copies the cover image of sourcePath into destPath (any of WAV, AIFF, MP3, FLAC);
            /// false when the source has none.
            /// </summary>
            public static bool ID3SetCoverImageFromSource(string sourcePath, string destPath)
            {
                byte[] data = Utils.ID3GetCoverImage(sourcePath, out string imageType);
                return data != null && SetCover(destPath, data, imageType);
            }

            /// <summary>
            /// Gives the WAV destPath the fmt extension of sourcePath (the channel mask and sub
            /// format of a multichannel file, which an export writes as plain PCM). The valid bits
            /// and the sample kind stay those of destPath. False when the source has no extension,
            /// the channel counts differ, or either file can't be read.
            /// </summary>
            public static bool WaveHeaderReplaceExtra(string sourcePath, string destPath)
            {
                string tempPath = destPath + ".tmp";
                try
                {
                    short formatTag;
                    byte[] extra;
                    using (var source = new WaveStreamReader(sourcePath))
                    {
                        if (!source.ExtendedFormat)
                        {
                            return false;
                        }
                        formatTag = source.FormatTag;
                        extra = (byte[])source.Extrabytes.Clone();
                        using (var dest = new WaveStreamReader(destPath))
                        {
                            if (dest.Channels != source.Channels)
                            {
                                return false;
                            }
                            // WAVE_FORMAT_EXTENSIBLE: valid bits first, the sub format GUID (which
                            // starts with the format code) from byte 6.
                            if (extra.Length >= 22)
                            {
                                BitConverter.GetBytes(dest.BitsPerSample).CopyTo(extra, 0);
                                if (dest.FormatTag == 1 || dest.FormatTag == 3)
                                {
                                    BitConverter.GetBytes(dest.FormatTag).CopyTo(extra, 6);
                                }
                            }
                            using (var output = new BinaryWriter(File.Create(tempPath)))
                            {
                                output.Write(Encoding.ASCII.GetBytes("RIFFxxxxWAVE"));
                                foreach (Chunk chunk in dest.chunkList)
                                {
                                    if (chunk.signature == "fmt ")
                                    {
                                        byte[] fmt = new byte[18 + extra.Length];
                                        Array.Copy(chunk.data, fmt, 16);
                                        BitConverter.GetBytes(formatTag).CopyTo(fmt, 0);
                                        BitConverter.GetBytes((ushort)extra.Length).CopyTo(fmt, 16);
                                        extra.CopyTo(fmt, 18);
                                        WriteChunk(output, "fmt ", fmt);
                                    }
                                    else if (chunk.signature == "data")
                                    {
                                        output.Write(Encoding.ASCII.GetBytes("data"));
                                        output.Write((uint)dest.Length);
                                        dest.Position = 0;
                                        dest.CopyTo(output.BaseStream);
                                        if (dest.Length % 2 == 1)
                                        {
                                            output.Write((byte)0);
                                        }
                                    }
                                    else
                                    {
                                        WriteChunk(output, chunk.signature, chunk.data);
                                    }
                                }
                                output.Seek(4, SeekOrigin.Begin);
                                output.Write((uint)(output.BaseStream.Length - 8));
                            }
                        }
                    }
                    File.Copy(tempPath, destPath, true);
                    return true;
                }
                catch (Exception ex)
                {
                    Utils.LogWrite(LogEventType.Error, $"WaveHeaderReplaceExtra {Path.GetFileName(destPath)}: {ex.Message}");
                    return false;
                }
                finally
                {
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
            }
        }

        private static void WriteChunk(BinaryWriter output, string signature, byte[] data)
        {
            output.Write(Encoding.ASCII.GetBytes(signature));
            output.Write((uint)data.Length);
            output.Write(data);
            if (data.Length % 2 == 1)
            {
                output.Write((byte)0);
            }
        }

        /// <summary>The ID3v2 tag of a WAV, AIFF or MP3 file; null when it has none.</summary>
        private static ID3v2 ReadTag(string filePath)
        {
            if (Utils.isMP3File(filePath))
            {
                var wrapper = new ID3TagWrapper(filePath, true);
                return wrapper.HasID3V2 ? wrapper.ID3v2 : null;
            }
            using (var riff = new ID3RiffWriter())
            {
                return riff.Open(filePath) ? riff.ID3v2 : null;
            }
        }

        /// <summary>
        /// Replaces the file's pictures by data (none when data is null). False when nothing
        /// changed or the file can't be written.
        /// </summary>
        private static bool SetCover(string filePath, byte[] data, string mime)
        {
            try
            {
                if (Utils.isFlacFile(filePath))
                {
                    using (var flac = new FlacLibSharp.FlacFile(filePath))
                    {
                        int removed = flac.Metadata.RemoveAll(b => b is FlacLibSharp.Picture);
                        if (data == null && removed == 0)
                        {
                            return false;
                        }
                        if (data != null)
                        {
                            flac.Metadata.Add(new FlacLibSharp.Picture { Data = data, MIMEType = mime, Description = "" });
                        }
                        flac.Save();
                        return true;
                    }
                }

                ID3v2 tag = ReadTag(filePath);
                if (tag == null)
                {
                    if (data == null)
                    {
                        return false;
                    }
                    tag = new ID3v2 { TagVersion = new ID3Version(3, 0) };
                }
                int count = tag.Frames.RemoveAll(f => f is AttachedPictureFrame);
                if (data == null && count == 0)
                {
                    return false;
                }
                if (data != null)
                {
                    var frame = new AttachedPictureFrame("APIC", "Attached picture frame", null, 0);
                    frame.MIME = mime;
                    frame.PictureType = ID3FrameConsts.PictureTypes[3];
                    frame.PictureData = data;
                    tag.AddFrameToFrames(frame);
                }
                if (Utils.isMP3File(filePath))
                {
                    var wrapper = new ID3TagWrapper(filePath, true);
                    return (wrapper.HasID3V1 ? tag.Save(filePath, wrapper.ID3v1) : tag.Save(filePath)) == Result.OK;
                }
                using (var riff = new ID3RiffWriter())
                {
                    return riff.Open(filePath) && riff.Write(tag);
                }
            }
            catch (Exception ex)
            {
                Utils.LogWrite(LogEventType.Error, $"ID3 cover image {Path.GetFileName(filePath)}: {ex.Message}");
                return false;
            }
        }
    }
}
