/*
 * Walks ISO base media file boxes, each starting with a big-endian size and a four-character ASCII
 * type, to find a video track's id and timescale and to sum sample durations in a media segment.
 * GetVideoTrackInfo scans top-level boxes for moov and descends moov, trak, then tkhd and mdia,
 * then mdhd and hdlr. GetSegmentDuration scans for moof and descends traf, then tfhd and trun,
 * keeping only runs of the given track, and divides the tick total by the timescale. Each
 * container parser computes where every child box ends and seeks there afterwards, so a child
 * parser that reads only part of its box still leaves the stream at the next sibling. The parsers
 * share nothing but the stream position.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Dalriria.Core.Helpers
{
    /// <summary>
    /// Helper class for parsing M4S (fragmented MP4) files to extract duration and timescale information.
    /// Based on ISO/IEC 14496-12 and ISO/IEC 14496-14 specifications.
    /// </summary>
    public static class M4SHelper
    {
        /// <summary>
        /// Represents video track information from M4S file
        /// </summary>
        public class VideoTrackInfo
        {
            /// <summary>
            /// Ticks per second, as read from mdhd; GetSegmentDuration divides tick totals by it.
            /// </summary>
            public uint Timescale { get; set; }
            /// <summary>
            /// Track id from tkhd, compared with the id in each traf's tfhd.
            /// </summary>
            public uint TrackId { get; set; }
        }

        /// <summary>
        /// Gets the duration of a media segment (moof+mdat) given the file path and timescale.
        /// Returns duration in seconds.
        /// </summary>
        /// <param name="filePath">Path to the M4S file</param>
        /// <param name="timescale">Timescale from the init segment (e.g. moov > trak > mdia > mdhd)</param>
        public static async Task<decimal> GetSegmentDuration(string filePath, uint timescale, uint trackId)
        {
            // A zero timescale returns 0 before the division below can run. A missing file gives
            // the same 0 as a segment with no usable moof.
            if (timescale == 0 || !File.Exists(filePath)) return 0;

            try
            {
                // FileShare.ReadWrite lets the file be opened while other handles still have it
                // open for writing.
                using (var fs = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new BinaryReader(fs))
                {
                    while (fs.Position < fs.Length)
                    {
                        var (boxSize, boxType) = await ReadBoxHeader(fs, reader);

                        // Size 0 comes back from ReadBoxHeader when fewer than 8 bytes remain. A
                        // stored size of 0, which the format uses for a box running to end of
                        // file, also stops the scan.
                        if (boxSize == 0) break; // Error or end of file

                        if (boxType == "moof")
                        {
                            // Passes the payload length after the 8-byte header; ParseMoof stops
                            // reading at that point.
                            long ticks = await ParseMoof(fs, reader, boxSize - 8, trackId);
                            // The first moof with a nonzero tick total decides the result.
                            // Example: 90000 ticks at timescale 30000 returns 3 seconds, and the
                            // decimal cast keeps fractions such as 1001/30000.
                            if (ticks > 0)
                            {
                                return (decimal)ticks / timescale;
                            }
                        }
                        
                        // Seek to the next box
                        if (boxSize > 8)
                        {
                            // Steps over the payload of a box that is not needed.
                            fs.Seek(boxSize - 8, SeekOrigin.Current);
                        }
                        else
                        {
                            // Sizes of 8 or less leave no payload to skip, so the scan ends
                            // instead of seeking by zero or backwards.
                            break; // Infinite loop protection
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any read or seek failure is logged and ends in the same 0 result.
                JSLog.Log($"M4SHelper :: Error calculating duration for {Path.GetFileName(filePath)}: {ex.Message}", JSLog.LogType.Info, JSLog.LogLevel.General);
            }

            return 0;
        }

        /// <summary>
        /// Gets the timescale and track ID of the video track from the initial moov box.
        /// </summary>
        /// <returns>VideoTrackInfo containing timescale and trackId, or null if not found</returns>
        public static async Task<VideoTrackInfo> GetVideoTrackInfo(string filePath)
        {
            // Null means a missing file, no moov before the data ran out, or no video trak inside
            // the first moov.
            if (!File.Exists(filePath)) return null;

            try
            {
                using (var fs = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new BinaryReader(fs))
                {
                    while (fs.Position < fs.Length)
                    {
                        var (boxSize, boxType) = await ReadBoxHeader(fs, reader);

                        if (boxSize == 0) break;

                        if (boxType == "moov")
                        {
                            // Only the first moov is searched; its result, even null, is returned
                            // without looking further.
                            return await ParseMoovForVideo(fs, reader, boxSize - 8);
                        }
                        else
                        {
                            if (boxSize <= 8) break;
                            fs.Seek(boxSize - 8, SeekOrigin.Current);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                JSLog.Log($"M4SHelper :: Error getting video info: {ex.Message}", JSLog.LogType.Info, JSLog.LogLevel.General);
            }

            return null;
        }

        /// <summary>
        /// Reads the 8-byte header and leaves the stream just past it. Example: bytes 00 00 00 18
        /// followed by "moof" give (24, "moof"), with 16 payload bytes after the header. A size of
        /// 1 means a 64-bit size follows, and the returned value is then that larger size. (0,
        /// null) tells every caller to stop.
        /// </summary>
        private static async Task<(long Size, string Type)> ReadBoxHeader(Stream fs, BinaryReader reader)
        {
            if (fs.Length - fs.Position < 8) return (0, null);

            byte[] buffer = new byte[8];
            int read = await fs.ReadAsync(buffer, 0, 8);
            if (read < 8) return (0, null);

            uint size32 = BeToUInt32(buffer, 0);
            string type = Encoding.ASCII.GetString(buffer, 4, 4);

            if (size32 == 1)
            {
                // 64-bit size
                byte[] largeSize = new byte[8];
                // The 64-bit size comes from the next 8 bytes, so in this case the stream ends 16
                // bytes into the box.
                await fs.ReadAsync(largeSize, 0, 8);
                return (BeToInt64(largeSize, 0), type);
            }

            return (size32, type);
        }

        /// <summary>
        /// Scans the children of moov, up to the end computed from the payload length, and returns
        /// the first trak that ParseTrak accepts.
        /// </summary>
        private static async Task<VideoTrackInfo> ParseMoovForVideo(Stream fs, BinaryReader reader, long boxSize)
        {
            long endPos = fs.Position + boxSize;
            
            while (fs.Position < endPos)
            {
                var (currentBoxSize, currentBoxType) = await ReadBoxHeader(fs, reader);
                if (currentBoxSize == 0) break;
                
                // The child's end, from the position just after its header. Example: a header
                // starting at offset 100 with size 40 leaves the stream at 108, and the next child
                // starts at 140.
                long nextBoxPos = fs.Position + (currentBoxSize - 8);
                
                if (currentBoxType == "trak")
                {
                    var trackInfo = await ParseTrak(fs, reader, currentBoxSize - 8);
                    if (trackInfo != null)
                    {
                        return trackInfo;
                    }
                }
                
                // Re-aligns to the next child whatever the parsers above consumed, including
                // unparsed boxes, where nothing was read.
                if (fs.Position != nextBoxPos)
                {
                    fs.Seek(nextBoxPos, SeekOrigin.Begin);
                }
            }

            return null;
        }

        /// <summary>
        /// Collects the track id from tkhd and the timescale and handler kind from mdia, in
        /// whatever order they appear. It returns info only when the handler is video and both
        /// numbers are nonzero; a zero id or timescale counts as missing.
        /// </summary>
        private static async Task<VideoTrackInfo> ParseTrak(Stream fs, BinaryReader reader, long boxSize)
        {
            long endPos = fs.Position + boxSize;
            uint trackId = 0;
            uint timescale = 0;
            bool isVideo = false;

            while (fs.Position < endPos)
            {
                var (currentBoxSize, currentBoxType) = await ReadBoxHeader(fs, reader);
                if (currentBoxSize == 0) break;
                
                long nextBoxPos = fs.Position + (currentBoxSize - 8);

                if (currentBoxType == "tkhd")
                {
                    trackId = await ParseTkhd(fs, reader);
                }
                else if (currentBoxType == "mdia")
                {
                    var mdiaInfo = await ParseMdia(fs, reader, currentBoxSize - 8);
                    timescale = mdiaInfo.Timescale;
                    isVideo = mdiaInfo.IsVideo;
                }
                
                if (fs.Position != nextBoxPos)
                {
                    fs.Seek(nextBoxPos, SeekOrigin.Begin);
                }
            }

            if (isVideo && trackId != 0 && timescale != 0)
            {
                return new VideoTrackInfo { TrackId = trackId, Timescale = timescale };
            }

            return null;
        }

        /// <summary>
        /// Reads the 4-byte version and flags word, then skips the creation and modification times,
        /// which take 16 bytes in version 1 and 8 otherwise, and returns the track_ID that follows.
        /// </summary>
        private static async Task<uint> ParseTkhd(Stream fs, BinaryReader reader)
        {
            byte[] verFlags = new byte[4];
            await fs.ReadAsync(verFlags, 0, 4);

            if (verFlags[0] == 1)
            {
                // Version 1: 64-bit times
                fs.Seek(16, SeekOrigin.Current); // skip creation and modification time
            }
            else
            {
                // Version 0: 32-bit times
                fs.Seek(8, SeekOrigin.Current); // skip creation and modification time
            }

            byte[] trackIdBytes = new byte[4];
            await fs.ReadAsync(trackIdBytes, 0, 4);
            return BeToUInt32(trackIdBytes, 0);
        }

        /// <summary>
        /// Returns the timescale from mdhd and whether hdlr marks a video handler; either stays at
        /// 0 or false when its box is absent.
        /// </summary>
        private static async Task<(uint Timescale, bool IsVideo)> ParseMdia(Stream fs, BinaryReader reader, long boxSize)
        {
            long endPos = fs.Position + boxSize;
            uint timescale = 0;
            bool isVideo = false;

            while (fs.Position < endPos)
            {
                var (currentBoxSize, currentBoxType) = await ReadBoxHeader(fs, reader);
                if (currentBoxSize == 0) break;
                
                long nextBoxPos = fs.Position + (currentBoxSize - 8);

                if (currentBoxType == "mdhd")
                {
                    timescale = await ParseMdhd(fs, reader);
                }
                else if (currentBoxType == "hdlr")
                {
                    isVideo = await ParseHdlr(fs, reader);
                }
                
                if (fs.Position != nextBoxPos)
                {
                    fs.Seek(nextBoxPos, SeekOrigin.Begin);
                }
            }

            return (timescale, isVideo);
        }

        /// <summary>
        /// Same layout as tkhd up to the fourth field, which in mdhd is the timescale.
        /// </summary>
        private static async Task<uint> ParseMdhd(Stream fs, BinaryReader reader)
        {
            byte[] versionFlags = new byte[4];
            await fs.ReadAsync(versionFlags, 0, 4);

            if (versionFlags[0] == 1)
            {
                // Version 1: 64-bit times
                fs.Seek(16, SeekOrigin.Current); // skip creation and modification time
            }
            else
            {
                // Version 0: 32-bit times
                fs.Seek(8, SeekOrigin.Current);
            }

            byte[] timescaleBytes = new byte[4];
            await fs.ReadAsync(timescaleBytes, 0, 4);
            return BeToUInt32(timescaleBytes, 0);
        }

        /// <summary>
        /// Skips version, flags and pre_defined, then reads the four-character handler_type; only
        /// "vide" counts as video, so sound or other handlers give false.
        /// </summary>
        private static async Task<bool> ParseHdlr(Stream fs, BinaryReader reader)
        {
            // Version(1) + Flags(3) + Pre_defined(4) = 8 bytes
            fs.Seek(8, SeekOrigin.Current);

            byte[] typeBytes = new byte[4];
            await fs.ReadAsync(typeBytes, 0, 4);
            string handlerType = Encoding.ASCII.GetString(typeBytes);

            return handlerType == "vide";
        }

        /// <summary>
        /// Adds the durations of every traf in the moof; ParseTraf returns 0 for a traf of another
        /// track, so only the target track contributes.
        /// </summary>
        private static async Task<long> ParseMoof(Stream fs, BinaryReader reader, long boxSize, uint targetTrackId)
        {
            long endPos = fs.Position + boxSize;
            long totalDuration = 0;
            
            while (fs.Position < endPos)
            {
                var (currentBoxSize, currentBoxType) = await ReadBoxHeader(fs, reader);
                if (currentBoxSize == 0) break;
                
                long nextBoxPos = fs.Position + (currentBoxSize - 8);

                if (currentBoxType == "traf")
                {
                    long trafDuration = await ParseTraf(fs, reader, currentBoxSize - 8, targetTrackId);
                    totalDuration += trafDuration;
                }
                
                if (fs.Position != nextBoxPos)
                {
                    fs.Seek(nextBoxPos, SeekOrigin.Begin);
                }
            }

            return totalDuration;
        }

        /// <summary>
        /// tfhd must come before trun inside the traf, because trackId stays 0 until tfhd is read
        /// and each trun is checked against it. Several runs of the same track are added together.
        /// </summary>
        private static async Task<long> ParseTraf(Stream fs, BinaryReader reader, long boxSize, uint targetTrackId)
        {
            long endPos = fs.Position + boxSize;
            long duration = 0;
            uint defaultSampleDuration = 0;
            uint trackId = 0;

            while (fs.Position < endPos)
            {
                var (currentBoxSize, currentBoxType) = await ReadBoxHeader(fs, reader);
                if (currentBoxSize == 0) break;
                
                long nextBoxPos = fs.Position + (currentBoxSize - 8);

                if (currentBoxType == "tfhd")
                {
                    var (id, defDur) = await ParseTfhd(fs, reader);
                    trackId = id;
                    defaultSampleDuration = defDur;
                }
                else if (currentBoxType == "trun")
                {
                    // Only parse the track run if it belongs to our target track (which is usually video)
                    if (trackId == targetTrackId)
                    {
                        long trunDuration = await ParseTrun(fs, reader, defaultSampleDuration);
                        duration += trunDuration;
                    }
                }
                
                if (fs.Position != nextBoxPos)
                {
                    fs.Seek(nextBoxPos, SeekOrigin.Begin);
                }
            }

            return duration;
        }

        /// <summary>
        /// Flags are the low 24 bits of the first word. Optional fields follow track_ID in this
        /// order: base_data_offset (8 bytes, flag 0x1), sample_description_index (4 bytes, flag
        /// 0x2), then default_sample_duration (flag 0x8). Example: flags 0x00000B skip 12 bytes and
        /// then read the duration. Without 0x8 the default is 0.
        /// </summary>
        private static async Task<(uint TrackId, uint DefaultSampleDuration)> ParseTfhd(Stream fs, BinaryReader reader)
        {
            byte[] verFlags = new byte[4];
            await fs.ReadAsync(verFlags, 0, 4);
            uint flags = BeToUInt32(verFlags, 0) & 0x00FFFFFF;

            byte[] idBytes = new byte[4];
            await fs.ReadAsync(idBytes, 0, 4);
            uint trackId = BeToUInt32(idBytes, 0);

            // Parse optional fields based on flags
            if ((flags & 0x000001) != 0) fs.Seek(8, SeekOrigin.Current); // base_data_offset
            if ((flags & 0x000002) != 0) fs.Seek(4, SeekOrigin.Current); // sample_description_index

            uint defaultSampleDuration = 0;
            if ((flags & 0x000008) != 0)
            {
                byte[] durBytes = new byte[4];
                await fs.ReadAsync(durBytes, 0, 4);
                defaultSampleDuration = BeToUInt32(durBytes, 0);
            }

            return (trackId, defaultSampleDuration);
        }

        /// <summary>
        /// After the flags word and sample_count come the optional data_offset and
        /// first_sample_flags, then one record per sample. Each record holds whichever of duration,
        /// size, flags and composition offset are flagged, 4 bytes each, in that order. Durations
        /// missing from the records fall back to the tfhd default.
        /// </summary>
        private static async Task<long> ParseTrun(Stream fs, BinaryReader reader, uint defaultSampleDuration)
        {
            byte[] verFlags = new byte[4];
            await fs.ReadAsync(verFlags, 0, 4);
            uint flags = BeToUInt32(verFlags, 0) & 0x00FFFFFF;

            byte[] countBytes = new byte[4];
            await fs.ReadAsync(countBytes, 0, 4);
            uint sampleCount = BeToUInt32(countBytes, 0);

            bool dataOffsetPresent = (flags & 0x000001) != 0;
            bool firstSampleFlagsPresent = (flags & 0x000004) != 0;
            bool sampleDurationPresent = (flags & 0x000100) != 0;
            bool sampleSizePresent = (flags & 0x000200) != 0;
            bool sampleFlagsPresent = (flags & 0x000400) != 0;
            bool sampleCtsPresent = (flags & 0x000800) != 0;

            if (dataOffsetPresent) fs.Seek(4, SeekOrigin.Current); // data_offset
            if (firstSampleFlagsPresent) fs.Seek(4, SeekOrigin.Current); // first_sample_flags

            long totalDuration = 0;

            // With no per-sample fields there is nothing more to read. Example: 30 samples with
            // default duration 1000 give 30000 ticks.
            if (!sampleDurationPresent && !sampleSizePresent && !sampleFlagsPresent && !sampleCtsPresent)
            {
                // If no optional fields per sample are present, the total duration is simply sampleCount * default duration.
                return sampleCount * defaultSampleDuration;
            }

            // Each record must be consumed in full, skipping size, flags and offset, so that the
            // next sample's duration is read from the right place.
            for (int i = 0; i < sampleCount; i++)
            {
                if (sampleDurationPresent)
                {
                    byte[] durBytes = new byte[4];
                    await fs.ReadAsync(durBytes, 0, 4);
                    totalDuration += BeToUInt32(durBytes, 0);
                }
                else
                {
                    totalDuration += defaultSampleDuration;
                }

                if (sampleSizePresent) fs.Seek(4, SeekOrigin.Current);
                if (sampleFlagsPresent) fs.Seek(4, SeekOrigin.Current);
                if (sampleCtsPresent) fs.Seek(4, SeekOrigin.Current);
            }

            return totalDuration;
        }

        /// <summary>
        /// Joins four bytes, most significant first. Example: 00 00 75 30 gives 30000.
        /// </summary>
        private static uint BeToUInt32(byte[] buffer, int offset)
        {
            return ((uint)buffer[offset] << 24) 
                 | ((uint)buffer[offset + 1] << 16) 
                 | ((uint)buffer[offset + 2] << 8) 
                 | ((uint)buffer[offset + 3]);
        }

        /// <summary>
        /// Joins eight bytes, most significant first, into a signed 64-bit value.
        /// </summary>
        private static long BeToInt64(byte[] buffer, int offset)
        {
            return ((long)buffer[offset] << 56) 
                 | ((long)buffer[offset + 1] << 48)
                 | ((long)buffer[offset + 2] << 40) 
                 | ((long)buffer[offset + 3] << 32)
                 | ((long)buffer[offset + 4] << 24) 
                 | ((long)buffer[offset + 5] << 16)
                 | ((long)buffer[offset + 6] << 8) 
                 | ((long)buffer[offset + 7]);
        }
    }
}
