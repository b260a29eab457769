/*
 * Turns the bytes of a 16-bit PCM WAVE file into floats in the range -1 to 1 by walking the RIFF
 * chunks to find fmt and data. Otherwise it returns null with an error message.
 */
using System;

namespace ELNEVEX.MilitaryTruck
{
    /// <summary>
    /// Plain WAVE PCM. Tolerant about chunk order,
    /// uncompromising about everything else: 16-bit only.
    /// </summary>
    internal static class Wav
    {
        internal static float[] Decode(byte[] b, out int channels, out int rate, out string error)
        {
            // These defaults apply when no fmt chunk comes before the data chunk, because the loop
            // stops at data.
            channels = 1; rate = 44100; error = null;
            int bits = 16;                        // bits per sample
            int pos = 12;                        // first chunk, past "RIFF....WAVE"
            int dataAt = -1, dataLen = 0;
            while (pos + 8 <= b.Length)
            {
                bool fmtChunk = b[pos] == 'f' && b[pos + 1] == 'm' && b[pos + 2] == 't' && b[pos + 3] == ' ';
                bool dataChunk = b[pos] == 'd' && b[pos + 1] == 'a' && b[pos + 2] == 't' && b[pos + 3] == 'a';
                int size = BitConverter.ToInt32(b, pos + 4);
                if (fmtChunk)
                {
                    // The fmt fields sit at fixed offsets from the chunk start: channels at +10,
                    // sample rate at +12, bits per sample at +22.
                    channels = BitConverter.ToInt16(b, pos + 10);
                    rate = BitConverter.ToInt32(b, pos + 12);
                    bits = BitConverter.ToInt16(b, pos + 22);
                }
                else if (dataChunk)
                {
                    dataAt = pos + 8;
                    // A data chunk that claims more bytes than the file holds is cut to what is
                    // there; a length past the signed range (a streaming writer's 0xFFFFFFFF
                    // placeholder) reads as negative here and also means the rest of the file.
                    dataLen = size < 0 ? b.Length - dataAt : Math.Min(size, b.Length - dataAt);
                    break;
                }
                if (size < 0) break;
                pos += 8 + size + (size & 1);    // chunks are padded to even length
            }
            if (dataAt < 0 || bits != 16 || channels < 1) { error = "unsupported wav (16-bit PCM only)"; return null; }
            // Each sample is two bytes, interleaved across channels, and an odd trailing byte is
            // dropped. Dividing by 32768 maps -32768 to -1 and 32767 to just under 1.
            int n = dataLen / 2;
            var pcm = new short[n];
            Buffer.BlockCopy(b, dataAt, pcm, 0, n * 2);
            var f = new float[n];
            for (int i = 0; i < n; i++) f[i] = pcm[i] / 32768f;
            return f;
        }
    }
}
