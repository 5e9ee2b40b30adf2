using System.IO;
using System.Reflection;
using SelfOrderLicense;
using Xunit;

namespace Kiosk.Tests
{
    public class LicenseTests : KioskTest
    {
        [Fact]
        public void RefusesAFolderWithoutLicenceAndKeepsTheSerialNumberToShow()
        {
            GlobalLicense license = new GlobalLicense();
            Assert.False(File.Exists(Path.Combine(folder, GlobalLicense.LicenseFileName)));
            Assert.Equal("", license.decodeEndrypto(folder));
            Assert.NotEqual("", license.getLicenseNo());

            bool passed = (bool)typeof(solvonix.Form1).GetMethod("checkLicense", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, null);

            Assert.False(passed);
            Assert.Equal(license.getSerialNo(), typeof(solvonix.Form1).GetField("serialNo", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form));
        }
    }
}
