/*
 * Checks Ed25519 signatures using only the public key, with BigInteger arithmetic modulo the field
 * prime 2^255−19. Points are kept as four coordinates (X, Y, Z, T), where x = X/Z, y = Y/Z and T =
 * XY/Z. Decode turns 32 encoded bytes into such a point through RecoverX. Verify hashes R, A and
 * the message with SHA-512, then compares [S]B against R + [h]A using Multiply, Add and Equal. Any
 * malformed input or thrown exception yields false.
 */
using System;
using System.Numerics;
using System.Security.Cryptography;

namespace BraroLin {
    // проверка подписи ed25519, только открытый ключ
    internal static class Ed25519Verify {
        private static readonly BigInteger P = BigInteger.Pow(2, 255) - 19;
        /// <summary>
        /// L is the prime order of the subgroup generated by B; Verify reduces the hash modulo L
        /// and refuses any S at or above it.
        /// </summary>
        private static readonly BigInteger L = BigInteger.Pow(2, 252) +
            BigInteger.Parse("27742317777372353535851937790883648493");
        /// <summary>
        /// This is the curve constant d = −121665/121666 in the field.
        /// </summary>
        private static readonly BigInteger D = Mod(-121665 * Inv(121666));
        /// <summary>
        /// 2^((p−1)/4) is a square root of −1 mod p; RecoverX multiplies by it when the first
        /// square-root candidate is off by that factor.
        /// </summary>
        private static readonly BigInteger I = BigInteger.ModPow(2, (P - 1) / 4, P);
        private static readonly BigInteger[] B = BasePoint();

        private static BigInteger Mod(BigInteger x) {
            BigInteger r = x % P;
            return r < 0 ? r + P : r;
        }

        private static BigInteger Inv(BigInteger x) {
            return BigInteger.ModPow(Mod(x), P - 2, P);
        }

        private static BigInteger[] BasePoint() {
            // The base point is the curve point with y = 4/5 and even x (sign 0).
            BigInteger by = Mod(4 * Inv(5));
            BigInteger bx = RecoverX(by, 0);
            return new[] { bx, by, BigInteger.One, Mod(bx * by) };
        }

        /// <summary>
        /// Solves x² = (y²−1)/(d·y²+1) and returns −1 whenever no valid x exists. That happens for
        /// a non-canonical y ≥ p, for a non-square, or for x = 0 requested with sign 1.
        /// </summary>
        private static BigInteger RecoverX(BigInteger y, int sign) {
            if (y >= P) return -1;
            BigInteger x2 = Mod((y * y - 1) * Inv(D * y * y + 1));
            if (x2 == 0) return sign == 0 ? BigInteger.Zero : BigInteger.MinusOne;
            // Raising to (p+3)/8 gives a square root candidate because p ≡ 5 mod 8.
            BigInteger x = BigInteger.ModPow(x2, (P + 3) / 8, P);
            if (!Mod(x * x - x2).IsZero) x = Mod(x * I);
            if (!Mod(x * x - x2).IsZero) return -1;
            // The sign bit selects the parity of x. If the parity is wrong, p − x is the other
            // root and has the opposite parity.
            if ((int)(x & 1) != sign) x = P - x;
            return x;
        }

        /// <summary>
        /// This is the unified Edwards addition in extended coordinates, so the same code also
        /// doubles a point (Multiply calls Add(p, p)).
        /// </summary>
        private static BigInteger[] Add(BigInteger[] p, BigInteger[] q) {
            BigInteger a = Mod((p[1] - p[0]) * (q[1] - q[0]));
            BigInteger b = Mod((p[1] + p[0]) * (q[1] + q[0]));
            BigInteger c = Mod(2 * p[3] * q[3] * D);
            BigInteger e = Mod(2 * p[2] * q[2]);
            BigInteger f = b - a, g = e - c, h = e + c, k = b + a;
            return new[] { Mod(f * g), Mod(h * k), Mod(g * h), Mod(f * k) };
        }

        private static BigInteger[] Multiply(BigInteger s, BigInteger[] p) {
            // Multiply is double-and-add over the bits of s, starting from the neutral point (0,
            // 1, 1, 0). For example, s = 5 (binary 101) adds p and 4p.
            var q = new[] { BigInteger.Zero, BigInteger.One, BigInteger.One, BigInteger.Zero };
            for (; s > 0; s >>= 1) {
                if (!s.IsEven) q = Add(q, p);
                p = Add(p, p);
            }
            return q;
        }

        private static bool Equal(BigInteger[] p, BigInteger[] q) {
            // Projective points are equal when their cross-multiplied X and Y agree, which avoids
            // any division by Z.
            return Mod(p[0] * q[2] - q[0] * p[2]).IsZero && Mod(p[1] * q[2] - q[1] * p[2]).IsZero;
        }

        private static BigInteger FromLittleEndian(byte[] bytes, int offset, int length) {
            // The extra zero byte keeps BigInteger from reading a set top bit as negative. For
            // example, {0xFF} alone would be −1, while {0xFF, 0x00} is 255.
            byte[] b = new byte[length + 1];
            Array.Copy(bytes, offset, b, 0, length);
            return new BigInteger(b);
        }

        // 256 бит с битом знака x, иначе null
        private static BigInteger[] Decode(byte[] bytes, int offset) {
            byte[] b = new byte[32];
            Array.Copy(bytes, offset, b, 0, 32);
            // The top bit of the last byte is the sign of x; it is cleared before y is read.
            int sign = b[31] >> 7;
            b[31] &= 127;
            BigInteger y = FromLittleEndian(b, 0, 32);
            BigInteger x = RecoverX(y, sign);
            if (x < 0) return null;
            return new[] { x, y, BigInteger.One, Mod(x * y) };
        }

        internal static bool Verify(byte[] publicKey, byte[] message, byte[] signature) {
            try {
                if (publicKey == null || publicKey.Length != 32
                    || signature == null || signature.Length != 64
                    || message == null) return false;
                var a = Decode(publicKey, 0);
                var r = Decode(signature, 0);
                if (a == null || r == null) return false;
                var s = FromLittleEndian(signature, 32, 32);
                if (s >= L) return false;
                byte[] h;
                using (var sha = SHA512.Create()) {
                    // The hash input is R (the first 32 bytes of the signature), then the public
                    // key, then the message.
                    var buffer = new byte[64 + message.Length];
                    Array.Copy(signature, 0, buffer, 0, 32);
                    Array.Copy(publicKey, 0, buffer, 32, 32);
                    Array.Copy(message, 0, buffer, 64, message.Length);
                    h = sha.ComputeHash(buffer);
                }
                var t = FromLittleEndian(h, 0, 64) % L;
                // s умножить на B против r плюс t умножить на A, B базовая точка
                return Equal(Multiply(s, B), Add(r, Multiply(t, a)));
            } catch {
                return false;
            }
        }
    }
}
