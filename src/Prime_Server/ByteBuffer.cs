/*
 * Builds and parses the byte layout that the server and its tests exchange. Writes append to one
 * growing list, and reads move a single read position forward through it. Ints and bools use
 * BitConverter's machine byte order, and strings are an int byte count followed by UTF-8 bytes.
 * One instance can be used for writing, for reading, or for both.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Prime_Server
{
    public class ByteBuffer : IDisposable
    {
        private List<byte> buff = new List<byte>();
        /// <summary>
        /// Index of the next unread byte; only reads move it forward, and Dispose sets it back to
        /// 0.
        /// </summary>
        private int readPos;

        public void WriteBytes(byte[] input)
        {
            buff.AddRange(input);
        }
        public void WriteInteger(int input)
        {
            buff.AddRange(BitConverter.GetBytes(input));
        }
        public void WriteBool(bool input)
        {
            buff.AddRange(BitConverter.GetBytes(input));
        }
        public void WriteString(string input)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(input);
            WriteInteger(bytes.Length);
            WriteBytes(bytes);
        }

        public byte[] ToArray()
        {
            return buff.ToArray();
        }
        /// <summary>
        /// The count of bytes not read yet.
        /// </summary>
        public int Length()
        {
            return buff.Count - readPos;
        }

        public byte[] ReadBytes(int length)
        {
            // GetRange throws when fewer than length bytes remain, so a short buffer fails here
            // before readPos moves.
            byte[] value = buff.GetRange(readPos, length).ToArray();
            readPos += length;
            return value;
        }
        /// <summary>
        /// With peek the read position stays where it is.
        /// </summary>
        public int ReadInt(bool peek = false)
        {
            int value = BitConverter.ToInt32(buff.GetRange(readPos, 4).ToArray(), 0);
            if (!peek)
                readPos += 4;
            return value;
        }
        public bool ReadBool()
        {
            return ReadBytes(1)[0] != 0;
        }
        public string ReadString()
        {
            int length = ReadInt();
            return Encoding.UTF8.GetString(ReadBytes(length));
        }

        public void Dispose()
        {
            buff.Clear();
            readPos = 0;
        }
    }
}
