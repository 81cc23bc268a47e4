/*
 * Creates and checks machine-bound license files for a license server: a site code that describes
 * this computer, a license file issued against it, and encrypted report files for support. Each
 * file is a series of text lines. Each value is encrypted twice with a fixed pair of the key
 * fields, and a last line holds an encrypted hash of all the raw lines before it. Every writer has
 * a matching reader that applies the key pairs in reverse order and recomputes the hash.
 * VerifyLicense compares the current hardware, the license file and a copy of the site code kept
 * in the system directory. The report readers unpack whole embedded files through a temporary file
 * and pass them back to ReadSiteCode and ReadLicenseFile.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using AlnoVex.Helpers;
using System.Runtime.Caching;
using System.Web.Http;
using System.Net.Http;
using System.IO;
using System.Net.Http.Formatting;
using System.Security;
using JalteRo.ClientRequestsManagement;

namespace AlnoVex.LicenseManagement
{
    /// <summary>
    /// Holds the working folder and the key strings that every read and write method shares. The
    /// methods keep no other state between calls, so two instances differ only in these fields.
    /// Changing a key, or the key order used for any line, makes files written earlier unreadable:
    /// their readers fail the hash check or throw while decrypting.
    /// </summary>
    public class ServerLicenseManager
    {
        /// <summary>
        /// Base folder for ServerSiteCode.lmc, ServerLicense.cfg, tmp.tmp and the two report files.
        /// Each path is built by appending a backslash and a file name to this value.
        /// </summary>
        public string WorkingFolder = "C:\\CYSATIXLicenseServer";
        public bool UseWebAPI = false;
        /// <summary>
        /// The key fields are used in fixed pairs for each line of each file layout. A reader
        /// decrypts with the writer's pair in reverse order, so the writer and reader must change
        /// together. EncryptionKey5 is used only for connection names and never for a file line.
        /// </summary>
        internal string EncryptionKey1 = "ENCRYPTION_KEY_1_PLACEHOLDER_AES";
        internal string EncryptionKey2 = "ENCRYPTION_KEY_2_PLACEHOLDER_AES";
        internal string EncryptionKey3 = "ENCRYPTION_KEY_3_PLACEHOLDER_AES";
        internal string EncryptionKey4 = "ENCRYPTION_KEY_4_PLACEHOLDER_AES";
        internal string EncryptionKey5 = "ENCRYPTION_KEY_5_PLACEHOLDER_AES";

        /// <summary>
        /// gets the current license data and packs it in the ComputerData object
        /// </summary>
        /// <returns></returns>
        public ComputerData GetCurrentComputerData()
        {
            // Reads identifiers of the machine the code runs on. The values are stored as
            // returned, so any later comparison with a license is an exact string match.
            ComputerData cdata = new ComputerData();
            cdata.MACAddress = SysInfoHelper.GetMACAddress();
            cdata.HDSerial = SysInfoHelper.GetHDSerial();
            cdata.HDSize = SysInfoHelper.GetHDSize();
            cdata.CPUId = SysInfoHelper.GetCPUId();
            cdata.ComputerName = SysInfoHelper.GetComputerName();
            cdata.CurrentUser = SysInfoHelper.GetCurrentUser();
            // Local date as eight digits: four-digit year, then month, then day. Site codes made
            // on the same day therefore carry the same value, and site codes made on different
            // days do not.
            cdata.GenerationDateString = DateTime.Now.ToString("yyyyMMdd");

            return cdata;
        }


        /// <summary>
        /// Create Server Site Code in the working folder
        /// Returns 0 if success or 
        /// -1 error gathering computer information; errMsg includes detail info
        /// -2 error creating site code file; errMsg includes detail info
        /// </summary>
        /// <param name="ErrMsg"></param>
        /// <param name="CreateHiddenFile">if true creates hidden file (requires special access permission)</param>
        /// <param name="FileName">if also create file with particular file name</param>
        /// <returns></returns>
        public int WriteSiteCodeFile(out string ErrMsg, bool CreateHiddenFile, string FileName)
        {
            // The status is set before each step so that the catch returns the code of the step
            // that threw. The codes are -100 for naming or deleting, -1 for gathering data, -2 for
            // any of the eight lines, -4 for the system-directory copy and -3 for the main file.
            // The value is 0 only after both writes finish.
            int status = 0;
            ErrMsg = "";

            StringBuilder sb = new StringBuilder();
            // Describes the step now running; if an exception escapes, this text goes into ErrMsg.
            string data = "";
            try
            {
                status = -100;
                data = "Combining site code file name.";

                // By default the file is ServerSiteCode.lmc in WorkingFolder. A non-empty FileName
                // replaces the whole path; it is not combined with the folder.
                string ClientSiteCodeFileName = WorkingFolder + "\\ServerSiteCode.lmc";
                if (!String.IsNullOrEmpty(FileName))
                    ClientSiteCodeFileName = FileName; // in this case just writ regular file without hidden file - for deliver request to cloud

                status = -100;
                data = "Deleting existing site code file.";
                // Removes an earlier file first. File.Delete does nothing when the file is absent,
                // but it throws when the folder is missing, and that case returns -100.
                System.IO.File.Delete(ClientSiteCodeFileName);

                //-------------------
                status = -1; // error creating site code
                data = "gathering computer data";
                // Data is read once, so all eight lines describe the same moment.
                ComputerData cdata = GetCurrentComputerData();

                status = -2; // error creating site code
                data = "writing site code parameter #1";
                // Each of the seven data lines gets its own key pair and third arguments. For
                // example, the MAC line goes through EncryptionKey1 with 1 and then EncryptionKey4
                // with 2. ReadSiteCode undoes it with EncryptionKey4 with 2 and then
                // EncryptionKey1 with 1.
                string data_line = cdata.MACAddress;
                //
                data_line = EncryptionHelper.Encrypt(data_line, EncryptionKey1, 1);  //15/01/18
                data_line = EncryptionHelper.Encrypt(data_line, EncryptionKey4, 2);
                //
                sb.AppendLine(data_line);


                status = -2; // error creating site code
                data = "writing site code parameter #2";
                // CPU line: EncryptionKey2 then EncryptionKey3. The reader must use EncryptionKey3
                // first.
                data_line = cdata.CPUId;
                //
                data_line = EncryptionHelper.Encrypt(data_line, EncryptionKey2, 1);
                data_line = EncryptionHelper.Encrypt(data_line, EncryptionKey3, 1);
                //
                sb.AppendLine(data_line);

                status = -2; // error creating site code
                data = "writing site code parameter #3";
                data_line = cdata.HDSerial;
                //
                data_line = EncryptionHelper.Encrypt(data_line, EncryptionKey2, 1);
                data_line = EncryptionHelper.Encrypt(data_line, EncryptionKey1, 1);
                //
                sb.AppendLine(data_line);

                status = -2; // error creating site code
                data = "writing site code parameter #4";
                data_line = cdata.HDSize;
                //
                data_line = EncryptionHelper.Encrypt(data_line, EncryptionKey3, 1);
                data_line = EncryptionHelper.Encrypt(data_line, EncryptionKey2, 1);
                //
                sb.AppendLine(data_line);

                status = -2; // error creating site code
                data = "writing site code parameter #5";
                data_line = cdata.ComputerName;
                //
                data_line = EncryptionHelper.Encrypt(data_line, EncryptionKey4, 1);
                data_line = EncryptionHelper.Encrypt(data_line, EncryptionKey3, 1);
                //
                sb.AppendLine(data_line);

                status = -2; // error creating site code
                data = "writing site code parameter #6";
                data_line = cdata.CurrentUser;
                //
                data_line = EncryptionHelper.Encrypt(data_line, EncryptionKey1, 1);
                data_line = EncryptionHelper.Encrypt(data_line, EncryptionKey3, 1);
                //
                sb.AppendLine(data_line);

                status = -2; // error creating site code
                data = "writing site code parameter #7";
                // The generation date is the value VerifyLicenseAndPCData compares between the
                // system-directory copy and the license file. This ties a license to the site code
                // made on one particular day.
                data_line = cdata.GenerationDateString;
                //
                data_line = EncryptionHelper.Encrypt(data_line, EncryptionKey3, 2);
                data_line = EncryptionHelper.Encrypt(data_line, EncryptionKey2, 1);
                //
                sb.AppendLine(data_line);

                // 8th line is management line, don' use EncryptionKey5 for this one
                status = -2; // error creating site code
                data = "writing site code parameter #8";
                // The hash covers the encrypted text of the seven lines exactly as appended,
                // including each Environment.NewLine. The reader must therefore rebuild the same
                // string from the raw lines before it decrypts them.
                string hash = EncryptionHelper.Hash(sb.ToString());
                //
                hash = EncryptionHelper.Encrypt(hash, EncryptionKey3, 1);
                hash = EncryptionHelper.Encrypt(hash, EncryptionKey4, 1);
                //
                sb.AppendLine(hash);
                //

                status = -4; // wasn't able to create hidden file
                // The system-directory copy gets the same eight lines as the main file. If writing
                // it fails, the method returns -4 and the main file is not written.
                if (CreateHiddenFile)
                {
                    string HiddenFileName =
                        Environment.SystemDirectory + "\\whasp.dll";
                    data = "creating second part of site code file " + ClientSiteCodeFileName;
                    FileIOHelper.WriteStringToFile(HiddenFileName, sb.ToString());
                }
                // From here on, a failure can only come from the main file write.
                status = -3; // suppose error creating site code file

                data = "creating site code file " + ClientSiteCodeFileName;
                // Both copies are written from the same StringBuilder, so their hashes and
                // generation dates are the same.
                FileIOHelper.WriteStringToFile(ClientSiteCodeFileName, sb.ToString());
  
                status = 0; // success finishing 

            }
            catch (Exception e)
            {
                // The message combines the step description with the full exception text. The
                // status keeps the code of the failing step.
                ErrMsg = "Site code creation failed - error " + data + " : " + e.ToString();
            }
            return status;
        }


        /// <summary>
        /// Read server site code file (created by the server)
        /// Returns ClientData object with detail cdata.ComputerName, cdata.MACAddress, cdata.HDSerial, cdata.GenerationDateString;
        /// Status :  0 success; -1 = file not found error; -2 = file invalid; -3 = invalid hash
        /// Message string with detail error message 
        /// </summary>
        public ComputerData ReadSiteCode(string FileName, out int Status, out string Message)
        {
            // Returns null on every failure. Status is -1 for a missing file, -2 for fewer than
            // eight lines and -3 for a hash mismatch. When an exception is caught, for instance a
            // decrypt that fails on a damaged line, Status stays 0 and only Message and an event
            // log entry show the failure. Callers must therefore test the result for null.
            Status = 0;
            Message = "";

            // Names the current step for the message built in the catch.
            string progress = "";
            try
            {
                progress = "Checking site code file name";
                if (!File.Exists(FileName))
                {
                    Status = -1; // file doesn't exist error
                    Message = "Site code file not found: " + FileName;
                    return null;
                }

                progress = "Reading site code file";
                string FileContents = FileIOHelper.ReadStringFromFile(FileName);

                progress = "Processing site code file lines";
                // Splits on Environment.NewLine. A file written by WriteSiteCodeFile ends with a
                // newline, so the split gives nine elements with an empty last one, and only the
                // first eight are used. A file saved with other line endings stays one element and
                // fails the count check.
                string[] data_line = FileContents.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
                if (data_line.Length < 8)
                {
                    Status = -2; // wrong file - invalid format error
                    Message = "Wrong site code file - invalid number of data lines";
                    return null;
                }

                progress = "Decrypting site code file lines";
                ComputerData cdata = new ComputerData();
                string line_data;
                StringBuilder sb = new StringBuilder();

                line_data = data_line[0];
                // The raw line is appended before it is decrypted, so sb rebuilds the same text
                // the writer hashed.
                sb.AppendLine(line_data); // for hash calculation (hash includes amount of spaces etc)
                //
                line_data = EncryptionHelper.Decrypt(line_data, EncryptionKey4, 2);
                line_data = EncryptionHelper.Decrypt(line_data, EncryptionKey1, 1);
                cdata.MACAddress = line_data;

                line_data = data_line[1];
                sb.AppendLine(line_data); // for hash calculation (hash includes amount of spaces etc)
                //
                line_data = EncryptionHelper.Decrypt(line_data, EncryptionKey3, 1);
                line_data = EncryptionHelper.Decrypt(line_data, EncryptionKey2, 1);
                cdata.CPUId = line_data;

                line_data = data_line[2];
                sb.AppendLine(line_data); // for hash calculation (hash includes amount of spaces etc)
                //
                line_data = EncryptionHelper.Decrypt(line_data, EncryptionKey1, 1);
                line_data = EncryptionHelper.Decrypt(line_data, EncryptionKey2, 1);
                cdata.HDSerial = line_data;

                line_data = data_line[3];
                sb.AppendLine(line_data); // for hash calculation (hash includes amount of spaces etc)
                //
                line_data = EncryptionHelper.Decrypt(line_data, EncryptionKey2, 1);
                line_data = EncryptionHelper.Decrypt(line_data, EncryptionKey3, 1);
                cdata.HDSize = line_data;

                line_data = data_line[4];
                sb.AppendLine(line_data); // for hash calculation (hash includes amount of spaces etc)
                //
                line_data = EncryptionHelper.Decrypt(line_data, EncryptionKey3, 1);
                line_data = EncryptionHelper.Decrypt(line_data, EncryptionKey4, 1);
                cdata.ComputerName = line_data;

                line_data = data_line[5];
                sb.AppendLine(line_data); // for hash calculation (hash includes amount of spaces etc)
                //
                line_data = EncryptionHelper.Decrypt(line_data, EncryptionKey3, 1);
                line_data = EncryptionHelper.Decrypt(line_data, EncryptionKey1, 1);
                cdata.CurrentUser = line_data;

                line_data = data_line[6];
                sb.AppendLine(line_data); // for hash calculation (hash includes amount of spaces etc)
                //
                line_data = EncryptionHelper.Decrypt(line_data, EncryptionKey2, 1);
                line_data = EncryptionHelper.Decrypt(line_data, EncryptionKey3, 2);
                cdata.GenerationDateString = line_data;

                // The eighth line is the hash. EncryptionKey4 and then EncryptionKey3 reverse the
                // writer's EncryptionKey3 and then EncryptionKey4.
                line_data = data_line[7];
                // management line is not part of the hash
                //
                line_data = EncryptionHelper.Decrypt(line_data, EncryptionKey4, 1);
                line_data = EncryptionHelper.Decrypt(line_data, EncryptionKey3, 1);

                progress = "Checking site code file hash";
                string hash = EncryptionHelper.Hash(sb.ToString());
                // Any change to one of the seven raw lines, even in whitespace, changes the
                // recomputed hash. The fields already filled into cdata are then discarded by
                // returning null.
                if (hash != line_data)
                {
                    Status = -3; // Wrong file - invalid hash error!!! Possible licensing violation attempt.
                    Message = "Wrong site code file - invalid hash!!! Possible license violation attempt.";
                    return null;
                }

                return cdata;
            }
            catch (Exception e)
            {
                // Unlike the explicit failures above, an exception is also written to the
                // application event log.
                Message = String.Format("Error while {0}: {1}", progress, e.ToString());
                AppEventLogger.LogEvent("CYSATIXLicenseServer", Message, System.Diagnostics.EventLogEntryType.Error);
                return null;
            }
        }


        /// <summary>
        /// client calls this routine and then just lets all the code do the rest.
        /// server's own code uses a different routine (because of web API and GenerationDate verification issues)
        /// </summary>
        /// <returns></returns>
        public bool IsLicenseFileExists()
        {
            // Only checks that ServerLicense.cfg exists in WorkingFolder; its content is not read
            // or verified here. This is the same path DeleteLicense and CreateLicenseReport read.
            string FileName = WorkingFolder + "\\ServerLicense.cfg";
            return File.Exists(FileName);
        }

        /// <summary>
        /// Write server.lic, trial.lic, and authorize.lic files
        /// </summary>
        /// <param name="ldata"></param>
        /// <param name="FileName"></param>
        public void WriteLicenseFile(LicenseData ldata, string FileName)
        {
            // Writes eleven lines: six computer fields, the license number, the description, the
            // options, the connection limit, and then the hash of those ten lines. There is no
            // exception handling here, so I/O and encryption errors reach the caller.
            // ReadLicenseFile must mirror every key pair used below.
            StringBuilder sb = new StringBuilder();
            string data_line = ldata.computerData.MACAddress;
            //
            data_line = EncryptionHelper.Encrypt(data_line, EncryptionKey1, 2);
            data_line = EncryptionHelper.Encrypt(data_line, EncryptionKey1, 2);
            sb.AppendLine(data_line);

            data_line = ldata.computerData.CPUId;
            // encryption
            data_line = EncryptionHelper.Encrypt(data_line, EncryptionKey2, 1);
            data_line = EncryptionHelper.Encrypt(data_line, EncryptionKey4, 1);
            sb.AppendLine(data_line);

            data_line = ldata.computerData.HDSerial;
            // encryption
            data_line = EncryptionHelper.Encrypt(data_line, EncryptionKey2, 1);
            data_line = EncryptionHelper.Encrypt(data_line, EncryptionKey3, 1);
            sb.AppendLine(data_line);

            data_line = ldata.computerData.HDSize;
            // encryption
            data_line = EncryptionHelper.Encrypt(data_line, EncryptionKey3, 1);
            data_line = EncryptionHelper.Encrypt(data_line, EncryptionKey1, 1);
            sb.AppendLine(data_line);

            data_line = ldata.computerData.ComputerName;
            //
            data_line = EncryptionHelper.Encrypt(data_line, EncryptionKey4, 1);
            data_line = EncryptionHelper.Encrypt(data_line, EncryptionKey1, 1);
            sb.AppendLine(data_line);

            data_line = ldata.computerData.GenerationDateString;
            //
            data_line = EncryptionHelper.Encrypt(data_line, EncryptionKey3, 1);
            data_line = EncryptionHelper.Encrypt(data_line, EncryptionKey4, 1);
            sb.AppendLine(data_line);


            // LicenseNumber is stored as plain text but is still part of the hash. It can be read
            // directly, but changing it makes ReadLicenseFile fail with -3.
            data_line = ldata.LicenseNumber;
            // no encryption
            sb.AppendLine(data_line);

            data_line = ldata.LicenseDescription;
            // encryption
            data_line = EncryptionHelper.Encrypt(data_line, EncryptionKey1, 1);
            data_line = EncryptionHelper.Encrypt(data_line, EncryptionKey2, 1);
            sb.AppendLine(data_line);

            data_line = ldata.LicenseOptions;
            // encryption
            data_line = EncryptionHelper.Encrypt(data_line, EncryptionKey3, 1);
            data_line = EncryptionHelper.Encrypt(data_line, EncryptionKey4, 1);
            sb.AppendLine(data_line);

            // The limit is written as a decimal string, and ReadLicenseFile parses it back with
            // Int32.Parse.
            data_line = ldata.MaxConcurrentConnections.ToString();
            // encryption
            data_line = EncryptionHelper.Encrypt(data_line, EncryptionKey1, 1);
            data_line = EncryptionHelper.Encrypt(data_line, EncryptionKey4, 2);
            sb.AppendLine(data_line);

            // The hash covers the ten raw lines above with their newlines. It is then encrypted
            // with EncryptionKey4 twice, first with 1 and then with 2.
            string hash = EncryptionHelper.Hash(sb.ToString());
            // encryption
            hash = EncryptionHelper.Encrypt(hash, EncryptionKey4, 1);
            hash = EncryptionHelper.Encrypt(hash, EncryptionKey4, 2);
            sb.AppendLine(hash);

            // The path is used exactly as passed, and an existing file is replaced by the helper's
            // write.
            string ServerFileName = FileName ;
            FileIOHelper.WriteStringToFile(ServerFileName, sb.ToString());
        }


        /// <summary>
        /// Read server.lic, trial.lic, and authorize.lic files
        /// </summary>
        /// <param name="ldata"></param>
        public LicenseData ReadLicenseFile(string FileName, out int Status, out string Message)
        {
            // Status codes: -1 for a missing or unreadable file, -2 for fewer than eleven lines,
            // -3 for a hash mismatch, and -10 for any exception after the file was read, such as a
            // failed decrypt, a non-numeric limit or bad base64 options. Every failure is logged
            // and returns null.
            Status = 0;
            Message = "";

            // check if file exists
            if (!File.Exists(FileName))
            {
                Status = -1; // file doesn't exist error
                Message = "License file not found: " + FileName;

                AppEventLogger.LogEvent("CYSATIXLicenseServer", Message, System.Diagnostics.EventLogEntryType.Error);
                return null;
            }

            string progress = "";
            try
            {
                progress = "Reading license file " + FileName;
                // Set to -1 just before the read, so the catch can tell a read failure (which
                // keeps -1) from a later parsing failure (which becomes -10).
                Status = -1; // file doesn't exist error
                string FileContents = FileIOHelper.ReadStringFromFile(FileName);

                // Any exception from here on is reported as -10 by the catch.
                Status = 0; // success from here

                LicenseData ldata = new LicenseData();
                string[] data_line = FileContents.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
                // Eleven lines are needed: ten values plus the hash. The trailing newline adds an
                // empty twelfth element, which is ignored.
                if (data_line.Length < 11)
                {
                    Status = -2; // wrong file - invalid format error
                    Message = "Invalid license file - wrong number of data lines";

                    AppEventLogger.LogEvent("CYSATIXLicenseServer", Message, System.Diagnostics.EventLogEntryType.Error);
                    return null;
                }

                string line_data;
                StringBuilder sb = new StringBuilder();

                progress = "Reading license file, parameter 0";
                line_data = data_line[0];
                sb.AppendLine(line_data); // for hash calculation (hash includes amount of spaces etc)
                //
                line_data = EncryptionHelper.Decrypt(line_data, EncryptionKey1, 2);
                line_data = EncryptionHelper.Decrypt(line_data, EncryptionKey1, 2);
                ldata.computerData.MACAddress = line_data;

                progress = "Reading license file, parameter 1";
                line_data = data_line[1];
                sb.AppendLine(line_data); // for hash calculation (hash includes amount of spaces etc)
                //
                line_data = EncryptionHelper.Decrypt(line_data, EncryptionKey4, 1);
                line_data = EncryptionHelper.Decrypt(line_data, EncryptionKey2, 1);
                ldata.computerData.CPUId = line_data;

                progress = "Reading license file, parameter 2";
                line_data = data_line[2];
                sb.AppendLine(line_data); // for hash calculation (hash includes amount of spaces etc)
                //
                line_data = EncryptionHelper.Decrypt(line_data, EncryptionKey3, 1);
                line_data = EncryptionHelper.Decrypt(line_data, EncryptionKey2, 1);
                ldata.computerData.HDSerial = line_data;

                progress = "Reading license file, parameter 3";
                line_data = data_line[3];
                sb.AppendLine(line_data); // for hash calculation (hash includes amount of spaces etc)
                //
                line_data = EncryptionHelper.Decrypt(line_data, EncryptionKey1, 1);
                line_data = EncryptionHelper.Decrypt(line_data, EncryptionKey3, 1);
                ldata.computerData.HDSize = line_data;

                progress = "Reading license file, parameter 4";
                line_data = data_line[4];
                sb.AppendLine(line_data); // for hash calculation (hash includes amount of spaces etc)
                //
                line_data = EncryptionHelper.Decrypt(line_data, EncryptionKey1, 1);
                line_data = EncryptionHelper.Decrypt(line_data, EncryptionKey4, 1);
                ldata.computerData.ComputerName = line_data;

                progress = "Reading license file, parameter 5";
                line_data = data_line[5];
                sb.AppendLine(line_data); // for hash calculation (hash includes amount of spaces etc)
                //
                line_data = EncryptionHelper.Decrypt(line_data, EncryptionKey4, 1);
                line_data = EncryptionHelper.Decrypt(line_data, EncryptionKey3, 1);
                ldata.computerData.GenerationDateString = line_data;


                progress = "Reading license file, parameter 6";
                line_data = data_line[6];
                sb.AppendLine(line_data); // for hash calculation (hash includes amount of spaces etc)
                //
                ldata.LicenseNumber = line_data;


                progress = "Reading license file, parameter 7";
                line_data = data_line[7];
                sb.AppendLine(line_data); // for hash calculation (hash includes amount of spaces etc)
                //
                line_data = EncryptionHelper.Decrypt(line_data, EncryptionKey2, 1);
                line_data = EncryptionHelper.Decrypt(line_data, EncryptionKey1, 1);
                ldata.LicenseDescription = line_data;

				progress = "Reading license file, parameter 8";
                line_data = data_line[8];
                sb.AppendLine(line_data); // for hash calculation (hash includes amount of spaces etc)
                //
                line_data = EncryptionHelper.Decrypt(line_data, EncryptionKey4, 1);
                line_data = EncryptionHelper.Decrypt(line_data, EncryptionKey3, 1);   // SERVER ONLY - LicenseOptions
                ldata.LicenseOptions = line_data;
                //


                progress = "Reading license file, parameter 9";
                line_data = data_line[9];
                sb.AppendLine(line_data); // for hash calculation (hash includes amount of spaces etc)
                //
                line_data = EncryptionHelper.Decrypt(line_data, EncryptionKey4, 2);
                line_data = EncryptionHelper.Decrypt(line_data, EncryptionKey1, 1);
                // Int32.Parse throws on text that is not a whole number, and the catch reports
                // that as -10.
                ldata.MaxConcurrentConnections = Int32.Parse(line_data);

                progress = "Reading license file, parameter 10";
                line_data = data_line[10];
                // don't use this guy for hash calculation
                //
                line_data = EncryptionHelper.Decrypt(line_data, EncryptionKey4, 2);
                line_data = EncryptionHelper.Decrypt(line_data, EncryptionKey4, 1);
                string hash = EncryptionHelper.Hash(sb.ToString());
                if (hash != line_data)
                {
                    Status = -3; // Wrong file - invalid hash error!!! Possible licensing violation attempt.
                    Message = "Wrong license file - invalid hash!!! Possible license violation attempt.";

                    AppEventLogger.LogEvent("CYSATIXLicenseServer", Message, System.Diagnostics.EventLogEntryType.Error);
                    return null;
                }

                // A new concurrent dictionary holds one limit bucket per connection type. Because
                // it starts empty, the TryAdd calls below always succeed.
                ldata.MaxConcurrentConnectionsByType = new ConcurrentDictionary<string, LicenseSettingsStatistics>();

                // GENERAL takes the overall MaxConcurrentConnections and serves connections that
                // name no license set.
                string connName = "GENERAL";

                // name of license set for calculation license - used for connections not supplying license set option
                ldata.MaxConcurrentConnectionsByType.TryAdd(connName, new LicenseSettingsStatistics()
                {
                    MaxConcurrentConnections = ldata.MaxConcurrentConnections,
                    Name = connName
                });

                // Takes the SAFCOM limit from the base64 options. An options string that is not
                // valid base64 throws here and ends the read with -10.
                ldata.MaxSafComConcurrentConnections = GetSafComMaxConcurrency(ldata.LicenseOptions);

                // The SAFCOM bucket exists only when the limit is positive. A limit of 0, or
                // options too short to hold it, leaves GENERAL as the only entry.
                if (ldata.MaxSafComConcurrentConnections > 0)
                {
                    // The chained assignment sets connName to SAFCOM before the initializer runs,
                    // so the dictionary key and the Name property match.
                    ldata.MaxConcurrentConnectionsByType.TryAdd(connName = line_data = "SAFCOM", new LicenseSettingsStatistics()
                    {
                        MaxConcurrentConnections = ldata.MaxSafComConcurrentConnections,
                        Name = connName
                    });
                }

                return ldata;
            }
            catch (Exception e)
            {
                // if error in reading the file - return error
                if (Status == -1)
                {
                    // Read failure: the message carries the step and the exception, and Status
                    // stays -1.
                    Message = String.Format("Error while {0}: {1}", progress, e.ToString());
                    AppEventLogger.LogEvent("CYSATIXLicenseServer", Message, System.Diagnostics.EventLogEntryType.Error);
                    return null;
                }
                else
                {
                    // Any later failure is reported as -10, whichever line or parse step threw;
                    // the progress text names that step.
                    Status = -10;  // file invalid or license violation (different license file)
                    Message = "Error reading server license file data - possible licensing violation attempt: " + progress;
                    Message += "\n";
                    Message += e.ToString();

                    AppEventLogger.LogEvent("CYSATIXLicenseServer", Message, System.Diagnostics.EventLogEntryType.Error);
                    return null;
                }
            }
        }

        /// <summary>
        /// Decrypts the name that comes with the connection (ValidateWalLicense)
        /// to the name that can be used for statistical collection
        /// </summary>
        /// <param name="Name"></param>
        /// <returns></returns>
        public string GetConnectionRealName(string Name)
        {
            // Inverse of GetConnectionEncryptName. Both use EncryptionKey5, so a name round-trips
            // only when both sides hold the same value in that field.
            return PRIDETRAEncryptionHelper.Decrypt(Name, EncryptionKey5);
        }

        /// <summary>
        /// Encrypts the connection name
        /// </summary>
        /// <param name="Name"></param>
        /// <returns></returns>
        public string GetConnectionEncryptName(string Name)
        {
            // Produces the form that GetConnectionRealName turns back into the plain name.
            return PRIDETRAEncryptionHelper.Encrypt(Name, EncryptionKey5);
        }

        public int VerifyLicense(LicenseData ldata, out string ErrMsg)
        {
            // Returns the code from VerifyLicenseAndPCData, or -1 when anything throws. The Status
            // and Message from reading the system-directory copy are not checked. If that copy is
            // missing or invalid, ReadSiteCode returns null, the generation date comparison
            // throws, and this catch returns -1.
            int status = 0;
            ErrMsg = "";

            // You should call this routine from application AFTER reading license file. Plus verify license window containing
            // license description and PC data should popup
            string progress = "";
            try
            {

                // Current hardware values are read fresh on every call rather than taken from any
                // file.
                progress = "Getting current computer data";
                // gather current computer data
                ComputerData cdata = GetCurrentComputerData();

                progress = "Reading hidden site code file data";
                // read site code file (hidden)
                int Status; string Message;
                // The same system-directory path that WriteSiteCodeFile writes when
                // CreateHiddenFile is true.
                string HiddenFileName =
                   Environment.SystemDirectory + "\\whasp.dll";


                // Reads the copy with the same layout and keys as the main site code file.
                ComputerData cdataHiddenSiteCode = ReadSiteCode(HiddenFileName, out Status, out Message);

                progress = "Verifying license data";
                // Compare license file data with current computer data.
                status = VerifyLicenseAndPCData(ldata, cdata, cdataHiddenSiteCode, out ErrMsg);

                return status;
            }
            catch (Exception e)
            {
                // The error text names the step that threw and is also written to the event log.
                ErrMsg = String.Format("Error while {0}: {1}", progress, e.ToString());
                AppEventLogger.LogEvent("CYSATIXLicenseServer", ErrMsg, System.Diagnostics.EventLogEntryType.Error);
                return -1;
            }
        }

   
        //-------------------
        // compares site code (current data) with license file data (license file data).
        // This can be used in the following case (1) program first time was started to create site code file
        // (2) user forgot to order license and sent site code file to vendor
        // (3) vendor sent back license file. User placed license file to the program's directory.
        // Program call this routine to check if license file data match new site code file data.
        // Return:
        // 0 = OK
        // -1 = MAC address mismatch error
        // -2 = HD Serial mismatch error
        // -3 = CPU Id mismatch error
        // -10+ or -1 = format errors - missing license data in the file. License file can be altered.
        // -10+ = product was installed before with hidden file, but hidden file not found now
        // -20+ = license nonconformity
        public int VerifyLicenseAndPCData(LicenseData ldata, ComputerData cdata, ComputerData cdataHiddenSiteCode, out string ErrMsg)
        {
            // Checks run in a fixed order and stop at the first mismatch: MAC gives -1, disk
            // serial -2, disk size -2 (Code=3 in the message), CPU -3, and generation date -11. A
            // license field equal to ANY skips that comparison. For example, a license with MAC
            // set to ANY and matching disk and CPU values passes the MAC check on any network
            // card. cdataHiddenSiteCode must not be null.
            int status = 0;
            ErrMsg = "";

            // Exact string comparison, so case or formatting differences between SysInfoHelper
            // output and the license count as a mismatch.
            if (cdata.MACAddress != ldata.computerData.MACAddress && ldata.computerData.MACAddress != "ANY")
            {
                status = -1;
                ErrMsg = "Computer-locked Server License does not match computer data (Code=1)";
                return status;
            }

            // Disk serial and disk size both return -2; only the Code number in ErrMsg tells them
            // apart.
            if (cdata.HDSerial != ldata.computerData.HDSerial && ldata.computerData.HDSerial != "ANY")
            {
                status = -2;
                ErrMsg = "Computer-locked Server License does not match computer data (Code=2)";
                return status;
            }

            if (cdata.HDSize != ldata.computerData.HDSize && ldata.computerData.HDSize != "ANY")
            {
                status = -2;
                ErrMsg = "Computer-locked Server License does not match computer data (Code=3)";
                return status;
            }

            // The CPU check comes last among the hardware checks, so a CPU mismatch is reported
            // only when MAC and disk already match.
            if (cdata.CPUId != ldata.computerData.CPUId && ldata.computerData.CPUId != "ANY")
            {
                status = -3;
                ErrMsg = "Computer-locked Server License does not match computer data (Code=4)";
                return status;
            }


            // check install date if status OK
            if (status == 0)
            {
                // check hidden file data (if product was installed either with email or usb mode)
                // (hidden file data is more instable)
                // if product wasn't installed previously - skip this
                // if product was installed but hidden file wasn't created - installation failure
                if (cdataHiddenSiteCode.GenerationDateString != ldata.computerData.GenerationDateString)
                {
                    // Generation dates are compared as strings and have no ANY wildcard. A site
                    // code regenerated on a different day changes the system-directory copy and
                    // fails here, even on the same hardware, until a license is issued for the new
                    // site code.
                    status = -11;
                    ErrMsg = "Computer-locked Server License components are not matching (Code=11). License was deleted or not generated properly.";
                    return status;
                }
            }
            else
            {
                // Message for the branch taken when status is not 0 at this point.
                status = -10;
                ErrMsg = "Computer-locked Server License components are absent (Code=10). License was deleted or not generated properly.";
                return status;
            }
            // Reached only when all checks passed, so the value is 0.
            return status;
        }

        /// <summary>
        /// Deletes license files (license, hidden, and deletion report file)
        /// </summary>
        /// <returns></returns>
        public int DeleteLicense(out string ErrMsg)
        {
            // Writes ServerLicenseDelete.lmd in WorkingFolder with seven lines: the old
            // system-directory copy, the old license file, a fresh site code, the two deletion
            // results, a timestamp, and a hash. ReadDeleteLicenseReport parses this layout. Each
            // status code names the step that threw, and 0 means the report was written.
            int status = 0;
            ErrMsg = "";
            string toup;

            StringBuilder sb = new StringBuilder();
            string data = "";
            try
            {
                // Code -2 covers reading either file before anything is deleted.
                status = -2; // error reading license file or license file doesn't exist - code 11
                data = "reading license component (Code=11)";
                string HiddenFileName =
                       Environment.SystemDirectory + "\\whasp.dll";
                // The whole multi-line file content is encrypted as one value. The report layout
                // relies on each encrypted block taking exactly one line.
                if (File.Exists(HiddenFileName))
                {
                    string cont = FileIOHelper.ReadStringFromFile(HiddenFileName);
                    toup = EncryptionHelper.Encrypt(cont, EncryptionKey1, 2);
                    sb.AppendLine(toup);
                }
                else
                {
                    // An absent file leaves an empty line, so later lines keep their positions.
                    sb.AppendLine("");
                }

                status = -2; // error reading license file or license file doesn't exist - code 12
                // The same license path that IsLicenseFileExists checks.
                String FileName = WorkingFolder + "\\ServerLicense.cfg";
                data = "reading license file " + FileName;
                if (File.Exists(FileName))
                {
                    string cont = FileIOHelper.ReadStringFromFile(FileName);
                    toup = EncryptionHelper.Encrypt(cont, EncryptionKey2, 2);
                    sb.AppendLine(toup);
                }
                else
                {
                    sb.AppendLine("");
                }

                status = -3; // error creating site code - code 13
                data = "Gathering computer information";
                ComputerData cdata = GetCurrentComputerData();

                string TMPFileName = WorkingFolder + "\\tmp.tmp";
                // Writes a fresh site code to tmp.tmp in WorkingFolder, without a system-directory
                // copy, and reads it back below.
                int err = WriteSiteCodeFile(out ErrMsg, false, TMPFileName);
                // Taking the text from the file means the report holds exactly what ReadSiteCode
                // will later parse.
                string cont2 = FileIOHelper.ReadStringFromFile(TMPFileName);
                toup = EncryptionHelper.Encrypt(cont2, EncryptionKey2, 1);
                sb.AppendLine(toup);

                status = -4; // error deleting license file - code 14
                data = "Deleting license components (Code=12)";
                // Deletes the system-directory copy. The report then records the plain path if the
                // file still exists afterwards, or the path with -not exists appended if it is
                // gone.
                File.Delete(HiddenFileName);
                if (System.IO.File.Exists(HiddenFileName))
                {
                    toup = EncryptionHelper.Encrypt(HiddenFileName, EncryptionKey4, 1);
                    sb.AppendLine(toup);
                }
                else
                {
                    toup = EncryptionHelper.Encrypt(HiddenFileName + "-not exists", EncryptionKey4, 1);
                    sb.AppendLine(toup);
                }

                status = -5; // written report file - error deleting license file - code 12
                data = "Deleting license file " + FileName;
                // The license file is deleted only if present. The report records its plain path
                // when it was deleted, and the path with -not exists when it was absent.
                if (File.Exists(FileName))
                {
                    File.Delete(FileName);
                    toup = EncryptionHelper.Encrypt(FileName, EncryptionKey4, 1);
                    sb.AppendLine(toup);
                }
                else
                {
                    toup = EncryptionHelper.Encrypt(FileName + "-not exists", EncryptionKey4, 1);
                    sb.AppendLine(toup);
                }


                // output date time
                toup = DateTime.Now.ToString("yyyyMMdd HH:mm:ss");
                // The timestamp is local time in the form yyyyMMdd HH:mm:ss, encrypted with
                // EncryptionKey1 and 2. ReadDeleteLicenseReport returns it decrypted as
                // ReportDateTime.
                toup = EncryptionHelper.Encrypt(toup, EncryptionKey1, 2);
                sb.AppendLine(toup);

                // The hash covers the six raw lines and is encrypted with EncryptionKey3 and then
                // EncryptionKey4, the same pair the site code uses for its hash line.
                string hash = EncryptionHelper.Hash(sb.ToString());
                hash = EncryptionHelper.Encrypt(hash, EncryptionKey3, 1);
                hash = EncryptionHelper.Encrypt(hash, EncryptionKey4, 1);
                sb.AppendLine(hash);

                // The report goes to a fixed name in WorkingFolder, so each deletion replaces the
                // previous report.
                string ReportDeleteFile = 
                              WorkingFolder + "\\ServerLicenseDelete.lmd";
                status = -6;
                data = "Writing delete confirmation file " + ReportDeleteFile;
                FileIOHelper.WriteStringToFile(ReportDeleteFile, sb.ToString());

                status = 0;

            }
            catch (Exception e)
            {
                // The files may already be deleted when this runs; the status shows how far the
                // method got.
                ErrMsg = "License delete operation failed - error " + data + " : " + e.ToString();
            }
            return status;
        }

        /// <summary>
        /// reads the delete license report file made by DeleteLicense routine on the client PC. 
        /// The report file can be used for support (to make sure the problem was reproduced and what exactly went wrong)
        /// or for server administration purpose (to restore license file for customer in case if license key was used wrongly
        /// and from this perspective needs to be blocked).
        /// </summary>
        /// <param name="FileName"></param>
        /// <returns></returns>
        public int ReadDeleteLicenseReport(string FileName,
                                       out ComputerData HiddenFile_cdata,
                                       out ComputerData Real_cdata,
                                       out LicenseData LicenseFile_ldata,
                                       out string HiddenFileName,
                                       out string LicenseFileName,
                                       out string ReportDateTime,
                                       out string ErrMsg)
        {
            // Unpacks a report written by DeleteLicense. The status codes of the two ReadSiteCode
            // calls and the ReadLicenseFile call are added together, and their messages are joined
            // with newlines. For example, a license read returning -2 and a site code read
            // returning -3 give -5. A hash mismatch replaces that sum with -3. Only when the sum
            // is 0 and the hash matches are the three parts passed to VerifyLicenseAndPCData, and
            // its code is returned.
            int status = 0;
            ErrMsg = "";
            string ErrMsg_Local = "";
            int Local_status = 0;
            HiddenFile_cdata = null;
            Real_cdata = null;
            LicenseFile_ldata = null;
            ReportDateTime = "";
            LicenseFileName = "";
            HiddenFileName = "";

            // check if file exists
            if (!File.Exists(FileName))
            {
                // Returned before the try, so no output parameter is filled beyond its default.
                status = -1;
                ErrMsg = "License report file not found: " + FileName;

                return status;
            }

            string progress = "";
            try
            {
                progress = "Reading license deletion report file " + FileName;
                // Set to -1 during the read, so a failed read reaches the catch with -1.
                status = -1;
                string FileContents = FileIOHelper.ReadStringFromFile(FileName);

                status = 0;

                string[] data_line = FileContents.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);
                // Seven lines are needed; the trailing newline adds an eighth, empty element.
                if (data_line.Length < 7)
                {
                    status = -2; // wrong file - invalid format error
                    ErrMsg = "Invalid license deletion report file - wrong number of data lines";

                    return status;
                }

                string line_data;
                StringBuilder sb = new StringBuilder();

                progress = "Reading license report file, parameter 0 - hidden file contents";
                line_data = data_line[0];
                sb.AppendLine(line_data); // for hash calculation (hash includes amount of spaces etc)
                //
                line_data = EncryptionHelper.Decrypt(line_data, EncryptionKey1, 2);
                // Each embedded file is decrypted, written to tmp.tmp in the application folder,
                // and parsed by its matching reader. All three parts reuse that file, so each
                // write replaces the previous one before it is read.
                FileIOHelper.WriteStringToFile(FileIOHelper.GetCurrentFolderForApplication() + "\\tmp.tmp", line_data);
                HiddenFile_cdata = ReadSiteCode(FileIOHelper.GetCurrentFolderForApplication() + "\\tmp.tmp",
                                                         out Local_status, out ErrMsg_Local);
                // Adds this part's status to the running sum, so several failures can combine into
                // one code.
                status += Local_status;
                ErrMsg += (ErrMsg == "" ? "" : "\n") + ErrMsg_Local;

                progress = "Reading license report file, parameter 1 - license file contents";
                line_data = data_line[1];
                sb.AppendLine(line_data); // for hash calculation (hash includes amount of spaces etc)
                //
                line_data = EncryptionHelper.Decrypt(line_data, EncryptionKey2, 2);
                FileIOHelper.WriteStringToFile(FileIOHelper.GetCurrentFolderForApplication() + "\\tmp.tmp", line_data);
                // ReadLicenseFile also writes its own failures to the event log.
                LicenseFile_ldata = ReadLicenseFile(FileIOHelper.GetCurrentFolderForApplication() + "\\tmp.tmp", out Local_status, out ErrMsg_Local);
                status += Local_status;
                ErrMsg += (ErrMsg == "" ? "" : "\n") + ErrMsg_Local;


                progress = "Reading license report file, parameter 2 - site code file contents";
                line_data = data_line[2];
                sb.AppendLine(line_data); // for hash calculation (hash includes amount of spaces etc)
                //
                line_data = EncryptionHelper.Decrypt(line_data, EncryptionKey2, 1);
                FileIOHelper.WriteStringToFile(FileIOHelper.GetCurrentFolderForApplication() + "\\tmp.tmp", line_data);
                Real_cdata = ReadSiteCode(FileIOHelper.GetCurrentFolderForApplication() + "\\tmp.tmp", out Local_status, out ErrMsg_Local);
                status += Local_status;
                ErrMsg += (ErrMsg == "" ? "" : "\n") + ErrMsg_Local;

                progress = "Reading license report file, parameter 4 - deleted hidden file name";
                line_data = data_line[3];
                sb.AppendLine(line_data); // for hash calculation (hash includes amount of spaces etc)
                //
                line_data = EncryptionHelper.Decrypt(line_data, EncryptionKey4, 1);
                // Holds the path as recorded, with -not exists appended if the file was already
                // gone when deletion was checked.
                HiddenFileName = line_data;
                //
                progress = "Reading license report file, parameter 5 - deleted license file name";
                line_data = data_line[4];
                sb.AppendLine(line_data); // for hash calculation (hash includes amount of spaces etc)
                //
                line_data = EncryptionHelper.Decrypt(line_data, EncryptionKey4, 1);
                LicenseFileName = line_data;

                progress = "Reading license report file, parameter 6 - generation date time";
                line_data = data_line[5];
                sb.AppendLine(line_data); // for hash calculation (hash includes amount of spaces etc)
                //
                line_data = EncryptionHelper.Decrypt(line_data, EncryptionKey1, 2);
                ReportDateTime = line_data;

                progress = "Reading license report file, parameter 7 - hash";
                line_data = data_line[6];
                // The hash is computed over the six raw lines appended above. It is compared with
                // the seventh line after decrypting with EncryptionKey4 and then EncryptionKey3,
                // the reverse of DeleteLicense.
                string hash = EncryptionHelper.Hash(sb.ToString());
                line_data = EncryptionHelper.Decrypt(line_data, EncryptionKey4, 1);
                line_data = EncryptionHelper.Decrypt(line_data, EncryptionKey3, 1);
                if (line_data != hash)
                {
                    status = -3; // Wrong file - invalid hash error!!! Possible licensing violation attempt.
                    ErrMsg = "Wrong file - invalid hash!!! Possible license violation attempt.";

                    return status;
                }

                // A non-zero sum from the embedded reads stops here, so parts that reported an
                // error are not compared.
                if (status != 0) return status;

                // The fresh site code plays the role of the current computer, and the embedded
                // system-directory copy supplies the generation date.
                status = VerifyLicenseAndPCData(LicenseFile_ldata, Real_cdata, HiddenFile_cdata, out ErrMsg);
                return status;
            }
            catch (Exception e)
            {
                // Returns the status set last before the exception, for example -1 when the report
                // itself could not be read.
                ErrMsg = "License report generation failed - error " + progress + " : " + e.ToString();
            }
            return status;
        }

        /// <summary>
        /// create license report file to support in the main installation folder
        /// </summary>
        /// <param name="ErrMsg"></param>
        /// <returns></returns>
        public int CreateLicenseReport(out string ErrMsg)
        {
            // Writes ServerLicenseReport.lmr in WorkingFolder with five lines: the
            // system-directory copy, the license file, a fresh site code, a timestamp, and a hash.
            // It deletes nothing. ReadLicenseReport parses this layout. Unlike the delete report,
            // the hash here is encrypted with EncryptionKey1 and then EncryptionKey2.
            int status = 0;
            ErrMsg = "";
            int Local_status = 0;
            string toup;
            StringBuilder sb = new StringBuilder();
            string progress = "";
            try
            {
                status = -2; // error reading license file or license file doesn't exist - code 11
                progress = "reading license component (Code=11)";
                string HiddenFileName = 
                    Environment.SystemDirectory + "\\whasp.dll";

                // As in DeleteLicense, a missing file becomes an empty line so the five-line
                // layout stays fixed.
                if (File.Exists(HiddenFileName))
                {
                    string cont = FileIOHelper.ReadStringFromFile(HiddenFileName);
                    toup = EncryptionHelper.Encrypt(cont, EncryptionKey1, 2);
                    sb.AppendLine(toup);
                }
                else
                {
                    sb.AppendLine("");
                }

                status = -2; // error reading license file or license file doesn't exist - code 12
                String FileName = WorkingFolder + "\\ServerLicense.cfg";
                progress = "reading license file " + FileName;
                if (File.Exists(FileName))
                {
                    string cont = FileIOHelper.ReadStringFromFile(FileName);
                    toup = EncryptionHelper.Encrypt(cont, EncryptionKey2, 2);
                    sb.AppendLine(toup);
                }
                else
                {
                    sb.AppendLine("");
                }

                status = -3; // error creating site code - code 13
                progress = "Gathering computer information";
                ComputerData cdata = GetCurrentComputerData();

                // tmp.tmp in WorkingFolder is overwritten on each call and left in place
                // afterwards.
                string TMPFileName = WorkingFolder + "\\tmp.tmp";
                Local_status = WriteSiteCodeFile(out ErrMsg, false, TMPFileName);
                string cont2 = FileIOHelper.ReadStringFromFile(TMPFileName);
                toup = EncryptionHelper.Encrypt(cont2, EncryptionKey2, 1);
                sb.AppendLine(toup);


                // output date time
                toup = DateTime.Now.ToString("yyyyMMdd HH:mm:ss");
                toup = EncryptionHelper.Encrypt(toup, EncryptionKey1, 2);
                sb.AppendLine(toup);

                // The hash covers the four raw lines. Its key pair must match the decryption in
                // ReadLicenseReport.
                string hash = EncryptionHelper.Hash(sb.ToString());
                hash = EncryptionHelper.Encrypt(hash, EncryptionKey1, 1);
                hash = EncryptionHelper.Encrypt(hash, EncryptionKey2, 1);
                sb.AppendLine(hash);

                string ReportFile =
                                WorkingFolder + "\\ServerLicenseReport.lmr";
                // The code for a failed write of the report file.
                status = -7;
                progress = "Writing license report file " + ReportFile;
                FileIOHelper.WriteStringToFile(ReportFile, sb.ToString());

                // Success is reported only after the report file is written.
                status = 0;

            }
            catch (Exception e)
            {
                ErrMsg = "License report generation failed - error " + progress + " : " + e.ToString();
            }
            return status;
        }



        /// <summary>
        /// Reads server license report file
        /// </summary>
        /// <param name="cdataHiddenSiteCode"></param>
        /// <param name="Real_cdata"></param>
        /// <param name="ldata"></param>
        /// <param name="ErrMsg"></param>
        /// <returns></returns>
        public int ReadLicenseReport(string FileName,
                                     out ComputerData HiddenFile_cdata,
                                     out ComputerData Real_cdata,
                                     out LicenseData LicenseFile_ldata,
                                     out string ReportDateTime,
                                     out string ErrMsg)
        {
            // Unpacks the five-line report from CreateLicenseReport: three embedded files, a
            // timestamp and a hash. The part statuses are summed, a hash mismatch gives -3, and a
            // zero sum leads to VerifyLicenseAndPCData, the same as in ReadDeleteLicenseReport.
            int status = 0;
            ErrMsg = "";
            HiddenFile_cdata = null;
            string ErrMsg_Local = "";
            int Local_status = 0;
            Real_cdata = null;
            LicenseFile_ldata = null;
            ReportDateTime = "";


            // check if file exists
            if (!File.Exists(FileName))
            {
                status = -1;
                ErrMsg = "License report file not found: " + FileName;

                return status;
            }

            string progress = "";
            try
            {
                progress = "Reading license report file " + FileName;
                // Set to -1 during the read, so a failed read reaches the catch with -1.
                status = -1;
                string FileContents = FileIOHelper.ReadStringFromFile(FileName);

                status = 0;

                // Line positions follow CreateLicenseReport: 0 system-directory copy, 1 license
                // file, 2 site code, 3 timestamp, 4 hash.
                string[] data_line = FileContents.Split(new string[] { Environment.NewLine }, StringSplitOptions.None);

                string line_data;
                StringBuilder sb = new StringBuilder();

                progress = "Reading license report file, parameter 0 - hidden file contents";
                line_data = data_line[0];
                sb.AppendLine(line_data); // for hash calculation (hash includes amount of spaces etc)
                //
                line_data = EncryptionHelper.Decrypt(line_data, EncryptionKey1, 2);
                // The same tmp.tmp in the application folder serves all three embedded parts in
                // turn.
                FileIOHelper.WriteStringToFile(FileIOHelper.GetCurrentFolderForApplication() + "\\tmp.tmp", line_data);
                HiddenFile_cdata = ReadSiteCode(FileIOHelper.GetCurrentFolderForApplication() + "\\tmp.tmp",
                                                         out Local_status, out ErrMsg_Local);
                status += Local_status;
                ErrMsg += (ErrMsg == "" ? "" : "\n") + ErrMsg_Local;

                progress = "Reading license report file, parameter 1 - license file contents";
                line_data = data_line[1];
                sb.AppendLine(line_data); // for hash calculation (hash includes amount of spaces etc)
                //
                line_data = EncryptionHelper.Decrypt(line_data, EncryptionKey2, 2);
                FileIOHelper.WriteStringToFile(FileIOHelper.GetCurrentFolderForApplication() + "\\tmp.tmp", line_data);
                // The license part also yields the per-type connection limits, since
                // ReadLicenseFile builds them on success.
                LicenseFile_ldata = ReadLicenseFile(FileIOHelper.GetCurrentFolderForApplication() + "\\tmp.tmp", out Local_status, out ErrMsg_Local);
                status += Local_status;
                ErrMsg += (ErrMsg == "" ? "" : "\n") + ErrMsg_Local;


                progress = "Reading license report file, parameter 2 - site code file contents";
                line_data = data_line[2];
                sb.AppendLine(line_data); // for hash calculation (hash includes amount of spaces etc)
                //
                line_data = EncryptionHelper.Decrypt(line_data, EncryptionKey2, 1);
                FileIOHelper.WriteStringToFile(FileIOHelper.GetCurrentFolderForApplication() + "\\tmp.tmp", line_data);
                Real_cdata = ReadSiteCode(FileIOHelper.GetCurrentFolderForApplication() + "\\tmp.tmp", out Local_status, out ErrMsg_Local);
                status += Local_status;
                ErrMsg += (ErrMsg == "" ? "" : "\n") + ErrMsg_Local;

                progress = "Reading license report file, parameter 3 - generation date time";
                // The timestamp uses EncryptionKey1 with 2, as written by CreateLicenseReport.
                line_data = data_line[3];
                sb.AppendLine(line_data); // for hash calculation (hash includes amount of spaces etc)
                //
                line_data = EncryptionHelper.Decrypt(line_data, EncryptionKey1, 2);
                ReportDateTime = line_data;

                progress = "Reading license report file, parameter 4 - hash";
                line_data = data_line[4];
                string hash = EncryptionHelper.Hash(sb.ToString());
                // Decrypts with EncryptionKey2 and then EncryptionKey1, reversing
                // CreateLicenseReport.
                line_data = EncryptionHelper.Decrypt(line_data, EncryptionKey2, 1);
                line_data = EncryptionHelper.Decrypt(line_data, EncryptionKey1, 1);
                if (line_data != hash)
                {
                    status = -3; // Wrong file - invalid hash error!!! Possible licensing violation attempt.
                    ErrMsg = "Wrong file - invalid hash!!! Possible license violation attempt.";

                    return status;
                }

                // Any failed embedded part stops here before the comparison.
                if (status != 0) return status;

                status = VerifyLicenseAndPCData(LicenseFile_ldata, Real_cdata, HiddenFile_cdata, out ErrMsg);
                return status;
            }
            catch (Exception e)
            {
                ErrMsg = "License report generation failed - error " + progress + " : " + e.ToString();
            }
            return status;
        }


        /// <summary>
        /// getting needed parameter from license options (66 - SAF com connections)
        /// </summary>
        /// <param name="LicenseOptions"></param>
        /// <returns></returns>
        private int GetSafComMaxConcurrency(string LicenseOptions)
        {
            // Token 66 of the options array holds the two option bytes at positions 132 and 133 in
            // swapped order, read as a hex number. For example, bytes 0x0A then 0x00 give the
            // token 000A, which parses to 10. A missing token gives 0.
            var licenseFileData = GetPlugDataInHexa(LicenseOptions);
            var percentageData = GetLicenseOptionByIndex(licenseFileData, 66);
            if (string.IsNullOrEmpty(percentageData))
            {
                return 0;
            }

            // NumberStyles.HexNumber accepts only hex digits and surrounding whitespace.
            // Int32.Parse throws on any other character, which ends ReadLicenseFile with -10.
            var safComConnectionsCount = Int32.Parse(percentageData, NumberStyles.HexNumber);
            return safComConnectionsCount;
        }

        /// <summary>
        /// parsing license 256 bytes option created by Sentinal LM into 256 strings 2 chars each
        /// </summary>
        /// <param name="hexOptions"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        private string GetLicenseOptionByIndex(string[] hexOptions, int index)
        {
            // An index beyond the array returns an empty string, which the caller treats as a
            // limit of 0. Newlines and spaces are removed because the builder can put a newline at
            // the start of a token.
            if (hexOptions.Length > index)
                return hexOptions[index].Replace(Environment.NewLine, "").Replace(" ", "");

            return string.Empty;
        }

        /// <summary>
        /// converting license 256 bytes option created by Sentinal LM into 256 strings 2 chars each
        /// </summary>
        /// <param name="LicenseOptions"></param>
        /// <returns></returns>
        private string[] GetPlugDataInHexa(string LicenseOptions)
        {
            // Convert.FromBase64String throws on null and on invalid base64 text.
            byte[] licenseFileArrayOfBytes = Convert.FromBase64String(LicenseOptions);

            StringBuilder hexaPlugData = new StringBuilder();

            int headerCount = licenseFileArrayOfBytes.Length;
            int currentCount = 0;
            string currentBytes;
            string previousBytes = "";

            foreach (byte b in licenseFileArrayOfBytes)
            {
                // Each byte becomes two uppercase hex digits; for example, 10 becomes 0A and 255
                // becomes FF.
                currentBytes = b.ToString("X").PadLeft(2, '0');
                // for reporting speedup and reliability purpose - rearrange license options
                // except "plug-in" - plug-in status is parsed separately from the 256 string array
                currentCount++;
                // Bytes are grouped in pairs, with the second byte written first: bytes 0x12 and
                // 0x34 give the token 3412 followed by a space. Only complete pairs produce
                // tokens; a final unpaired byte stays in previousBytes and is never appended.
                if (currentCount % 2 == 0)
                {
                    hexaPlugData.Append(currentBytes);
                    hexaPlugData.Append(previousBytes);
                    hexaPlugData.Append(" ");
                }
                else
                {
                    // The odd-numbered byte of each pair waits here until its partner arrives.
                    previousBytes = currentBytes;
                }
                // add line breaks
                if (currentCount % 12 == 0)
                    hexaPlugData.AppendLine();
            }

            // After every twelfth byte, that is every six tokens, a newline follows the space. The
            // next token after splitting therefore starts with that newline.
            string hexaPlugDataString = hexaPlugData.ToString();

            // Splitting on spaces gives one element per byte pair, plus a final element that is
            // empty or only a newline. For 256 bytes this is 128 tokens and an empty 129th
            // element, so index 66 is always in range.
            string[] hexaPlugDataArray = hexaPlugDataString.Split(new string[] { " " }, StringSplitOptions.None);

            return hexaPlugDataArray;
        }
    }
}
