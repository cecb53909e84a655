using System;
using System.IO;
using System.Text;
using com.torroria;
using Xunit;

namespace com.torroria.Tests {
    public class LicenseManagerTests {
        private readonly string dir = Directory.CreateTempSubdirectory().FullName;

        public LicenseManagerTests() {
            // WMI data for the stand-in: a padded serial, a disk without a serial before one with it,
            // a class with no instance and one that is absent.
            string wmi = Path.Combine(dir, "wmi.json");
            File.WriteAllText(wmi, @"{
                ""Win32_BIOS"": [ { ""SerialNumber"": ""  BIOS-1  "" } ],
                ""Win32_BaseBoard"": [],
                ""Win32_DiskDrive"": [ { ""Model"": ""Reader"" }, { ""SerialNumber"": ""DISK-2"" }, { ""SerialNumber"": ""DISK-3"" } ],
                ""Win32_OperatingSystem"": [ { ""SerialNumber"": ""OS-4"" } ]
            }");
            Environment.SetEnvironmentVariable("WMI_DATA", wmi);
        }

        [Fact]
        public void GetLicenseRequestIsBase64OfTheMachinesValues() {
            string json = Encoding.ASCII.GetString(Convert.FromBase64String(LicenseManager.GetLicenseRequest()));
            // The expected request shows the padded BIOS serial trimmed, the empty Win32_BaseBoard
            // left out, and the disk serial taken from the first instance that has one (DISK-2
            // rather than DISK-3).
            Assert.Equal("{\"Win32_BIOS.SerialNumber\":\"BIOS-1\",\"Win32_DiskDrive.SerialNumber\":\"DISK-2\","
                + "\"Win32_OperatingSystem.SerialNumber\":\"OS-4\"}", json);
        }

        [Fact]
        public void LoadLicenseOfAnAbsentFileIsNull() {
            // The directory is new for this instance, and this test writes no license.json in it.
            Assert.Null(LicenseManager.LoadLicense(Path.Combine(dir, "license.json")));
        }

        [Fact]
        public void LoadLicenseRefusesAFileTheIssuerDidNotMake() {
            string file = Path.Combine(dir, "license.json");
            File.WriteAllText(file, "{\"key\":\"AAEC\",\"license\":\"AAECAwQFBgcICQoLDA0ODw==\"}");
            // Any exception type passes, because only the refusal itself is being checked.
            Assert.ThrowsAny<Exception>(() => LicenseManager.LoadLicense(file));
        }
    }
}
