/*
 * Provides authenticated OCB2 encryption over AES-128 for datagrams, with a separate counter for
 * each direction. SetKey must run first: it builds the ECB transforms that E and D share under a
 * lock, and copies both IVs. Encrypt advances the send counter and runs OcbEncrypt. It then
 * prefixes the ciphertext with one IV byte and three tag bytes. Decrypt rebuilds the full receive
 * counter from that single byte and runs OcbDecrypt. Only when the truncated tag matches does it
 * update the receive counter and a 256-entry replay table. SelfTest checks fixed vectors and a
 * full round trip.
 */
using System;
using System.Security.Cryptography;
using System.IO;

namespace Rentatra.Client.Shared
{
    // Mumble AES-OCB2 加密封装。
    public class MumbleCrypt
    {
        private const int BlockSize = 16;
        private Aes _aes;
        /// <summary>
        /// The transforms come from _aes and are rebuilt whenever SetKey replaces it.
        /// </summary>
        private ICryptoTransform _encT, _decT;
        /// <summary>
        /// ICryptoTransform instances keep internal state, so every single-block call through E or
        /// D is serialized on this lock.
        /// </summary>
        private readonly object _lock = new object();

        public bool Ready { get; private set; }
        /// <summary>
        /// Both IVs act as 128-bit little-endian counters: byte 0 is the lowest byte, and carries
        /// move toward byte 15.
        /// </summary>
        public byte[] EncryptIv { get; private set; } = new byte[BlockSize];
        public byte[] DecryptIv { get; private set; } = new byte[BlockSize];
        /// <summary>
        /// Indexed by IV byte 0, each entry stores IV byte 1 of the last packet accepted with that
        /// low byte, and Decrypt uses it as its replay check.
        /// </summary>
        private byte[] _decHistory = new byte[256];

        /// <summary>
        /// The key must be exactly 16 bytes, which selects AES-128. The IVs must also have 16
        /// bytes, because the counter helpers index up to byte 15.
        /// </summary>
        public void SetKey(byte[] key, byte[] encryptIv, byte[] decryptIv)
        {
            if (key == null || key.Length != BlockSize) throw new ArgumentException("key 必须是 16 字节");
            _aes?.Dispose();
            _aes = Aes.Create();
            // ECB with no padding turns each call into one raw block cipher operation; the OCB
            // offsets and chaining are all done by hand below.
            _aes.Mode = CipherMode.ECB;
            _aes.Padding = PaddingMode.None;
            _aes.Key = key;
            _encT = _aes.CreateEncryptor();
            _decT = _aes.CreateDecryptor();
            // The IVs are cloned so that later changes to the caller's arrays cannot shift the
            // counters; the replay table is reset along with the key.
            EncryptIv = (byte[])encryptIv.Clone();
            DecryptIv = (byte[])decryptIv.Clone();
            _decHistory = new byte[256];
            Ready = true;
        }

        // ---- AES-ECB 单块 ----
        private byte[] E(byte[] in16)
        {
            byte[] o = new byte[BlockSize];
            lock (_lock) _encT.TransformBlock(in16, 0, BlockSize, o, 0);
            return o;
        }
        private byte[] D(byte[] in16)
        {
            byte[] o = new byte[BlockSize];
            lock (_lock) _decT.TransformBlock(in16, 0, BlockSize, o, 0);
            return o;
        }

        // ---- GF(2^128) 辅助 ----
        private static byte[] Xor(byte[] a, byte[] b, int len = BlockSize)
        {
            var o = new byte[len];
            for (int i = 0; i < len; i++) o[i] = (byte)(a[i] ^ b[i]);
            return o;
        }
        /// <summary>
        /// Doubles a value in GF(2^128) in place, with byte 0 as the most significant byte: it
        /// shifts left by one bit and folds a carry out of the top bit back in as 0x87. Example:
        /// 0x80 followed by fifteen zero bytes becomes all zeros with b[15] = 0x87.
        /// </summary>
        private static void S2(byte[] b)
        {
            byte carry = 0;
            for (int i = 15; i >= 0; i--)
            {
                byte v = b[i];
                b[i] = (byte)((v << 1) | carry);
                carry = (byte)(v >> 7);
            }
            if (carry != 0) b[15] ^= 0x87;
        }

