/*
 * Decodes Ogg Vorbis bytes, converts the samples to 16-bit and writes them as a WAV file into a
 * memory stream.
 */
using NAudio.Wave;
using NVorbis.NAudioSupport;

namespace Patcher
{
    static class NAudioUtils
    {
        public static System.IO.Stream WaveFromData(byte[] data)
        {
            System.IO.Stream outstr = new System.IO.MemoryStream();

            try
            {
                using (Wave32To16Stream res = new Wave32To16Stream(new VorbisWaveReader(new System.IO.MemoryStream(data))))
                {
                    WaveFileWriter.WriteWavFileToStream(outstr, res);
                }
            }
            catch
            {

            }

            // Failures are swallowed, so the caller gets whatever was written, possibly nothing,
            // rewound to the start.
            outstr.Seek(0, System.IO.SeekOrigin.Begin);
            return outstr;
        }
    }
}
