/*
 * Checks an ECDSA signature on the P-256 curve. Verify pulls the public point out of a PEM key,
 * validates both the point and the r and s halves, hashes the data, and compares the x coordinate
 * of u1·G + u2·Q against r. Curve arithmetic uses affine BigInteger coordinates, with null
 * standing for the point at infinity; Multiply builds on Add, and both reduce through Mod and
 * Inverse modulo P. Hashing uses the system SHA-256 and drops to the nested managed implementation
 * only when the system one throws a cryptographic or platform-support exception. HashSelfCheck
 * compares the two implementations across the block and padding boundaries.
 */
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;

namespace RB2Launcher
{
    // ECDSA P-256 signature check over SHA-256, with a managed SHA-256 for systems whose
    // crypto provider is unavailable.
    public static class P256Verifier
    {
        /// <summary>
        /// Field prime; every coordinate result is brought into 0..P−1 by Mod.
        /// </summary>
        static readonly BigInteger P = Hex("FFFFFFFF00000001000000000000000000000000FFFFFFFFFFFFFFFFFFFFFFFF");
        /// <summary>
        /// a is taken as P − 3, that is −3 modulo P; OnCurve and the doubling slope in Add both use
        /// it.
        /// </summary>
        static readonly BigInteger A = P - 3;
        static readonly BigInteger B = Hex("5AC635D8AA3A93E7B3EBBD55769886BC651D06B0CC53B0F63BCE3C3E27D2604B");
        /// <summary>
        /// Order of G; r and s must lie below it, and u1 and u2 are reduced modulo it.
        /// </summary>
        static readonly BigInteger N = Hex("FFFFFFFF00000000FFFFFFFFFFFFFFFFBCE6FAADA7179E84F3B9CAC2FC632551");
        static readonly (BigInteger X, BigInteger Y) G = (
            Hex("6B17D1F2E12C4247F8BCE6E563A440F277037D812DEB33A0F4A13945D898C296"),
            Hex("4FE342E2FE1A7F9B8EE7EB4A7C0F9E162BCE33576B315ECECBB6406837BF51F5"));

        // signature is r and s, 32 big-endian bytes each.
        public static bool Verify(string publicKeyPem, byte[] data, byte[] signature)
        {
            // The signature is the raw concatenation of r and s, not DER, so any length other than
            // 64 is rejected before the key is parsed.
            if (signature.Length != 64) return false;
            // A key that fails to parse, or whose point is not on the curve, fails verification
            // instead of throwing.
            if (PublicPoint(publicKeyPem) is not { } key || !OnCurve(key)) return false;

            BigInteger r = Unsigned(signature.AsSpan(0, 32));
            BigInteger s = Unsigned(signature.AsSpan(32, 32));
            // Both halves must lie in 1..N−1; a zero s would have no inverse below.
            if (r <= 0 || r >= N || s <= 0 || s >= N) return false;

            // The 32-byte digest is read big-endian as an unsigned integer; at 256 bits it needs
            // no truncation to the size of N.
            BigInteger z = Unsigned(SHA256Managed(data));
            // Inverse of s modulo N as s^(N−2), by Fermat's little theorem, which relies on N
            // being prime.
            BigInteger w = BigInteger.ModPow(s, N - 2, N);
            BigInteger u1 = z * w % N;
            BigInteger u2 = r * w % N;
            // A null sum is the point at infinity and fails; otherwise the signature holds when
            // the sum's x coordinate, reduced modulo N, equals r.
            if (Add(Multiply(G, u1), Multiply(key, u2)) is { } point)
                return point.X % N == r;
            return false;
        }

        static byte[] SHA256Managed(byte[] data)
        {
            // Only cryptographic and platform-not-supported exceptions switch to the managed hash;
            // any other exception reaches the caller.
            try { return SHA256.HashData(data); }
            catch (Exception e) when (e is CryptographicException || e is PlatformNotSupportedException)
            {
                return Sha256.Hash(data);
            }
        }

        // The uncompressed point at the end of the key's DER body.
        static (BigInteger X, BigInteger Y)? PublicPoint(string pem)
        {
            // Each line is trimmed, which also drops carriage returns, and armour lines starting
            // with five dashes are discarded before the rest is joined into one base64 string.
            string base64 = string.Concat(pem.Split('\n')
                .Select(l => l.Trim())
                .Where(l => l.Length > 0 && !l.StartsWith("-----", StringComparison.Ordinal)));
            byte[] der;
            try { der = Convert.FromBase64String(base64); }
            catch (FormatException) { return null; }

            // No DER structure is walked: the byte 65 from the end must be 0x04, followed by X and
            // Y of 32 bytes each, so a body of exactly 65 bytes also works.
            if (der.Length < 65 || der[der.Length - 65] != 4) return null;
            return (Unsigned(der.AsSpan(der.Length - 64, 32)), Unsigned(der.AsSpan(der.Length - 32, 32)));
        }

