using System;
using System.IO;
using System.Text;

namespace NaturalPaintLogic
{
    sealed class PcmWave
    {
        internal Int32 Channels;
        internal Int32 SampleRate;
        internal Single[] Samples;
        internal static PcmWave Read(Stream stream)
        {
            // The stream must be seekable because chunk skipping sets Position directly.
            if (stream == null || !stream.CanSeek) throw new InvalidDataException("Missing embedded brush WAV");
            // The reader is left open so the caller keeps ownership of the stream.
            using (BinaryReader reader = new BinaryReader(stream, Encoding.ASCII, true))
            {
                if (Tag(reader) != "RIFF") throw new InvalidDataException("Not RIFF audio");
                UInt32 riffSize = reader.ReadUInt32();
                // The declared RIFF size plus its eight header bytes must fit inside the stream;
                // every later chunk is bounded by that end.
                if (riffSize + 8UL > (UInt64)stream.Length || Tag(reader) != "WAVE") throw new InvalidDataException("Invalid WAV header");
                Int32 channels = 0, rate = 0, bits = 0, format = 0;
                Byte[] data = null;
                while (stream.Position + 8 <= (Int64)(riffSize + 8UL))
                {
                    String name = Tag(reader);
                    UInt32 size = reader.ReadUInt32();
                    // RIFF chunks are padded to even length, so an odd size skips one extra byte.
                    Int64 next = stream.Position + size + (size & 1U);
                    // Chunks over 16 MiB are rejected before ReadBytes so the Int32 cast and
                    // allocation stay bounded.
                    if (next > (Int64)(riffSize + 8UL) || size > 16777216U) throw new InvalidDataException("Truncated WAV chunk");
                    if (name == "fmt ")
                    {
                        if (size < 16U) throw new InvalidDataException("Truncated WAV format");
                        format = reader.ReadUInt16();
                        channels = reader.ReadUInt16();
                        rate = reader.ReadInt32();
                        // Byte rate and block align are skipped; only format, channels, rate and
                        // bit depth are used.
                        reader.ReadInt32();
                        reader.ReadUInt16();
                        bits = reader.ReadUInt16();
                    }
                    else if (name == "data") data = reader.ReadBytes((Int32)size);
                    stream.Position = next;
                }
                // Only uncompressed 16-bit PCM, one or two channels, 8 to 96 kHz, with whole
                // frames is accepted.
                if (format != 1 || bits != 16 || channels < 1 || channels > 2 || rate < 8000 || rate > 96000 ||
                    data == null || data.Length == 0 || data.Length % (channels * 2) != 0)
                    throw new InvalidDataException("Brush WAV must be complete PCM16 mono/stereo audio");
                Single[] samples = new Single[data.Length / 2];
                // Little-endian bytes are joined into a signed sample and scaled, e.g. 0x8000
                // becomes -1.0.
                for (Int32 i = 0; i < samples.Length; i++) samples[i] = (Int16)(data[i * 2] | data[i * 2 + 1] << 8) / 32768f;
                return new PcmWave { Channels = channels, SampleRate = rate, Samples = samples };
            }
        }
        static String Tag(BinaryReader reader) { return Encoding.ASCII.GetString(reader.ReadBytes(4)); }
    }
}
