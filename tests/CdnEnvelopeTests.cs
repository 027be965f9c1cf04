/*
 * Checks the envelope crypto: X25519 is tested against RFC vectors, then a request is sealed to
 * the relay key and the answer opened back. As read here, byte 0 is 1, byte 1 the number given to
 * Seal, and the next 32 bytes the ephemeral public key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace BraroLin.Tests
{
    public class CdnEnvelopeTests
    {
        private static byte[] Hex(string hex)
        {
            // Two hex digits per byte; expects even length.
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }

        // RFC 7748 section 6.1: both sides' public keys and their shared secret.
        [Fact]
        public void X25519MatchesTheRfcExchange()
        {
            byte[] alice = Hex("77076d0a7318a57d3c16c17251b26645df4c2f87ebc0992ab177fba51db92c2a");
            byte[] bob = Hex("5dafade0eaed6963904de9d7bc9a6208e7f665b912b9747ce6c2049c571ebee6");
            // The little-endian u-coordinate 9 is the X25519 base point, so X25519(secret, nine)
            // gives the public key.
            byte[] nine = new byte[32];
            nine[0] = 9;
            byte[] bobPublic = CdnEnvelope.X25519(bob, nine);
            Assert.Equal(Hex("8520f0098930a754748b7ddcb43ef75a0dbf3a0d26381af4eba4a98eaa9b4e6a"), CdnEnvelope.X25519(alice, nine));
            Assert.Equal(Hex("de9edb7d7b7dc1b4d35b61c2ece435373f8343c85b78674dadfc7e146f882b4f"), bobPublic);
            Assert.Equal(Hex("4a5d9d5ba4ce2de1728e3bf480350f25e07e21c947d19e3376f09b3c1e161742"), CdnEnvelope.X25519(alice, bobPublic));
        }

        // The relay's side is played here with the format's own steps: it opens the sealed request
        // with its secret key and seals an answer that the client opens back.
        [Fact]
        public void SealedRequestIsOpenedByTheRelayAndItsAnswerOpenedBack()
        {
            byte[] relaySecret = Hex("5dafade0eaed6963904de9d7bc9a6208e7f665b912b9747ce6c2049c571ebee6");
            byte[] nine = new byte[32];
            nine[0] = 9;
            byte[] plain = Encoding.UTF8.GetBytes("{\"v\":1,\"m\":\"GET\",\"u\":\"https://cabinet.example/x\"}");
            CdnKeys keys;
            byte[] sealedRequest = CdnEnvelope.Seal(CdnEnvelope.X25519(relaySecret, nine), 7, plain, out keys, null, null);
            string outer = CdnEnvelope.ToBase64Url(sealedRequest);
            // Base64url output carries no + or /.
            Assert.DoesNotContain('+', outer);
            Assert.DoesNotContain('/', outer);

            byte[] received = CdnEnvelope.FromBase64Url(outer);
            Assert.Equal(1, received[0]);
            Assert.Equal(7, received[1]);
            byte[] ephemeral = received.Skip(2).Take(32).ToArray();
            Assert.Equal(keys.EphemeralPublic, ephemeral);
            // The relay recomputes the shared secret from its secret and the ephemeral key.
            byte[] shared = CdnEnvelope.X25519(relaySecret, ephemeral);
            // The request key uses label request; Unlock gets the 34-byte header and the payload
            // separately.
            byte[] opened = CdnEnvelope.Unlock(CdnEnvelope.Derive(shared, "request", ephemeral), received.Take(34).ToArray(), received.Skip(34).ToArray());
            Assert.Equal(plain, opened);

            // The answer is locked under a separate key with label response.
            byte[] responseKey = CdnEnvelope.Derive(shared, "response", ephemeral);
            string json = "{\"s\":201,\"h\":{\"content-type\":\"application/json\"},\"b\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"ok\":true}")) + "\"}";
            byte[] answer = Encoding.ASCII.GetBytes(CdnEnvelope.ToBase64Url(CdnEnvelope.Lock(responseKey, ephemeral, Encoding.UTF8.GetBytes(json), null)));
            byte[] body;
            // Open drops b from the inner JSON and returns it decoded in body.
            Dictionary<string, object> inner = CdnEnvelope.Open(keys, answer, out body);
            Assert.Equal(201, Convert.ToInt32(inner["s"]));
            Assert.False(inner.ContainsKey("b"));
            Assert.Equal("{\"ok\":true}", Encoding.UTF8.GetString(body));

            // One changed character of the answer fails its check instead of opening to garbage.
            string text = Encoding.ASCII.GetString(answer);
            string forged = text.Substring(0, 30) + (text[30] == 'A' ? 'B' : 'A') + text.Substring(31);
            Assert.Throws<CryptographicException>(() => CdnEnvelope.Open(keys, Encoding.ASCII.GetBytes(forged), out body));
        }
    }
}
