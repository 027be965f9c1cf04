using System;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using Xunit;

namespace BraroLin.Tests
{
    public class Ed25519VerifyTests
    {
        internal static byte[] Hex(string hex)
        {
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }

        const string Key1 = "d75a980182b10ab7d54bfed3c964073a0ee172f3daa62325af021a68f707511a";
        const string Sig1 = "e5564300c360ac729086e2cc806e828a84877f1eb8e5d974d873e065224901555fb8821590a33bacc61e39701cf9b46bd25bf5f0595bbe24655141438e7a100b";

        // RFC 8032, section 7.1, tests 1-3.
        [Theory]
        [InlineData(Key1, "", Sig1)]
        [InlineData("3d4017c3e843895a92b70aa74d1b7ebc9c982ccf2ec4968cc0cd55f12af4660c", "72",
            "92a009a9f0d4cab8720e820b5f642540a2b27b5416503f8fb3762223ebdb69da085ac1e43e15996e458f3613d0f11d8c387b2eaeb4302aeeb00d291612bb0c00")]
        [InlineData("fc51cd8e6218a1a38da47ed00230f0580816ed13ba3303ac5deb911548908025", "af82",
            "6291d657deec24024827e69c3abe01a30ce548a284743a445e3680d7db5ac3ac18ff9b538d16f290ae67f760984dc6594a7c15e9716ed28dc027beceea1ec40a")]
        public void AcceptsRfc8032VectorsAndRejectsAnyChangedByte(string key, string message, string signature)
        {
            Assert.True(Ed25519Verify.Verify(Hex(key), Hex(message), Hex(signature)));
            Assert.False(Ed25519Verify.Verify(Hex(key), Hex(message + "00"), Hex(signature)));
            byte[] badR = Hex(signature); badR[0] ^= 1;
            Assert.False(Ed25519Verify.Verify(Hex(key), Hex(message), badR));
            byte[] badS = Hex(signature); badS[40] ^= 1;
            Assert.False(Ed25519Verify.Verify(Hex(key), Hex(message), badS));
        }

        [Fact]
        public void RejectsMalleableScalarNonCanonicalKeyAndBadLengths()
        {
            // S + L is the same point multiple, so only the S < L check refuses it.
            byte[] sig = Hex(Sig1);
            BigInteger s = new BigInteger(sig.Skip(32).Concat(new byte[] { 0 }).ToArray()) + TestSigner.L;
            byte[] bumped = s.ToByteArray();
            Array.Clear(sig, 32, 32);
            Array.Copy(bumped, 0, sig, 32, Math.Min(32, bumped.Length));
            Assert.False(Ed25519Verify.Verify(Hex(Key1), new byte[0], sig));
            // y = 2^255 - 1 is not below the field prime.
            byte[] key = Enumerable.Repeat((byte)0xFF, 31).Concat(new byte[] { 0x7F }).ToArray();
            Assert.False(Ed25519Verify.Verify(key, new byte[0], Hex(Sig1)));
            Assert.False(Ed25519Verify.Verify(Hex(Key1).Take(31).ToArray(), new byte[0], Hex(Sig1)));
            Assert.False(Ed25519Verify.Verify(Hex(Key1), new byte[0], Hex(Sig1).Take(63).ToArray()));
            Assert.False(Ed25519Verify.Verify(Hex(Key1), null, Hex(Sig1)));
        }
    }

    /// <summary>Minimal Ed25519 signer for tests only (affine coordinates, fixed secret scalar),
    /// so that signed payloads can be made for a key the test holds.</summary>
    internal static class TestSigner
    {
        static readonly BigInteger P = BigInteger.Pow(2, 255) - 19;
        internal static readonly BigInteger L = BigInteger.Pow(2, 252) + BigInteger.Parse("27742317777372353535851937790883648493");
        static readonly BigInteger D = Mod(-121665 * Inv(121666));
        static readonly BigInteger Secret = BigInteger.Parse("1234567890123456789012345678901234567890");
        static readonly BigInteger[] B = BasePoint();
        internal static readonly byte[] PublicKey = Encode(Mul(Secret, B));

        static BigInteger Mod(BigInteger x) { BigInteger r = x % P; return r < 0 ? r + P : r; }
        static BigInteger Inv(BigInteger x) { return BigInteger.ModPow(Mod(x), P - 2, P); }

        static BigInteger[] BasePoint()
        {
            BigInteger y = Mod(4 * Inv(5));
            BigInteger x2 = Mod((y * y - 1) * Inv(D * y * y + 1));
            BigInteger x = BigInteger.ModPow(x2, (P + 3) / 8, P);
            if (Mod(x * x - x2) != 0) x = Mod(x * BigInteger.ModPow(2, (P - 1) / 4, P));
            if (!x.IsEven) x = P - x;
            return new[] { x, y };
        }

        static BigInteger[] Add(BigInteger[] a, BigInteger[] b)
        {
            BigInteger t = Mod(D * a[0] * b[0] * a[1] * b[1]);
            return new[] { Mod((a[0] * b[1] + b[0] * a[1]) * Inv(1 + t)), Mod((a[1] * b[1] + a[0] * b[0]) * Inv(1 - t)) };
        }

        static BigInteger[] Mul(BigInteger s, BigInteger[] p)
        {
            var q = new[] { BigInteger.Zero, BigInteger.One };
            for (; s > 0; s >>= 1) { if (!s.IsEven) q = Add(q, p); p = Add(p, p); }
            return q;
        }

        static byte[] Le32(BigInteger v)
        {
            byte[] raw = v.ToByteArray(), res = new byte[32];
            Array.Copy(raw, res, Math.Min(32, raw.Length));
            return res;
        }

        static byte[] Encode(BigInteger[] p)
        {
            byte[] res = Le32(p[1]);
            if (!p[0].IsEven) res[31] |= 0x80;
            return res;
        }

        static BigInteger HashModL(params byte[][] parts)
        {
            using (var sha = SHA512.Create())
                return new BigInteger(sha.ComputeHash(parts.SelectMany(x => x).ToArray()).Concat(new byte[] { 0 }).ToArray()) % L;
        }

        internal static byte[] Sign(byte[] message)
        {
            BigInteger r = HashModL(new byte[] { 1 }, message);
            byte[] R = Encode(Mul(r, B));
            BigInteger k = HashModL(R, PublicKey, message);
            return R.Concat(Le32((r + k * Secret) % L)).ToArray();
        }
    }
}
