/*
 * Loads an encrypted license file, decrypts it and accepts it only if it has not expired and every
 * hardware value it lists matches what WMI reports on this machine. The file holds an RSA-wrapped
 * AES key and IV plus an AES-CBC payload. The RSA block is opened with the embedded public key,
 * and its last 48 bytes become the key and IV for the payload. GetLicenseRequest produces the
 * matching input, a Base64 JSON of hardware identifiers keyed "Table.Field", which is the same key
 * format LoadLicense later checks.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Linq;
using System.Collections.Generic;
using System.Management;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.X509;

namespace com.torroria {
    public class LicenseManager {
        public static Dictionary<string, object> LoadLicense(string file) {
            if (!File.Exists(file)) return null;
            var data = readLicense(file);
            // Json.NET boxes JSON integers as long, so this cast works; a missing "expires" key
            // throws instead of returning null.
            long expires = (long)data["expires"];
            // Expiry is in Unix seconds (UTC), and a license expiring in the current second still
            // passes.
            if (expires < UnixTimeNow()) return null;
            JObject machines = (JObject)data["machine"];
            // A license with no hardware entries is rejected, so every valid license is bound to
            // some machine.
            if (machines == null || machines.Count == 0) return null;
            foreach (var m in machines) {
                // For example, "Win32_BIOS.SerialNumber" gives table Win32_BIOS and field
                // SerialNumber; a key with no dot throws here.
                string table = m.Key.Split('.')[0];
                string field = m.Key.Split('.')[1];
                // WMI_get returns null for an invalid name or a missing value, which never equals
                // the stored string, so the license is rejected.
                if (m.Value.ToString() != WMI_get(table, field)) return null;
            }
            return data;
        }

        private static long UnixTimeNow() {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0)).TotalSeconds;
        }

        private static bool IsIdentifier(string name) {
            // Only letters, digits and underscores are allowed, because these names are pasted
            // directly into the WQL query text.
            return !string.IsNullOrEmpty(name) && name.All(ch => char.IsLetterOrDigit(ch) || ch == '_');
        }

        private static string WMI_get(string table, string field) {
            if (!IsIdentifier(table) || !IsIdentifier(field)) return null;
            var s = new ManagementObjectSearcher("root\\CIMV2", string.Format("SELECT {0} FROM {1}", field, table));
            // Only the first instance with a non-null value counts, so on machines with several
            // disks the first disk reported is used.
            foreach (ManagementObject i in s.Get()) {
                if (i[field] != null)
                    return i[field].ToString().Trim();
            }
            return null;
        }

        private static Dictionary<string, object> readLicense(string filename) {
            StreamReader sr = new StreamReader(filename);
            JsonTextReader jr = new JsonTextReader(sr);
            JsonSerializer ser = new JsonSerializer();
            ser.Deserialize(jr);
            string jsonstring = File.ReadAllText(filename);
            // The outer file is a flat JSON object whose "key" and "license" entries are Base64
            // strings.
            var contents = JsonConvert.DeserializeObject<Dictionary<string, string>>(jsonstring);
            byte[] key;
            byte[] iv;
            string dynkey = contents["key"];
            DecryptKeyIv(dynkey, out key, out iv);
            string decr = DecryptIt(contents["license"], key, iv);
            var result = JsonConvert.DeserializeObject<Dictionary<string, object>>(decr);
            return result;
        }

        private static void DecryptKeyIv(string message, out byte[] key, out byte[] iv)
        {
            int KEY_SIZE_BYTES = 32;
            int IV_SIZE_BYTES = 16;
            byte[] publickey = Base64.Decode("MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAtJ2DVKqps3OdYLbZFhd6Tqty7lC68jFotsHikMDc3R7P5k0Sf4RkbYst2XNkdJdPirJF2ZqISt2njcdJO1CubnBO0R5xJD0PnYCbcpNKGPOMuDmrZOZEhcL/qj8aZnD5OWs73zhMVkiOBYeYbfWAoruN3HXio1JYHpdmGaHgZ0dBnkNeQK8B6/HU5wDhkbJkShRvWfE33i6g39d2Q031Ge5MoXOFa+UFn6VUSkdGW+IBHoXvTCy//hHYKcBu34f4VGC37ascdfK2L49Gn3LXvpDehrodSc25VZEe0zJiRb1vn4wulNERCSxoo3EL1pd0a70vyukTcPCNhxmgbpMPpwIDAQAB");
            // parse the public key into an AsymmetricKeyParameter object
            AsymmetricKeyParameter asymmetricKeyParameter = PublicKeyFactory.CreateKey(publickey);
            RsaKeyParameters rsaKeyParameters = (RsaKeyParameters)asymmetricKeyParameter;

            // cipher that does the actual decryption
            IBufferedCipher rsa = CipherUtilities.GetCipher("RSA");

            // initialize
            rsa.Init(false, rsaKeyParameters);

            // Decrypt the Block (all at once)
            byte[] enbyte = Convert.FromBase64String(message);
            rsa.ProcessBytes(enbyte);
            byte[] deBytes = rsa.DoFinal();

            // Only the final 48 bytes are used, so anything before them in the decrypted block is
            // ignored. Bytes 0–31 of that tail become the key and bytes 32–47 the IV.
            byte[] k = deBytes.Skip(deBytes.Length - KEY_SIZE_BYTES - IV_SIZE_BYTES).ToArray();
            key = k.Take(KEY_SIZE_BYTES).ToArray();
            iv = k.Skip(KEY_SIZE_BYTES).Take(IV_SIZE_BYTES).ToArray();
        }

        private static string DecryptIt(string s, byte[] key, byte[] IV)
        {
            // Declare the string used to hold
            // the decrypted text.
            string plaintext;
            RijndaelManaged aesAlg = new RijndaelManaged();
            // The default block size of 128 bits fits the 16-byte IV, and a 32-byte key selects
            // AES-256.
            aesAlg.Mode = CipherMode.CBC;

            // Create the streams used for decryption.         
            using (var ms = new MemoryStream(Convert.FromBase64String(s)))
            {
                using (var decryptor = aesAlg.CreateDecryptor(key, IV))
                using (var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                using (var sr = new StreamReader(cs))
                    plaintext = sr.ReadToEnd();
            }
            aesAlg.Clear();
            return plaintext;
        }

        public static string GetLicenseRequest() {
            var dict = new Dictionary<string, string>();
            string val;
            // Each identifier is added only when WMI returns it, so a request can hold fewer than
            // five entries.
            val = WMI_get("Win32_BIOS", "SerialNumber");
            if (val != null)
                dict["Win32_BIOS.SerialNumber"] = val;
            val = WMI_get("Win32_BaseBoard", "SerialNumber");
            if (val != null)
                dict["Win32_BaseBoard.SerialNumber"] = val;
            val = WMI_get("Win32_Processor", "ProcessorId");
            if (val != null)
                dict["Win32_Processor.ProcessorId"] = val;
            val = WMI_get("Win32_DiskDrive", "SerialNumber");
            if (val != null)
                dict["Win32_DiskDrive.SerialNumber"] = val;
            val = WMI_get("Win32_OperatingSystem", "SerialNumber");
            if (val != null)
                dict["Win32_OperatingSystem.SerialNumber"] = val;
            string json_str = JsonConvert.SerializeObject(dict);
            // ASCII encoding turns any non-ASCII character in a value into '?'.
            return Convert.ToBase64String(Encoding.ASCII.GetBytes(json_str));
        }
    }
}