        // ---- IV 自增/自减（从 start 字节起进位）----
        private static void IncrementIv(byte[] iv, int start)
        {
            // Adds one starting at byte start and stops once a byte does not wrap to zero.
            // Example: FF 02 … from index 0 becomes 00 03 ….
            for (int i = start; i < BlockSize; i++)
            {
                iv[i] = (byte)(iv[i] + 1);
                if (iv[i] != 0) break;
            }
        }
        private static void DecrementIv(byte[] iv, int start)
        {
            // Subtracts one starting at byte start and keeps borrowing while a byte wraps to 0xFF.
            // Example: 00 03 becomes FF 02.
            for (int i = start; i < BlockSize; i++)
            {
                iv[i] = (byte)(iv[i] - 1);
                if (iv[i] != 0xFF) break;
            }
        }

        // =========================
        // OCB2 加密
        // =========================
        private byte[] OcbEncrypt(byte[] plain, byte[] nonce, out byte[] tag)
        {
            // The offset starts as E(nonce) and is doubled before every block, including the final
            // partial one.
            byte[] delta = E(nonce);
            byte[] hash = new byte[BlockSize];
            // Rounds up to whole blocks with a minimum of one, so the final block always fits: 40
            // bytes gives 48 and 0 bytes gives 16.
            int outLen = Math.Max(1, (plain.Length + BlockSize - 1) / BlockSize) * BlockSize;
            byte[] enc = new byte[outLen];
            byte[] block = new byte[BlockSize];
            int i = 0;

            // The strict > leaves the last 1 to 16 bytes (or 0 for empty input) for the final
            // step. Example: 40 bytes gives two full blocks and n = 8; 32 bytes gives one full
            // block and n = 16.
            for (; plain.Length - i > BlockSize; i += BlockSize)
            {
                Array.Copy(plain, i, block, 0, BlockSize);
                S2(delta);
                byte[] t = E(Xor(delta, block));
                byte[] c = Xor(delta, t);          // encrypt = delta XOR E(p XOR delta)
                // The checksum accumulates plaintext blocks, not ciphertext.
                hash = Xor(hash, block);
                Array.Copy(c, 0, enc, i, BlockSize);
            }

            int n = plain.Length - i;
            S2(delta);
            byte[] len128 = new byte[BlockSize];
            // Puts the tail length in bits into bytes 8 to 15; for n = 8 that value is 64.
            WriteBe64(len128, 8, (ulong)n * 8);     // 剩余长度按位数写入
            byte[] t2 = E(Xor(len128, delta));

            block = new byte[BlockSize];
            if (n > 0) Array.Copy(plain, i, block, 0, n);
            // 先写 partial，再用 t2 的其余字节补位
            Array.Copy(t2, n, block, n, BlockSize - n);

            // The padded block is the tail plaintext followed by the tail of t2. It goes into the
            // checksum, and XOR with t2 sets its padding bytes to zero, so only the first n bytes
            // are real ciphertext.
            hash = Xor(hash, block);
            byte[] encBlk = Xor(t2, block);
            Array.Copy(encBlk, 0, enc, i, BlockSize);   // 仅取前 n 字节（outLen 已对齐）

            // The final offset is delta XOR 2·delta, which is 3·delta.
            byte[] tmp = (byte[])delta.Clone();
            S2(tmp);
            delta = Xor(delta, tmp);
            tag = E(Xor(delta, hash));

            // The output is trimmed to the plaintext length; empty input gives an empty cipher but
            // still produces a tag.
            var cipher = new byte[plain.Length];
            Array.Copy(enc, 0, cipher, 0, plain.Length);
            return cipher;
        }

