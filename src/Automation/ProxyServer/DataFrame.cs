namespace Automation.ProxyServer {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// An RFC 6455 message: its payload, read from client frames or appended as it is, and its state.
    /// </summary>
    public class DataFrame {
        public enum DataState {
            Empty,
            Receiving,
            Complete,
            Closed,
            Ping,
            Pong
        }
        private readonly List<ArraySegment<byte>> payload = new List<ArraySegment<byte>>();
        private ulong length;
        private DataState state;
        private byte opcode;
        private bool final;
        private byte[] mask;
        // Payload bytes of the current client frame already read, and still to arrive.
        private ulong received;
        private ulong remaining;

        public DataState State {
            get { return state; }
            set { state = value; }
        }

        /// <summary>
        /// The payload length: for client frames the length their headers declare.
        /// </summary>
        public ulong Length {
            get { return length; }
        }

        /// <summary>
        /// A new empty frame in the same state.
        /// </summary>
        public DataFrame CreateInstance() {
            return new DataFrame() { State = state };
        }

        /// <summary>
        /// With asFrame, reads a client frame from the start of the buffer, or the rest of one still
        /// arriving, and unmasks its payload; without, appends the bytes as payload.
        /// </summary>
        public void Append(byte[] data, bool asFrame) {
            if (!asFrame) {
                payload.Add(new ArraySegment<byte>((byte[])data.Clone()));
                length += (ulong)data.Length;
                return;
            }
            int offset = 0;
            if (remaining == 0) {
                // A continuation frame adds to the message; any other frame starts a new one.
                if (state != DataState.Receiving) {
                    payload.Clear();
                    length = 0;
                }
                final = (data[0] & 0x80) != 0;
                opcode = (byte)(data[0] & 0x0F);
                remaining = (ulong)(data[1] & 0x7F);
                offset = 2;
                int extra = remaining == 126 ? 2 : remaining == 127 ? 8 : 0;
                if (extra > 0) {
                    remaining = 0;
                    for (; offset < 2 + extra; offset++) {
                        remaining = remaining << 8 | data[offset];
                    }
                }
                mask = null;
                if ((data[1] & 0x80) != 0) {
                    mask = new byte[] { data[offset], data[offset + 1], data[offset + 2], data[offset + 3] };
                    offset += 4;
                }
                length += remaining;
                received = 0;
            }
            int count = (int)Math.Min(remaining, (ulong)(data.Length - offset));
            byte[] chunk = new byte[count];
            for (int i = 0; i < count; i++) {
                chunk[i] = mask == null ? data[offset + i] : (byte)(data[offset + i] ^ mask[(received + (ulong)i) % 4]);
            }
            payload.Add(new ArraySegment<byte>(chunk));
            received += (ulong)count;
            remaining -= (ulong)count;
            if (remaining > 0) {
                state = DataState.Receiving;
            }
            else {
                switch (opcode) {
                case 0x8:
                    state = DataState.Closed;
                    break;
                case 0x9:
                    state = DataState.Ping;
                    break;
                case 0xA:
                    state = DataState.Pong;
                    break;
                default:
                    state = final ? DataState.Complete : DataState.Receiving;
                    break;
                }
            }
        }

        /// <summary>
        /// The payload as it is.
        /// </summary>
        public List<ArraySegment<byte>> AsRaw() {
            return new List<ArraySegment<byte>>(payload);
        }

        /// <summary>
        /// The payload as one unmasked server frame: pong, ping or close after the state, else text.
        /// </summary>
        public List<ArraySegment<byte>> AsFrame() {
            byte frameOpcode = state == DataState.Pong ? (byte)0xA : state == DataState.Ping ? (byte)0x9 : state == DataState.Closed ? (byte)0x8 : (byte)0x1;
            int extra = length < 126 ? 0 : length <= ushort.MaxValue ? 2 : 8;
            byte[] header = new byte[2 + extra];
            header[0] = (byte)(0x80 | frameOpcode);
            header[1] = (byte)(extra == 0 ? length : extra == 2 ? 126UL : 127UL);
            for (int i = 0; i < extra; i++) {
                header[1 + extra - i] = (byte)(length >> (8 * i));
            }
            List<ArraySegment<byte>> frame = AsRaw();
            frame.Insert(0, new ArraySegment<byte>(header));
            return frame;
        }
        public void Reset() {
            payload.Clear();
            length = 0;
            remaining = 0;
            state = DataState.Empty;
        }

        /// <summary>
        /// The payload as UTF-8 text.
        /// </summary>
        public override string ToString() {
            return Encoding.UTF8.GetString(payload.SelectMany(segment => segment).ToArray());
        }
    }
}