        /// <summary>
        /// Rejects coordinates outside 0..P−1 and any point that does not satisfy y² = x³ + ax + b
        /// modulo P.
        /// </summary>
        static bool OnCurve((BigInteger X, BigInteger Y) q) =>
            q.X >= 0 && q.X < P && q.Y >= 0 && q.Y < P &&
            Mod(q.Y * q.Y - (q.X * q.X * q.X + A * q.X + B)) == 0;

        static BigInteger Mod(BigInteger value)
        {
            BigInteger m = value % P;
            // C# % keeps the sign of the dividend, so a negative remainder is lifted by P; for
            // example −5 becomes P − 5.
            return m.Sign >= 0 ? m : m + P;
        }

        /// <summary>
        /// Modular inverse as value^(P−2) modulo P, relying on P being prime; reducing first lets
        /// negative differences from Add work.
        /// </summary>
        static BigInteger Inverse(BigInteger value) => BigInteger.ModPow(Mod(value), P - 2, P);

        // null is the point at infinity.
        static (BigInteger X, BigInteger Y)? Add((BigInteger X, BigInteger Y)? first, (BigInteger X, BigInteger Y)? second)
        {
            // Infinity is the identity, so adding it returns the other operand unchanged.
            if (first is not { } p) return second;
            if (second is not { } q) return first;

            BigInteger slope;
            if (p.X == q.X)
            {
                // The same x with y values summing to zero means q = −p, which includes doubling a
                // point whose y is 0; the sum is infinity, and Inverse is never handed zero.
                if (Mod(p.Y + q.Y) == 0) return null;
                // Equal points take the tangent slope (3x² + a) / 2y.
                slope = Mod(3 * p.X * p.X + A) * Inverse(2 * p.Y);
            }
            else
            {
                // Distinct x values take the chord slope (y2 − y1) / (x2 − x1).
                slope = Mod(q.Y - p.Y) * Inverse(q.X - p.X);
            }
            // The product of two reduced values can approach P², so it is reduced again before
            // being squared.
            slope = Mod(slope);
            BigInteger x = Mod(slope * slope - p.X - q.X);
            return (x, Mod(slope * (p.X - x) - p.Y));
        }

        static (BigInteger X, BigInteger Y)? Multiply((BigInteger X, BigInteger Y) point, BigInteger scalar)
        {
            (BigInteger X, BigInteger Y)? result = null;
            (BigInteger X, BigInteger Y)? addend = point;
            // Right-to-left double-and-add: addend holds point·2^i at bit i. For scalar 6 (binary
            // 110), bit 0 only doubles to 2P, bit 1 adds 2P, and bit 2 adds 4P, giving 6P. A zero
            // scalar returns null, which is infinity.
            for (; scalar > 0; scalar >>= 1)
            {
                if (!scalar.IsEven) result = Add(result, addend);
                addend = Add(addend, addend);
            }
            return result;
        }

        /// <summary>
        /// isUnsigned keeps a set top bit from making the value negative.
        /// </summary>
        static BigInteger Unsigned(ReadOnlySpan<byte> bigEndian) => new(bigEndian, isUnsigned: true, isBigEndian: true);

        /// <summary>
        /// Hex parsing reads a leading digit of 8 or more as a sign, so the extra 0 keeps values
        /// such as P positive.
        /// </summary>
        static BigInteger Hex(string hex) => BigInteger.Parse("0" + hex, NumberStyles.HexNumber);

        // True when the managed hash agrees with the system's across the padding edge cases.
        public static bool HashSelfCheck()
        {
            // 55 and 56 straddle the point where the 9 padding bytes stop fitting in one block;
            // 63, 64 and 65 straddle the block size itself.
            foreach (int length in new[] { 0, 1, 55, 56, 63, 64, 65, 1000, 4096 })
            {
                byte[] data = new byte[length];
                // Deterministic filler (i·31 + 7) truncated to a byte, giving 7, 38, 69 for the
                // first three bytes.
                for (int i = 0; i < length; i++) data[i] = (byte)(i * 31 + 7);
                if (!Sha256.MatchesSystem(data)) return false;
            }
            return true;
        }