        // =========================
        // OCB2 解密
        // =========================
        private byte[] OcbDecrypt(byte[] encrypted, byte[] nonce, int lenPlain, out byte[] tag)
        {
            // Mirrors OcbEncrypt: full blocks go through D, while the tail and the tag still use
            // E.
            byte[] delta = E(nonce);
            byte[] hash = new byte[BlockSize];
            byte[] dec = new byte[lenPlain];
            int i = 0;
            byte[] block = new byte[BlockSize];

            // The split into blocks matches encryption only if lenPlain equals the length that was
            // encrypted, and encrypted must hold at least lenPlain bytes.
            for (; lenPlain - i > BlockSize; i += BlockSize)
            {
                byte[] c = new byte[BlockSize];
                Array.Copy(encrypted, i, c, 0, BlockSize);
                S2(delta);
                byte[] t = D(Xor(delta, c));
                block = Xor(delta, t);                    // decrypt = delta XOR D(c XOR delta)
                hash = Xor(hash, block);
                Array.Copy(block, 0, dec, i, BlockSize);
            }

            int n = lenPlain - i;
            S2(delta);
            byte[] len128 = new byte[BlockSize];
            WriteBe64(len128, 8, (ulong)n * 8);     // 同加密侧
            byte[] t2 = E(Xor(len128, delta));

            // partial holds the n cipher bytes followed by zeros. XOR with t2 gives the plaintext
            // and then t2's tail, which is exactly the padded block the sender added to its
            // checksum, so the tags agree.
            byte[] partial = new byte[BlockSize];
            Array.Copy(encrypted, i, partial, 0, n);
            block = Xor(partial, t2);
            hash = Xor(hash, block);
            if (n > 0) Array.Copy(block, 0, dec, i, n);

            byte[] tmp = (byte[])delta.Clone();
            S2(tmp);
            delta = Xor(delta, tmp);
            // The tag is only returned here; comparing it is left to Decrypt.
            tag = E(Xor(delta, hash));
            return dec;
        }

        /// <summary>
        /// Writes v big-endian into buf[offset] to buf[offset + 7].
        /// </summary>
        private static void WriteBe64(byte[] buf, int offset, ulong v)
        {
            for (int i = 0; i < 8; i++) buf[offset + i] = (byte)(v >> (56 - 8 * i));
        }

        // ============================================================
        // 加密：返回 4 字节头 + 密文的 UDPTunnel/UDP 有载荷
        // ============================================================
        public byte[] Encrypt(byte[] plain)
        {
            // The counter is advanced before use, so the first packet after SetKey is sent under
            // IV + 1.
            if (!Ready) throw new InvalidOperationException("crypt 尚未 setup");
            IncrementIv(EncryptIv, 0);
            byte[] cipher = OcbEncrypt(plain, EncryptIv, out byte[] tag);
            var packet = new byte[4 + cipher.Length];
            // Only the low IV byte and the first three tag bytes are sent, so a packet is always
            // four bytes longer than its plaintext.
            packet[0] = EncryptIv[0];
            packet[1] = tag[0]; packet[2] = tag[1]; packet[3] = tag[2];
            Array.Copy(cipher, 0, packet, 4, cipher.Length);
            return packet;
        }

        // ============================================================
        // 解密（Mumble 的 IV 重同步） — 返回明文，失败返回 null
        // ============================================================
        public byte[] Decrypt(byte[] source, int lenPlain = -1)
        {
            // At least five bytes are required: the four-byte header plus at least one cipher
            // byte. By default the plaintext length is the payload length.
            if (!Ready || source == null || source.Length < 5) return null;
            if (lenPlain < 0) lenPlain = source.Length - 4;

            // The work is done on a copy; DecryptIv and the replay table change only after the tag
            // has been checked.
            var newIv = (byte[])DecryptIv.Clone();
            byte b = source[0];
            bool restore = false;

            // In-order case: b is one above the stored low byte. Example: stored FF and b = 00, so
            // byte 0 becomes 00 and byte 1 takes the carry.
            if ((byte)(newIv[0] + 1) == b) // 最常见：顺延
            {
                if (b > newIv[0]) newIv[0] = b;
                else if (b < newIv[0]) { newIv[0] = b; IncrementIv(newIv, 1); }
                else return null; // 重放
            }
            else
            {
                // The difference is wrapped into −128 to 128. Example: stored 250 and b = 5 gives
                // −245, which becomes +11, meaning a forward jump across a wrap.
                int diff = b - newIv[0];
                if (diff > 128) diff -= 256;
                else if (diff < -128) diff += 256;

                // Negative differences between −29 and −1 are late packets. They are decrypted
                // with a restored IV but never move the counter back. Example: stored 3 and b =
                // 250 gives −9, so the IV comes from before the last wrap and byte 1 is borrowed.
                if (b < newIv[0] && diff > -30 && diff < 0) { restore = true; newIv[0] = b; }
                else if (b > newIv[0] && diff > -30 && diff < 0) { restore = true; newIv[0] = b; DecrementIv(newIv, 1); }
                else if (b > newIv[0] && diff > 0) newIv[0] = b;
                else if (b < newIv[0] && diff > 0) { newIv[0] = b; IncrementIv(newIv, 1); }
                else return null;

                // A packet whose reconstructed low two bytes match the table entry has already
                // been accepted once and is dropped.
                if (_decHistory[newIv[0]] == newIv[1]) return null; // 已处理过 → 重放
            }

            var enc = new byte[source.Length - 4];
            Array.Copy(source, 4, enc, 0, enc.Length);
            byte[] dec = OcbDecrypt(enc, newIv, lenPlain, out byte[] tag);
            // Only three tag bytes are compared, and a mismatch returns null before any state
            // changes.
            if (tag[0] != source[1] || tag[1] != source[2] || tag[2] != source[3]) return null;

            _decHistory[newIv[0]] = newIv[1];
            // A late packet is recorded as seen, but the counter stays at the newest position.
            if (!restore) DecryptIv = newIv;
            return dec;
        }

