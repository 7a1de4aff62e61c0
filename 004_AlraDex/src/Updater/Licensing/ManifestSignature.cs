using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace AlraDex.Licensing
{
    /// <summary>
    /// Подпись манифеста v2: ECDSA P-256 / SHA-256 по тексту из полей, которые решают, что ставится
    /// (версия, канал, дата, требования к апдейтеру, хеши и размеры файлов). Подпись — base64 от r||s,
    /// открытый ключ — hex от X||Y (можно с префиксом 04).
    /// </summary>
    internal static class ManifestSignature
    {
        public static string BuildPayloadV2(string version, string channel, string releasedAt, string minUpdaterVersion,
            string updaterSha256, long updaterSize, string updaterVersion, List<KeyValuePair<string, Tuple<string, long>>> years)
        {
            StringBuilder sb = new StringBuilder("alradex-manifest-v2\n");
            sb.Append("version=").Append(version).Append('\n');
            sb.Append("channel=").Append(channel).Append('\n');
            sb.Append("releasedAt=").Append(releasedAt).Append('\n');
            sb.Append("minUpdaterVersion=").Append(minUpdaterVersion).Append('\n');
            sb.Append("updater=").Append(updaterSha256).Append(':').Append(updaterSize.ToString(CultureInfo.InvariantCulture))
                .Append(':').Append(updaterVersion).Append('\n');
            foreach (KeyValuePair<string, Tuple<string, long>> y in years.OrderBy(k => k.Key, StringComparer.Ordinal))
                sb.Append(y.Key).Append('=').Append(y.Value.Item1).Append(':')
                    .Append(y.Value.Item2.ToString(CultureInfo.InvariantCulture)).Append('\n');
            return sb.ToString();
        }

        /// <summary>Подпись сходится с текущим ключом или с прежним (смена ключа).</summary>
        public static bool Verify(string payload, string signature, string publicKeyHex, string previousPublicKeyHex)
        {
            return VerifyWith(payload, signature, publicKeyHex) || VerifyWith(payload, signature, previousPublicKeyHex);
        }

        private static bool VerifyWith(string payload, string signature, string publicKeyHex)
        {
            if (string.IsNullOrEmpty(publicKeyHex) || string.IsNullOrEmpty(signature) || payload == null) return false;
            try
            {
                byte[] key = Convert.FromHexString(publicKeyHex.Trim());
                if (key.Length == 65 && key[0] == 4) key = key[1..];
                if (key.Length != 64) return false;
                ECParameters p = new ECParameters
                {
                    Curve = ECCurve.NamedCurves.nistP256,
                    Q = new ECPoint { X = key[..32], Y = key[32..] },
                };
                using (ECDsa ec = ECDsa.Create(p))
                    return ec.VerifyData(Encoding.UTF8.GetBytes(payload), Convert.FromBase64String(signature.Trim()), HashAlgorithmName.SHA256);
            }
            catch { return false; }
        }
    }
}
