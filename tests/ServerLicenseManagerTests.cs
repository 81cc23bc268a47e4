/*
 * Tests ServerLicenseManager's licence file, hardware check and connection name handling. xUnit
 * builds a new class instance per test, so each test has its own manager and working folder.
 * OtherComputerLicense builds a licence bound to made-up hardware. Its file round trip succeeds,
 * but checking it against this machine fails. WriteAndRead writes it, may rewrite the file's
 * lines, and reads it back to give the status: 0 read, -1 missing file, -2 too few lines, -3
 * changed content.
 */
using System;
using System.IO;
using System.Linq;
using AlnoVex.LicenseManagement;
using Xunit;

namespace LicenseServer.Tests
{
    public class ServerLicenseManagerTests
    {
        private readonly ServerLicenseManager manager = new ServerLicenseManager { WorkingFolder = Engine.NewFolder() };

        /// <summary>
        /// A licence for computer data that is not this machine's, so nothing here can pass it.
        /// </summary>
        public static LicenseData OtherComputerLicense(int safcom = 0)
        {
            // Byte 132 of the 256 option bytes is the one the tests set: 7 reads back as a SAFCOM
            // limit of 7, and 0 leaves no SAFCOM entry.
            byte[] options = new byte[256];
            options[132] = (byte)safcom;
            var ldata = new LicenseData
            {
                LicenseNumber = "LIC-0001",
                LicenseDescription = "test licence",
                LicenseOptions = Convert.ToBase64String(options),
                MaxConcurrentConnections = 5,
            };
            ldata.computerData = OtherComputer();
            return ldata;
        }

        private static ComputerData OtherComputer()
        {
            return new ComputerData
            {
                MACAddress = "00AABBCCDDEE", CPUId = "OtherCPU", HDSerial = "OtherSerial",
                HDSize = "1024", ComputerName = "OTHERPC", GenerationDateString = "20260101",
            };
        }

        /// <summary>
        /// Returns null when reading refuses the file, with the reason code in status; change lets
        /// a test edit the written lines before the read.
        /// </summary>
        private LicenseData WriteAndRead(LicenseData ldata, out int status, Func<string[], string[]> change = null)
        {
            string file = Path.Combine(manager.WorkingFolder, "ServerLicense.cfg");
            manager.WriteLicenseFile(ldata, file);
            if (change != null)
                File.WriteAllLines(file, change(File.ReadAllLines(file)));
            string errMsg;
            return manager.ReadLicenseFile(file, out status, out errMsg);
        }

        [Fact]
        public void LicenseFileRoundTrip_GivesDataAndGeneralLimit()
        {
            int status;
            LicenseData read = WriteAndRead(OtherComputerLicense(), out status);

            Assert.Equal(0, status);
            Assert.Equal("LIC-0001", read.LicenseNumber);
            Assert.Equal("test licence", read.LicenseDescription);
            Assert.Equal("00AABBCCDDEE", read.computerData.MACAddress);
            Assert.Equal("OtherCPU", read.computerData.CPUId);
            Assert.Equal("20260101", read.computerData.GenerationDateString);
            // The licence's MaxConcurrentConnections of 5 comes back as the GENERAL entry of the
            // per-type limits.
            Assert.Equal(5, read.MaxConcurrentConnectionsByType["GENERAL"].MaxConcurrentConnections);
            Assert.False(read.MaxConcurrentConnectionsByType.ContainsKey("SAFCOM"));
        }

        [Fact]
        public void LicenseOption66_GivesSafcomLimit()
        {
            int status;
            LicenseData read = WriteAndRead(OtherComputerLicense(safcom: 7), out status);

            Assert.Equal(0, status);
            Assert.Equal(7, read.MaxSafComConcurrentConnections);
            Assert.Equal(7, read.MaxConcurrentConnectionsByType["SAFCOM"].MaxConcurrentConnections);
        }

        [Fact]
        public void ChangedOrMissingLicenseFile_IsRefused()
        {
            int status;
            // Overwriting the seventh line with another licence number keeps the format but breaks
            // the content check, giving -3. Keeping only five lines gives -2, and a file that does
            // not exist gives -1.
            Assert.Null(WriteAndRead(OtherComputerLicense(), out status, lines => { lines[6] = "LIC-9999"; return lines; }));
            Assert.Equal(-3, status);

            Assert.Null(WriteAndRead(OtherComputerLicense(), out status, lines => lines.Take(5).ToArray()));
            Assert.Equal(-2, status);

            string errMsg;
            Assert.Null(manager.ReadLicenseFile(Path.Combine(manager.WorkingFolder, "none.cfg"), out status, out errMsg));
            Assert.Equal(-1, status);
        }

        [Fact]
        public void VerifyLicenseAndPCData_RefusesEachMismatch_AcceptsAny()
        {
            LicenseData ldata = OtherComputerLicense();
            // Only the hidden data's generation date is compared here; a date that differs from
            // the licence's gives -11.
            ComputerData hidden = new ComputerData { GenerationDateString = "20260101" };
            Func<Action<ComputerData>, int> verify = change =>
            {
                ComputerData cdata = OtherComputer();
                change(cdata);
                string errMsg;
                return manager.VerifyLicenseAndPCData(ldata, cdata, hidden, out errMsg);
            };

            // Each kind of mismatch has its own code: MAC address -1, disk serial or size -2, CPU
            // id -3.
            Assert.Equal(0, verify(c => { }));
            Assert.Equal(-1, verify(c => c.MACAddress = "X"));
            Assert.Equal(-2, verify(c => c.HDSerial = "X"));
            Assert.Equal(-2, verify(c => c.HDSize = "X"));
            Assert.Equal(-3, verify(c => c.CPUId = "X"));

            hidden.GenerationDateString = "20250101";
            Assert.Equal(-11, verify(c => { }));

            hidden.GenerationDateString = "20260101";
            // ANY in a licence field matches any value from the computer, so all four changed
            // values pass with 0.
            ldata.computerData.MACAddress = ldata.computerData.HDSerial = ldata.computerData.HDSize = ldata.computerData.CPUId = "ANY";
            Assert.Equal(0, verify(c => { c.MACAddress = c.HDSerial = c.HDSize = c.CPUId = "X"; }));
        }

        [Fact]
        public void VerifyLicense_RefusesLicenseForOtherComputer()
        {
            string errMsg;
            // The licence names another computer, so checking it on this machine fails with -1,
            // and the message carries Code=1.
            Assert.Equal(-1, manager.VerifyLicense(OtherComputerLicense(), out errMsg));
            Assert.Contains("Code=1", errMsg);
        }

        [Fact]
        public void ConnectionNames_RoundTrip()
        {
            // A connection type name is encrypted to something different and decrypts back to the
            // same name.
            string encrypted = manager.GetConnectionEncryptName("SAFCOM");
            Assert.NotEqual("SAFCOM", encrypted);
            Assert.Equal("SAFCOM", manager.GetConnectionRealName(encrypted));
        }
    }
}