        // =========================
        // 自检（key=00:01:..:0F, nonce=00:01:..:0F）
        // =========================
        public static string SelfTest()
        {
            // Returns null on success and a message otherwise; any exception is caught and turned
            // into a message.
            try { return SelfTestCore(); }
            catch (Exception e) { return "自检异常: " + e.GetType().Name + " " + e.Message; }
        }

        private static string SelfTestCore()
        {
            // Key bytes 0 to 15 also serve as the nonce and as both IVs.
            byte[] key = new byte[16];
            for (int i = 0; i < 16; i++) key[i] = (byte)i;

            var crypt = new MumbleCrypt();
            crypt.SetKey(key, key, key);

            // 空串
            crypt.OcbProbe(new byte[0], key, out var tagEmpty);
            byte[] expEmpty = { 0xBF, 0x31, 0x08, 0x13, 0x07, 0x73, 0xAD, 0x5E, 0xC7, 0x0E, 0xC6, 0x9E, 0x78, 0x75, 0xA7, 0xB0 };
            if (!Same(tagEmpty, expEmpty)) return "OCB2 空串 tag 不符: " + Hex(tagEmpty);

            // 40 字节正文
            var pt = new byte[40]; for (int i = 0; i < 40; i++) pt[i] = (byte)i;
            // Forty bytes exercise two full blocks and an 8-byte tail.
            var ct = crypt.OcbProbe(pt, key, out var tag40);
            byte[] exp40Tag = { 0x9D, 0xB0, 0xCD, 0xF8, 0x80, 0xF7, 0x3E, 0x3E, 0x10, 0xD4, 0xEB, 0x32, 0x17, 0x76, 0x66, 0x88 };
            byte[] expCt = { 0xF7, 0x5D, 0x6B, 0xC8, 0xB4, 0xDC, 0x8D, 0x66, 0xB8, 0x36, 0xA2, 0xB0, 0x8B, 0x32, 0xA6, 0x36,
                             0x9F, 0x1C, 0xD3, 0xC5, 0x22, 0x8D, 0x79, 0xFD, 0x6C, 0x26, 0x7F, 0x5F, 0x6A, 0xA7, 0xB2, 0x31,
                             0xC7, 0xDF, 0xB9, 0xD5, 0x99, 0x51, 0xAE, 0x9C };
            if (!Same(tag40, exp40Tag)) return "OCB2 长串 tag 不符: " + Hex(tag40);
            if (!Same(ct, expCt)) return "OCB2 密文不符: " + Hex(ct);

            // 加解密往返
            var one = new MumbleCrypt();
            one.SetKey(key, key, key);
            // Encrypt raises EncryptIv byte 0 from 0 to 1, so Decrypt, whose DecryptIv byte 0 is
            // still 0, takes the in-order branch.
            byte[] enc = one.Encrypt(pt);
            byte[] dec = one.Decrypt(enc, pt.Length);
            if (dec == null || !Same(dec, pt)) return "加解密往返失败";
            return null; // OK
        }
        /// <summary>
        /// Runs OcbEncrypt with an explicit nonce and leaves both counters untouched.
        /// </summary>
        private byte[] OcbProbe(byte[] plain, byte[] nonce, out byte[] tag)
        {
            return OcbEncrypt(plain, nonce, out tag);
        }
        private static bool Same(byte[] a, byte[] b)
        {
            // A null on either side or a length difference counts as unequal.
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }
        private static string Hex(byte[] b) => b == null ? "(null)" : BitConverter.ToString(b);
    }
}
