using System;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math.EC.Rfc8032;

namespace Obnorix.Core.Security
{
    /// <summary>Verifies the device token: a compact JWT signed Ed25519 over "header.payload".
    /// Verification only: this side holds the public key, never the private one. BouncyCastle
    /// because Windows CNG has no Ed25519.</summary>
    public sealed class TokenVerifier
    {
        private readonly Ed25519PublicKeyParameters _key;
        private readonly string _issuer;

        public TokenVerifier(byte[] publicKey, string issuer = "mivevia")
        {
            if (publicKey.Length != Ed25519PublicKeyParameters.KeySize)
                throw new ArgumentException("Ed25519 public keys are 32 bytes.", nameof(publicKey));
            _key = new Ed25519PublicKeyParameters(publicKey, 0);
            _issuer = issuer;
        }

        public static TokenVerifier FromBase64(string publicKey, string issuer = "mivevia")
            => new(Convert.FromBase64String(publicKey), issuer);

        /// <summary>Null for ANY doubt: malformed token, bad signature, wrong issuer or type,
        /// lapsed lifetime, or a device binding that doesn't match. No reason is returned —
        /// callers fail closed.</summary>
        public TokenClaims? Verify(string token, string expectedType, DateTimeOffset now, string? expectedDevice = null)
        {
            // A token with one dot too few or too many fails here, before any decoding or
            // signature work.
            string[] parts = token.Split('.');
            if (parts.Length != 3) return null;

            JsonElement header;
            byte[] sig, payloadBytes;
            try
            {
                // Only the header is parsed before the signature check, and only to read "alg";
                // the payload waits until the signature holds.
                header = JsonDocument.Parse(Base64Url.Decode(parts[0])).RootElement;
                // The header must name EdDSA. Accepting any "alg" — or none — would open the classic
                // JWT algorithm-confusion door.
                if (header.ValueKind != JsonValueKind.Object || Str(header, "alg") != "EdDSA") return null;
                sig = Base64Url.Decode(parts[2]);
                payloadBytes = Base64Url.Decode(parts[1]);
            }
            catch (Exception ex) when (ex is FormatException or JsonException) { return null; }

            // A signature of the wrong length is rejected up front instead of being handed to the
            // verifier.
            if (sig.Length != Ed25519.SignatureSize) return null;

            var signer = new Ed25519Signer();
            signer.Init(false, _key);
            // The signature covers the two encoded segments exactly as received, so the text is
            // hashed before any decoding or re-encoding.
            byte[] signingInput = System.Text.Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
            signer.BlockUpdate(signingInput, 0, signingInput.Length);
            if (!signer.VerifySignature(sig)) return null;

            JsonElement payload;
            // Clone keeps the root element usable once the parsed document is no longer
            // referenced, since the claims keep a reference to the payload.
            try { payload = JsonDocument.Parse(payloadBytes).RootElement.Clone(); }
            catch (JsonException) { return null; }
            if (payload.ValueKind != JsonValueKind.Object) return null;

            var claims = new TokenClaims(
                Str(payload, "typ") ?? "", Str(payload, "sub"), Str(payload, "dev"), Str(payload, "jti"),
                Time(payload, "nbf"), Time(payload, "exp"), payload);

            // Signature is checked BEFORE the content: only a holder of the private key learns
            // anything from a rejection below. The issuer is checked first of those.
            if (Str(payload, "iss") != _issuer) return null;
            // Type is compared ordinally; a missing "typ" becomes the empty string and so never
            // matches a non-empty expected type.
            if (claims.Type != expectedType) return null;

            // Some future-tolerance: a slightly fast host clock is not hostile, and rejecting it
            // would lock the device out over nothing.
            if (claims.Expires is { } exp && exp <= now) return null;
            // A token with no "exp" or no "nbf" passes these checks; each bound is enforced only
            // when present. Example: nbf at 12:04 is accepted at 12:00, nbf at 12:06 is not.
            if (claims.NotBefore is { } nbf && nbf > now.AddMinutes(5)) return null;

            // Binding is enforced only when the caller KNOWS the device.
            if (expectedDevice is not null && claims.Device is not null
                && !string.Equals(claims.Device, expectedDevice, StringComparison.Ordinal))
                return null;
            return claims;
        }

        internal static string? Str(JsonElement e, string name)
            => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

        /// <summary>
        /// A non-integer or non-numeric time claim reads as absent, not as zero.
        /// </summary>
        private static DateTimeOffset? Time(JsonElement e, string name)
            => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out long t)
                ? DateTimeOffset.FromUnixTimeSeconds(t) : null;
    }

    /// <summary>base64url without padding (RFC 4648 §5) — JWT's alphabet.</summary>
    public static class Base64Url
    {
        public static byte[] Decode(string value)
        {
            string s = value.Replace('-', '+').Replace('_', '/');
            // Pads to a multiple of four, e.g. length 10 gets 2 "=", length 12 gets none; a length
            // of 4n+1 still fails in Convert with a FormatException.
            s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
            return Convert.FromBase64String(s);
        }
    }
}
