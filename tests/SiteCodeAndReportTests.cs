/*
 * Tests ServerLicenseManager's site code file and its licence and deletion reports against the
 * data of the machine running the tests. AssertThisMachine compares read-back data with what
 * GetCurrentComputerData gives now. Each test also replaces one line with a well-formed but
 * different encrypted value and expects -3, so reading checks the content and not only the format.
 */
using System.IO;
using AlnoVex.Helpers;
using AlnoVex.LicenseManagement;
using Xunit;

namespace LicenseServer.Tests
{
    public class SiteCodeAndReportTests
    {
        private readonly ServerLicenseManager manager = new ServerLicenseManager { WorkingFolder = Engine.NewFolder() };

        private static void AssertThisMachine(ComputerData data)
        {
            ComputerData current = new ServerLicenseManager().GetCurrentComputerData();
            Assert.Equal(current.MACAddress, data.MACAddress);
            Assert.Equal(current.HDSerial, data.HDSerial);
            Assert.Equal(current.HDSize, data.HDSize);
            Assert.Equal(current.CPUId, data.CPUId);
            Assert.Equal(current.ComputerName, data.ComputerName);
            Assert.Equal(current.CurrentUser, data.CurrentUser);
        }

        [Fact]
        public void SiteCode_GivesThisMachinesDataBack_ChangedLineIsRefused()
        {
            string file = Path.Combine(manager.WorkingFolder, "site.lmc");
            string errMsg; int status;
            // 0 means the site code file was written to the given path.
            Assert.Equal(0, manager.WriteSiteCodeFile(out errMsg, false, file));

            AssertThisMachine(manager.ReadSiteCode(file, out status, out errMsg));
            Assert.Equal(0, status);

            // another computer name, encrypted as WriteSiteCodeFile does
            string[] lines = File.ReadAllLines(file);
            // The name is replaced with a different one, so the changed file is refused with -3
            // and null.
            lines[4] = EncryptionHelper.Encrypt(EncryptionHelper.Encrypt("OTHERPC", manager.EncryptionKey4, 1), manager.EncryptionKey3, 1);
            File.WriteAllLines(file, lines);
            Assert.Null(manager.ReadSiteCode(file, out status, out errMsg));
            Assert.Equal(-3, status);
        }

        /// <summary>
        /// With a licence file for another computer and no hidden site code file, each report
        /// reads back with -2 for the missing hidden part.
        /// </summary>
        [Fact]
        public void LicenseReportAndDeletionReport_ReadBack()
        {
            string licenseFile = Path.Combine(manager.WorkingFolder, "ServerLicense.cfg");
            manager.WriteLicenseFile(ServerLicenseManagerTests.OtherComputerLicense(), licenseFile);
            ComputerData hidden, real; LicenseData license; string reportTime, errMsg;

            // CreateLicenseReport writes ServerLicenseReport.lmr in the working folder. Despite
            // the -2 when reading it, the licence, real data and time come back; only hidden stays
            // null.
            Assert.Equal(0, manager.CreateLicenseReport(out errMsg));
            string report = Path.Combine(manager.WorkingFolder, "ServerLicenseReport.lmr");
            Assert.Equal(-2, manager.ReadLicenseReport(report, out hidden, out real, out license, out reportTime, out errMsg));
            Assert.Null(hidden);
            Assert.Equal("LIC-0001", license.LicenseNumber);
            AssertThisMachine(real);
            Assert.NotEmpty(reportTime);

            // DeleteLicense removes ServerLicense.cfg and writes ServerLicenseDelete.lmd, naming
            // the removed licence file and marking the hidden file as not existing.
            Assert.Equal(0, manager.DeleteLicense(out errMsg));
            Assert.False(File.Exists(licenseFile));
            string hiddenName, licenseName;
            Assert.Equal(-2, manager.ReadDeleteLicenseReport(Path.Combine(manager.WorkingFolder, "ServerLicenseDelete.lmd"),
                out hidden, out real, out license, out hiddenName, out licenseName, out reportTime, out errMsg));
            Assert.Equal("LIC-0001", license.LicenseNumber);
            // Separators are normalised because the stored path may use backslashes.
            Assert.Equal(licenseFile.Replace('/', '\\'), licenseName.Replace('/', '\\'));
            Assert.EndsWith("whasp.dll-not exists", hiddenName);
            AssertThisMachine(real);

            // another report time, encrypted as CreateLicenseReport does
            string[] lines = File.ReadAllLines(report);
            // Only the time line changes, encrypted with EncryptionKey1 and mode 2, and the report
            // is still refused with -3.
            lines[3] = EncryptionHelper.Encrypt("20200101 00:00:00", manager.EncryptionKey1, 2);
            File.WriteAllLines(report, lines);
            Assert.Equal(-3, manager.ReadLicenseReport(report, out hidden, out real, out license, out reportTime, out errMsg));
        }
    }
}
