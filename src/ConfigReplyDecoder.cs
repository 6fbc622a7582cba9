/*
 * Rebuilds fixed 16-byte frames from a byte stream that may arrive in pieces, holding a partial
 * frame across Push calls until Reset discards it.
 */
using System;
using System.Collections.Generic;

namespace PC_MAIN
{
    internal sealed class ConfigReplyDecoder
    {
        public void Reset()
        {
            buffered.Clear();
        }

        public List<byte[]> Push(byte[] bytes, int count)
        {
            if (bytes == null)
                throw new ArgumentNullException("bytes");
            if (count < 0 || count > bytes.Length)
                throw new ArgumentOutOfRangeException("count");

            List<byte[]> replies = new List<byte[]>();
            for (int i = 0; i < count; i++)
            {
                buffered.Add(bytes[i]);
                while (buffered.Count > 0)
                {
                    // Bytes before a 0xAA start marker are dropped to resynchronise.
                    if (buffered[0] != 0xAA)
                    {
                        buffered.RemoveAt(0);
                        continue;
                    }

                    if (buffered.Count < 16)
                        break;

                    // On a bad second byte or end marker, only one byte is dropped, so a later
                    // 0xAA inside the rejected bytes can still start a frame.
                    if (buffered[1] != 0xA5 || buffered[15] != 0xFF)
                    {
                        buffered.RemoveAt(0);
                        continue;
                    }

                    // The checks run after every byte, so the buffer holds exactly 16 bytes here.
                    replies.Add(buffered.ToArray());
                    buffered.Clear();
                }
            }
            return replies;
        }

        private readonly List<byte> buffered = new List<byte>();
    }
}
