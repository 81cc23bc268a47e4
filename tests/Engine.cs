using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using AlnoVex.ClientRequestsManagement;
using AlnoVex.Common;
using AlnoVex.Helpers;
using JalteRo.ClientRequestsManagement;

namespace LicenseServer.Tests
{
    /// <summary>
    /// A running engine behind the licence check: a ClientRequestsProcessor set up as
    /// LicenseServerFacade.InitializeClientRequestsProcessor leaves it after a valid licence, with
    /// product GENERAL, and Settings.xml beside the program pointing at its working folder.
    /// </summary>
    public sealed class Engine : IDisposable
    {
        public const string AppFolderKey = "<app-folder-key>";
        public readonly ClientRequestsProcessor Processor;
        public readonly string WorkingFolder = NewFolder();

        public Engine(int limit = 2, Action<ALDLMSettings> configure = null)
        {
            var settings = new ALDLMSettings { WorkingFolder = WorkingFolder };
            if (configure != null) configure(settings);
            int status; string errMsg;
            new SettingsManager().SaveSettings(settings, out status, out errMsg);

            Processor = new ClientRequestsProcessor { settings = settings, WorkingFolder = WorkingFolder, license_options = "AAAA" };
            Processor.MaxConcurrentConnections = limit;
            Processor.MaxConcurrentConnectionsByType = new ConcurrentDictionary<string, LicenseSettingsStatistics>();
            Processor.MaxConcurrentConnectionsByType.TryAdd("GENERAL", new LicenseSettingsStatistics { Name = "GENERAL", MaxConcurrentConnections = limit });
            Directory.CreateDirectory(ProductFolder);
            Processor.Start();
            // the worker clears the folder of requests as it starts: ask only after that
            while (Processor.UsageLogRecords == null)
                Thread.Sleep(10);
        }

        public string ProductFolder { get { return Path.Combine(WorkingFolder, "GENERAL"); } }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// The six request lines as ReadClientRequestFromFile reads them, hash over the first four.
        /// </summary>
        public static string[] Request(string computer, string user, DateTime clientTime)
        {
            string[] lines =
            {
                PRIDETRAEncryptionHelper.Encrypt(computer, "<ENCRYPTION_KEY_1>"),
                PRIDETRAEncryptionHelper.Encrypt(user, "<ENCRYPTION_KEY_2>"),
                PRIDETRAEncryptionHelper.Encrypt("app-user", "<ENCRYPTION_KEY_3>"),
                PRIDETRAEncryptionHelper.Encrypt(clientTime.ToString("yyyyMMdd HH:mm:ss"), "<ENCRYPTION_KEY_4>"),
                null,
                PRIDETRAEncryptionHelper.Encrypt("GENERAL", "<ENCRYPTION_KEY_5>"),
            };
            string hashed = string.Join(Environment.NewLine, lines, 0, 4) + Environment.NewLine;
            lines[4] = PRIDETRAEncryptionHelper.Encrypt(PRIDETRAEncryptionHelper.Hash(hashed), "<ENCRYPTION_KEY_6>");
            return lines;
        }

        /// <summary>
        /// Writes name.lrq into the product folder as clients do (complete, then renamed) and
        /// returns the lines of the engine's answer name.law.
        /// </summary>
        public string[] Ask(string name, params string[] lines)
        {
            string file = Path.Combine(ProductFolder, name);
            File.WriteAllLines(file + ".tmp", lines);
            File.Move(file + ".tmp", file + ".lrq");
            return WaitForAnswer(file + ".law");
        }

        public static string WaitFor(string file)
        {
            for (int i = 0; i < 500 && !File.Exists(file); i++)
                Thread.Sleep(20);
            return file;
        }

        public static string[] WaitForAnswer(string file)
        {
            string[] answer = File.ReadAllLines(WaitFor(file));
            File.Delete(file);
            return answer;
        }

        /// <summary>
        /// The status code of an answer: its sixth line is the client time followed by the code.
        /// </summary>
        public static int StatusOf(string[] answer)
        {
            return StatusOf(answer[5]);
        }

        public static int StatusOf(string statusLine)
        {
            return int.Parse(PRIDETRAEncryptionHelper.Decrypt(statusLine, "<ENCRYPTION_KEY_5>").Substring(17));
        }

        public void Dispose()
        {
            Processor.Stop();
        }
    }
}
