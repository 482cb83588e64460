using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace IPOSysMonitorMimic
{
    /// <summary>
    /// A DevLink3 request frame: byte 0x49, a 2-byte length of the whole frame, the 4-byte packet
    /// type, a 4-byte request id, then the body. All numbers are big-endian.
    /// </summary>
    class Packet
    {
        /// <summary>
        /// The last request id handed out; each packet takes the next one, so ids are nonzero.
        /// </summary>
        private static int lastRequestId;

        private readonly string type;
        private readonly List<byte> body = new List<byte>();

        /// <summary>
        /// The request id as 8 upper-case hex digits, as ParseRequestID reads it from a reply.
        /// </summary>
        public string requestid = Interlocked.Increment(ref lastRequestId).ToString("X8");

        /// <summary>
        /// The whole frame, filled by BuildBuffer.
        /// </summary>
        public byte[] Bytes;

        /// <summary>
        /// A packet whose body is a 4-byte payload length of 0 (the Test packet).
        /// </summary>
        public Packet(string type)
        {
            this.type = type;
            this.AddNumber(0, 4);
        }

        /// <summary>
        /// Authenticate carries the user name after a 4-byte 1; EventRequest carries the flag
        /// string after its 2-byte length. Both texts end in a NUL byte.
        /// </summary>
        public Packet(string type, string text)
        {
            byte[] textBytes = Encoding.UTF8.GetBytes(text + "\0");
            this.type = type;
            if (type == DevLink3TCP.PacketTypes.EventRequest)
            {
                this.AddNumber(textBytes.Length, 2);
            }
            else
            {
                this.AddNumber(1, 4);
            }
            this.body.AddRange(textBytes);
        }

        /// <summary>
        /// The answer to an authenticate challenge: 4-byte 0x50, 4-byte length 20, then SHA-1 of
        /// the challenge followed by the password cut or zero-padded to 16 bytes.
        /// </summary>
        public Packet(string type, byte[] challenge, string password)
        {
            byte[] secret = new byte[16];
            byte[] passwordBytes = Encoding.UTF8.GetBytes(password);
            Buffer.BlockCopy(passwordBytes, 0, secret, 0, Math.Min(passwordBytes.Length, secret.Length));
            byte[] hashInput = new byte[challenge.Length + secret.Length];
            Buffer.BlockCopy(challenge, 0, hashInput, 0, challenge.Length);
            Buffer.BlockCopy(secret, 0, hashInput, challenge.Length, secret.Length);
            this.type = type;
            this.AddNumber(0x50, 4);
            this.AddNumber(20, 4);
            this.body.AddRange(SHA1.HashData(hashInput));
        }

        /// <summary>
        /// Lays out the frame into Bytes.
        /// </summary>
        public void BuildBuffer()
        {
            byte[] payload = Convert.FromHexString(this.type + this.requestid);
            int length = 3 + payload.Length + this.body.Count;
            this.Bytes = new byte[length];
            this.Bytes[0] = 0x49;
            this.Bytes[1] = (byte)(length >> 8);
            this.Bytes[2] = (byte)length;
            Buffer.BlockCopy(payload, 0, this.Bytes, 3, payload.Length);
            this.body.CopyTo(this.Bytes, 3 + payload.Length);
        }

        private void AddNumber(int value, int size)
        {
            for (int shift = (size - 1) * 8; shift >= 0; shift -= 8)
            {
                this.body.Add((byte)(value >> shift));
            }
        }
    }
}
