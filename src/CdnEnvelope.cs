using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace BraroLin {
    /// <summary>
    /// The relay channel's message format. A request is sealed to the relay's X25519 key with a
    /// fresh ephemeral key: version 1, key id, ephemeral public key (32 bytes), then the locked
    /// request. Locked means AES-256-CBC with a 16-byte IV, followed by an HMAC-SHA256 tag over
    /// the associated data, IV and ciphertext (encrypt-then-MAC). The answer is the base64url text
    /// of a box locked with the response key, whose plaintext is the JSON answer
    /// ({"s": status, "h": headers, "b": base64 body, "g": hints, "gw": gateway error}).
    /// </summary>
    internal static class CdnEnvelope {
        private const byte Version = 1;
        private static readonly BigInteger P = BigInteger.Pow(2, 255) - 19;

        /// <summary>
        /// Seals plain to the relay key serverPublic under keyId. ephemeralSecret and iv are drawn
        /// at random when null. keys receives what opens this request's answer.
        /// </summary>
        internal static byte[] Seal(byte[] serverPublic, byte keyId, byte[] plain, out CdnKeys keys,
                byte[] ephemeralSecret, byte[] iv) {
            byte[] secret = ephemeralSecret ?? Random(32);
            byte[] ephemeralPublic = X25519(secret, BasePoint());
            byte[] shared = X25519(secret, serverPublic);
            // An all-zero secret means the relay key is a low-order point; nothing sealed with it
            // would be private.
            if (shared.All(b => b == 0)) throw new CryptographicException("relay key is not usable");
            keys = new CdnKeys { ResponseKey = Derive(shared, "response", ephemeralPublic), EphemeralPublic = ephemeralPublic };
            byte[] head = new byte[] { Version, keyId }.Concat(ephemeralPublic).ToArray();
            return head.Concat(Lock(Derive(shared, "request", ephemeralPublic), head, plain, iv)).ToArray();
        }

        /// <summary>
        /// Opens the relay's answer to the request keys belong to. body receives the decoded "b"
        /// field (empty when absent), which is removed from the returned map. A tag that does not
        /// match throws.
        /// </summary>
        internal static Dictionary<string, object> Open(CdnKeys keys, byte[] response, out byte[] body) {
            byte[] locked = FromBase64Url(Encoding.ASCII.GetString(response ?? new byte[0]).Trim());
            string json = Encoding.UTF8.GetString(Unlock(keys.ResponseKey, keys.EphemeralPublic, locked));
            var inner = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
            if (inner == null) throw new CryptographicException("sealed answer is not an object");
            object encoded;
            body = inner.TryGetValue("b", out encoded) && encoded != null
                ? Convert.FromBase64String(Convert.ToString(encoded)) : new byte[0];
            inner.Remove("b");
            return inner;
        }

        internal static string ToBase64Url(byte[] data) {
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        internal static byte[] FromBase64Url(string text) {
            string padded = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(padded + new string('=', (4 - padded.Length % 4) % 4));
        }

        /// <summary>HMAC-SHA256 of the label and context under secret: one 32-byte key per use.</summary>
        internal static byte[] Derive(byte[] secret, string label, byte[] context) {
            using (var mac = new HMACSHA256(secret))
                return mac.ComputeHash(Encoding.ASCII.GetBytes(label).Concat(context).ToArray());
        }

        /// <summary>IV, ciphertext and tag of plain under key, the tag also covering aad.</summary>
        internal static byte[] Lock(byte[] key, byte[] aad, byte[] plain, byte[] iv) {
            iv = iv ?? Random(16);
            byte[] cipher;
            using (Aes aes = Aes.Create()) {
                aes.Key = Derive(key, "enc", new byte[0]);
                aes.IV = iv;
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                    cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
            }
            byte[] box = iv.Concat(cipher).ToArray();
            return box.Concat(Tag(key, aad, box)).ToArray();
        }

        internal static byte[] Unlock(byte[] key, byte[] aad, byte[] locked) {
            if (locked.Length < 16 + 16 + 32) throw new CryptographicException("sealed box too short");
            byte[] box = locked.Take(locked.Length - 32).ToArray();
            byte[] tag = locked.Skip(locked.Length - 32).ToArray();
            byte[] expected = Tag(key, aad, box);
            // Every byte is compared, so the time taken does not tell where a forged tag differs.
            int diff = 0;
            for (int i = 0; i < 32; i++) diff |= tag[i] ^ expected[i];
            if (diff != 0) throw new CryptographicException("sealed box failed its check");
            using (Aes aes = Aes.Create()) {
                aes.Key = Derive(key, "enc", new byte[0]);
                aes.IV = box.Take(16).ToArray();
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                    return decryptor.TransformFinalBlock(box, 16, box.Length - 16);
            }
        }

        private static byte[] Tag(byte[] key, byte[] aad, byte[] box) {
            using (var mac = new HMACSHA256(Derive(key, "mac", new byte[0])))
                return mac.ComputeHash(aad.Concat(box).ToArray());
        }

        /// <summary>
        /// X25519 of RFC 7748: the clamped scalar times the u-coordinate point, by the Montgomery
        /// ladder, both little-endian 32 bytes.
        /// </summary>
        internal static byte[] X25519(byte[] scalar, byte[] point) {
            byte[] k = (byte[])scalar.Clone();
            k[0] &= 248; k[31] &= 127; k[31] |= 64;
            byte[] u = (byte[])point.Clone();
            u[31] &= 127;
            BigInteger x1 = new BigInteger(u.Concat(new byte[] { 0 }).ToArray()) % P;
            BigInteger x2 = 1, z2 = 0, x3 = x1, z3 = 1;
            int swap = 0;
            for (int t = 254; t >= 0; t--) {
                int bit = (k[t >> 3] >> (t & 7)) & 1;
                if ((swap ^ bit) == 1) {
                    BigInteger keep = x2; x2 = x3; x3 = keep;
                    keep = z2; z2 = z3; z3 = keep;
                }
                swap = bit;
                BigInteger a = x2 + z2, aa = a * a % P, b = x2 - z2, bb = b * b % P, e = aa - bb;
                BigInteger c = x3 + z3, d = x3 - z3, da = d * a % P, cb = c * b % P;
                x3 = Mod((da + cb) * (da + cb));
                z3 = Mod(x1 * Mod((da - cb) * (da - cb)));
                x2 = Mod(aa * bb);
                z2 = Mod(e * (aa + 121665 * e));
            }
            if (swap == 1) { x2 = x3; z2 = z3; }
            byte[] raw = Mod(x2 * BigInteger.ModPow(z2, P - 2, P)).ToByteArray();
            byte[] result = new byte[32];
            Array.Copy(raw, result, Math.Min(32, raw.Length));
            return result;
        }

        private static BigInteger Mod(BigInteger x) {
            BigInteger r = x % P;
            return r < 0 ? r + P : r;
        }

        private static byte[] BasePoint() {
            byte[] nine = new byte[32];
            nine[0] = 9;
            return nine;
        }

        private static byte[] Random(int length) {
            byte[] data = new byte[length];
            using (var random = RandomNumberGenerator.Create()) random.GetBytes(data);
            return data;
        }
    }
}