        static class Sha256
        {
            /// <summary>
            /// One constant per round; K[t] enters temp1 in round t.
            /// </summary>
            static readonly uint[] K =
            {
                1116352408u, 1899447441u, 3049323471u, 3921009573u, 961987163u, 1508970993u, 2453635748u, 2870763221u,
                3624381080u, 310598401u, 607225278u, 1426881987u, 1925078388u, 2162078206u, 2614888103u, 3248222580u,
                3835390401u, 4022224774u, 264347078u, 604807628u, 770255983u, 1249150122u, 1555081692u, 1996064986u,
                2554220882u, 2821834349u, 2952996808u, 3210313671u, 3336571891u, 3584528711u, 113926993u, 338241895u,
                666307205u, 773529912u, 1294757372u, 1396182291u, 1695183700u, 1986661051u, 2177026350u, 2456956037u,
                2730485921u, 2820302411u, 3259730800u, 3345764771u, 3516065817u, 3600352804u, 4094571909u, 275423344u,
                430227734u, 506948616u, 659060556u, 883997877u, 958139571u, 1322822218u, 1537002063u, 1747873779u,
                1955562222u, 2024104815u, 2227730452u, 2361852424u, 2428436474u, 2756734187u, 3204031479u, 3329325298u,
            };

            public static byte[] Hash(byte[] data)
            {
                // Eight-word starting state, updated after each 64-byte block and written out
                // big-endian as the digest.
                uint[] state = { 1779033703u, 3144134277u, 1013904242u, 2773480762u, 1359893119u, 2600822924u, 528734635u, 1541459225u };

                int length = data.Length;
                // Room for the data, the 0x80 byte and the 8-byte length, rounded up to whole
                // blocks: 55 bytes fit in 64, while 56 need 128.
                byte[] padded = new byte[(length + 9 + 63) / 64 * 64];
                data.CopyTo(padded, 0);
                padded[length] = 0x80;
                ulong bits = (ulong)length * 8;
                // The bit length fills the last 8 bytes big-endian; 3 bytes of data give 24, so
                // the final byte is 0x18.
                for (int i = 0; i < 8; i++) padded[padded.Length - (i + 1)] = (byte)(bits >> (8 * i));

                uint[] w = new uint[64];
                for (int block = 0; block < padded.Length; block += 64)
                {
                    for (int t = 0; t < 16; t++)
                    {
                        int o = block + t * 4;
                        // The first 16 schedule words are the block read as big-endian 32-bit
                        // words.
                        w[t] = (uint)padded[o] << 24 | (uint)padded[o + 1] << 16 | (uint)padded[o + 2] << 8 | padded[o + 3];
                    }
                    for (int t = 16; t < 64; t++)
                    {
                        uint s0 = uint.RotateRight(w[t - 15], 7) ^ uint.RotateRight(w[t - 15], 18) ^ w[t - 15] >> 3;
                        uint s1 = uint.RotateRight(w[t - 2], 17) ^ uint.RotateRight(w[t - 2], 19) ^ w[t - 2] >> 10;
                        // The other 48 words are mixed from earlier ones, relying on uint addition
                        // wrapping modulo 2^32.
                        w[t] = w[t - 16] + s0 + w[t - 7] + s1;
                    }

                    uint a = state[0], b = state[1], c = state[2], d = state[3];
                    uint e = state[4], f = state[5], g = state[6], h = state[7];
                    // 64 rounds, each shifting the eight working variables down one place and
                    // bringing in temp1 and temp2.
                    for (int t = 0; t < 64; t++)
                    {
                        uint sum1 = uint.RotateRight(e, 6) ^ uint.RotateRight(e, 11) ^ uint.RotateRight(e, 25);
                        uint temp1 = h + sum1 + (e & f ^ ~e & g) + K[t] + w[t];
                        uint temp2 = (uint.RotateRight(a, 2) ^ uint.RotateRight(a, 13) ^ uint.RotateRight(a, 22)) + (a & b ^ a & c ^ b & c);
                        h = g;
                        g = f;
                        f = e;
                        e = d + temp1;
                        d = c;
                        c = b;
                        b = a;
                        a = temp1 + temp2;
                    }
                    // Feed-forward: each block's result is added onto the state that entered it.
                    state[0] += a;
                    state[1] += b;
                    state[2] += c;
                    state[3] += d;
                    state[4] += e;
                    state[5] += f;
                    state[6] += g;
                    state[7] += h;
                }

                byte[] digest = new byte[32];
                for (int i = 0; i < 8; i++)
                {
                    digest[i * 4] = (byte)(state[i] >> 24);
                    digest[i * 4 + 1] = (byte)(state[i] >> 16);
                    digest[i * 4 + 2] = (byte)(state[i] >> 8);
                    digest[i * 4 + 3] = (byte)state[i];
                }
                return digest;
            }

            public static bool MatchesSystem(byte[] data) => Hash(data).AsSpan().SequenceEqual(SHA256.HashData(data));
        }
    }
}
