/*
 * Parses a RIFF/WAVE stream into interleaved float samples from -1 up to just under 1. It accepts
 * only uncompressed 16-bit PCM with one or two channels and a rate of 8–96 kHz. Chunks are walked
 * within the declared RIFF size, the last fmt and data chunks seen are kept, and everything is
 * validated before conversion.
 */
using System.IO;
using System.Text;
namespace NaturalPaintLogic;
internal sealed class PcmWave
{
    internal int Channels, SampleRate; internal float[] Samples = [];
    internal static PcmWave Read(Stream stream)
    {
        if (stream is null || !stream.CanSeek) throw new InvalidDataException("Missing embedded brush WAV");
        using var reader = new BinaryReader(stream, Encoding.ASCII, true);
        if (Tag(reader) != "RIFF") throw new InvalidDataException("Not RIFF audio");
        var riffSize = reader.ReadUInt32(); if ((long)(riffSize + 8UL) > stream.Length || Tag(reader) != "WAVE") throw new InvalidDataException("Invalid WAV header");
        int channels = 0, rate = 0, bits = 0, format = 0; byte[]? data = null;
        while (stream.Position + 8 <= checked((long)riffSize + 8))
        {
            // Chunk bodies are padded to an even length, so an odd size of 7 moves the next chunk
            // start 8 bytes past the body start.
            var kind = Tag(reader); var size = reader.ReadUInt32(); var next = stream.Position + size + (size & 1);
            if (next > checked((long)riffSize + 8) || size > 16 * 1024 * 1024) throw new InvalidDataException("Truncated WAV chunk");
            if (kind == "fmt ") { if (size < 16) throw new InvalidDataException("Truncated WAV format"); format = reader.ReadUInt16(); channels = reader.ReadUInt16(); rate = reader.ReadInt32(); reader.ReadInt32(); reader.ReadUInt16(); bits = reader.ReadUInt16(); }
            else if (kind == "data") data = reader.ReadBytes(checked((int)size));
            stream.Position = next;
        }
        if (format != 1 || bits != 16 || channels is < 1 or > 2 || rate is < 8000 or > 96000 || data is not { Length: > 0 } || data.Length % (channels * 2) != 0) throw new InvalidDataException("Brush WAV must be complete PCM16 mono/stereo audio");
        var samples = new float[data.Length / 2];
        // The little-endian byte pair is cast to short to keep its sign, then scaled: bytes 0x00
        // and 0x80 give -32768, which becomes -1.0.
        for (var i = 0; i < samples.Length; i++) samples[i] = (short)(data[i * 2] | (data[i * 2 + 1] << 8)) / 32768f;
        return new PcmWave { Channels = channels, SampleRate = rate, Samples = samples };
    }
    private static string Tag(BinaryReader reader) => Encoding.ASCII.GetString(reader.ReadBytes(4));
}
