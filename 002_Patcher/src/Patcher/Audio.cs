/*
 * Plays Ogg Vorbis audio, with optional looping set by the file's own comment tags. LoadAudio
 * decodes the bytes to an in-memory WAV through VorbisData, which also walks the raw Ogg pages to
 * collect the comment list. GetLoopInfo turns LOOPSTART, LOOPEND or LOOPLENGTH tags into sample
 * positions, and StartEndLoopReader wraps the decoded stream and jumps back to the loop start once
 * reading passes the loop end. The last loaded track and its reader live in static fields, so each
 * LoadAudio call replaces them, and the stop handler rewinds whichever track those fields hold at
 * that moment.
 */
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Patcher
{
    public class Audio
    {
        /// <summary>
        /// Shared with the stop handler, and starts as an empty VorbisData so it holds a value
        /// before the first load.
        /// </summary>
        public static VorbisData vorbis = new(new byte[] { });
        private static IWaveProvider reader = null;

        /// <summary>
        /// Returns a player ready to Play, or a fresh uninitialised WaveOutEvent when the bytes are
        /// empty or fail to decode; that fallback player is not the one the stop handler was
        /// attached to.
        /// </summary>
        public static WaveOutEvent LoadAudio(byte[] oggData, bool loop = false)
        {            
            WaveOutEvent player = new();

            // Every player rewinds its track when it stops, so a later Play starts over.
            player.PlaybackStopped += Player_PlaybackStopped;

            // Reset first, so an empty or failed load leaves an empty track in the shared field
            // rather than the previous one.
            vorbis = new VorbisData(new byte[] { });

            if (oggData.Length > 0)
            {
                vorbis = new VorbisData(oggData);
            }

            if (vorbis.Wave == null)
            {
                return new WaveOutEvent();
            }

            // Rewound before wrapping; the reader constructor then seeks to the loop info's Start,
            // which GetLoopInfo leaves at 0.
            vorbis.Wave.Position = 0;
            var loopInfo = GetLoopInfo(ref vorbis);

            // LoopLength is passed as the loop end because GetLoopInfo has already turned it into
            // an absolute sample position.
            reader = new StartEndLoopReader(vorbis.Wave, loopInfo.Start, loopInfo.LoopStart, loopInfo.LoopLength, loop);
            player.Init(reader);

            return player;
        }

        private static void Player_PlaybackStopped(object sender, StoppedEventArgs e)
        {
            if (vorbis == null)
            {
                return;
            }

            if (vorbis.Wave != null)
            {
                vorbis.Wave.Position = 0;
            }
        }

        /// <summary>
        /// Wraps a WaveStream so playback begins at a chosen point and, when looping, wraps from a
        /// loop end back to a loop start; positions are kept as TimeSpans and all seeking goes
        /// through CurrentTime.
        /// </summary>
        public class StartEndLoopReader : IWaveProvider
        {
            TimeSpan _loopstart;
            TimeSpan _loopend;
            WaveStream _stream;
            bool _loop;
            public StartEndLoopReader(WaveStream stream, TimeSpan start, TimeSpan loopstart, TimeSpan loopend, bool loop = false)
            {
                _stream = stream;
                _stream.CurrentTime = start;
                _loopstart = loopstart;
                _loopend = loopend;
                _loop = loop;
            }

            /// <summary>
            /// Sample positions become times at the stream's sample rate: at 44100 Hz, samples
            /// 44100 and 132300 become 1000 ms and 3000 ms.
            /// </summary>
            public StartEndLoopReader(WaveStream stream, int start, int loopstart, int loopend, bool loop = false)
            {
                _stream = stream;
                _stream.CurrentTime = ConvertAudioSamplesToTime(start, stream.WaveFormat.SampleRate);
                _loopstart = ConvertAudioSamplesToTime(loopstart, stream.WaveFormat.SampleRate);
                _loopend = ConvertAudioSamplesToTime(loopend, stream.WaveFormat.SampleRate);
                _loop = loop;
            }

            /// <summary>
            /// Reads first and checks afterwards, so one buffer can run past the loop end before
            /// the jump takes effect on the next Read.
            /// </summary>
            public int Read(byte[] array, int offset, int count)
            {
                int val = _stream.Read(array, offset, count);

                if (_loop)
                {
                    // A short read means the stream has reached its end, which also triggers the
                    // jump, so a loop end beyond the data still wraps.
                    if (_stream.CurrentTime > _loopend || val < count)
                    {
                        // The overshoot past the loop end, rounded to whole milliseconds by the
                        // "00" format, is carried into the loop start: at 3012.4 ms with a 3000 ms
                        // end, playback resumes at loop start plus 12 ms.
                        double ms = Double.Parse((_stream.CurrentTime.TotalMilliseconds - _loopend.TotalMilliseconds).ToString("00"));
                        _stream.CurrentTime = _loopstart.Add(TimeSpan.FromMilliseconds(ms));
                    }
                }

                return val;
            }

            public WaveFormat WaveFormat
            {
                get { return _stream.WaveFormat; }
            }
        }

        /// <summary>
        /// Holds both the decoded WAV and the parsed Ogg page structure of one Vorbis file; Info is
        /// filled from the pages once parsing ends.
        /// </summary>
        public class VorbisData : IDisposable
        {
            public List<VorbisPage> Pages = new();
            public VorbisInfo Info = new();
            public int CommentsPageId = 0;
            public WaveFileReader Wave = null;
            /// <summary>
            /// Empty input leaves Wave null and Pages and Info empty; LoadAudio detects failure by
            /// the null Wave.
            /// </summary>
            public VorbisData(byte[] data)
            {
                if (data.Length == 0)
                {
                    return;
                }

                using (BinaryReader br = new(new MemoryStream(data)))
                {
                    try
                    {
                        // Decoding uses the whole byte array and is separate from the page walk
                        // below; if it throws, the constructor returns before any page is parsed.
                        Wave = new WaveFileReader(NAudioUtils.WaveFromData(data));
                    }
                    catch
                    {
                        return;
                    }

                    // Each pass reads one 27-byte Ogg page header, its lacing table and its
                    // segment payloads; the walk stops at the data's end or at the first four
                    // bytes that are not "OggS".
                    while (br.BaseStream.Position < br.BaseStream.Length)
                    {
                        var page = new VorbisPage();

                        page.Signature = br.ReadBytes(4);

                        if (Encoding.ASCII.GetString(page.Signature) != "OggS")
                        {
                            break;
                        }

                        page.Version = br.ReadByte();
                        page.HeaderType = br.ReadByte();
                        page.GranulePosition = br.ReadUInt64();
                        page.BitStreamSerial = br.ReadUInt32();
                        page.PageSequenceNumber = br.ReadUInt32();
                        page.Checksum = br.ReadUInt32();

                        // The segment count is one byte, so a page has at most 255 lacing values
                        // of up to 255 bytes each.
                        var segments = br.ReadByte();
                        var segmentsize = new byte[segments];
                        for (int csSegment = 0; csSegment < segments; csSegment++)
                        {
                            segmentsize[csSegment] = br.ReadByte();
                        }

                        // Each lacing value becomes its own entry, so a packet over 255 bytes
                        // spans several entries.
                        for (int csSegment = 0; csSegment < segments; csSegment++)
                        {
                            page.Segments.Add(br.ReadBytes(segmentsize[csSegment]));
                        }

                        Pages.Add(page);
                    }
                }

                // Runs only after all pages are collected, because the comment page is found by
                // scanning Pages.
                Info = GetInfo();
            }

            public void Dispose()
            {
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// Finds the first page whose first segment starts with the comment signature. It reads
            /// the vendor string and the comments, each prefixed by a 32-bit length, from that
            /// page's segments joined in order.
            /// </summary>
            private VorbisInfo GetInfo()
            {
                var info = new VorbisInfo();

                for (int csPage = 0; csPage < Pages.Count; csPage++)
                {
                    if (Pages[csPage].Segments.Count == 0)
                    {
                        continue;
                    }

                    // Only a first segment longer than 7 bytes is copied; shorter ones are
                    // compared with this buffer still zeroed.
                    var testSignature = new byte[7];
                    if (Pages[csPage].Segments[0].Length > 7)
                    {
                        Array.Copy(Pages[csPage].Segments[0], testSignature, 7);
                    }

                    if (Functions.CompareByteArrays(testSignature, @global.vorbisCommentsSignature))
                    {
                        CommentsPageId = csPage;

                        // Segments are concatenated in order, rebuilding the packet bytes that
                        // lacing split across entries.
                        using (BinaryReader br = new(new MemoryStream(Pages[csPage].Segments.SelectMany(s => s).ToArray())))
                        {
                            // Skips the 7 signature bytes; the vendor string's length follows
                            // them.
                            if (br.BaseStream.Position + 7 < br.BaseStream.Length)
                            {
                                br.BaseStream.Seek(7, SeekOrigin.Begin);
                            }

                            // BinaryReader reads these lengths little-endian, which is how Vorbis
                            // comment fields store them.
                            var stringsize = br.ReadInt32();

                            info.Tool = Encoding.ASCII.GetString(br.ReadBytes(stringsize));

                            var commentCount = br.ReadInt32();
                            for (int csComment = 0; csComment < commentCount; csComment++)
                            {
                                // Stops early if the data runs out before the declared count,
                                // keeping the comments read so far.
                                if (br.BaseStream.Position >= br.BaseStream.Length)
                                {
                                    break;
                                }

                                stringsize = br.ReadInt32();
                                info.Comments.Add(Encoding.ASCII.GetString(br.ReadBytes(stringsize)));
                            }
                        }
                        // Only the first matching page is used.
                        break;
                    }
                }

                return info;
            }
        }

        public class LoopInfo
        {
            public int Start;
            public int LoopStart;
            public int LoopLength;

            public bool Loops = false;
        }

        public class VorbisPage
        {
            public byte Version;
            public byte HeaderType;
            public ulong GranulePosition;
            public uint BitStreamSerial;
            public uint PageSequenceNumber;
            public uint Checksum;

            public byte[] Signature = new byte[4];
            public List<byte[]> Segments = new();

        }

        public class VorbisInfo
        {
            public string Tool = "";
            public List<string> Comments = new();
        }

        /// <summary>
        /// Scans the comments for loop tags, matching names case-insensitively, and returns sample
        /// positions with LoopLength holding the loop's end. LOOPEND sets the end directly, while
        /// LOOPLENGTH is added to LOOPSTART after the scan, so tag order does not matter:
        /// LOOPSTART=44100 and LOOPLENGTH=88200 give an end of 132300. With no end tag, or an end
        /// of 0, the end becomes the decoded sample count.
        /// </summary>
        public static LoopInfo GetLoopInfo(ref VorbisData vData)
        {
            LoopInfo i = new();
            bool isSet = false;
            foreach (string comment in vData.Info.Comments)
            {
                // Splitting on "=" with empty entries removed turns "LOOPSTART=44100" into two
                // parts; a comment with no value gives one part and is skipped.
                string[] split = comment.Split(
                    new[] { "=" },
                    StringSplitOptions.RemoveEmptyEntries);

                if (split.Length > 1)
                {
                    if (split[0].ToUpper() == "LOOPSTART")
                    {
                        // A value that does not parse sets the field to 0.
                        int.TryParse(split[1], out i.LoopStart);
                    }
                    else if (split[0].ToUpper() == "LOOPEND")
                    {
                        int.TryParse(split[1], out i.LoopLength);
                        i.Loops = true;
                    }
                    else if (split[0].ToUpper() == "LOOPLENGTH")
                    {
                        int.TryParse(split[1], out i.LoopLength);
                        isSet = true;
                        i.Loops = true;
                    }
                }
            }

            if (isSet)
            {
                i.LoopLength += i.LoopStart;
            }

            if (i.LoopLength == 0)
            {
                i.LoopLength = (int)vData.Wave.SampleCount;
            }

            return i;
        }

        /// <summary>
        /// Rounds to whole milliseconds: 22050 samples at 44100 Hz give 500 ms, while 1 sample
        /// gives 0 ms.
        /// </summary>
        public static TimeSpan ConvertAudioSamplesToTime(int sample, int sampleRate)
        {
            return TimeSpan.FromMilliseconds(Math.Round(((double)sample * 1000) / sampleRate));
        }

        /// <summary>
        /// The inverse conversion, rounded to the nearest sample: 500 ms at 44100 Hz gives 22050.
        /// </summary>
        public static int ConvertTimeToAudioSamples(TimeSpan sample, int sampleRate)
        {
            return (int)Math.Round((sample.TotalMilliseconds / 1000) * sampleRate);
        }
    }

}
