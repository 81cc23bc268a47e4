/*
 * xUnit tests drive a ClientRequestsProcessor through the Engine helper: each test sends request
 * line arrays with Ask and reads the status with StatusOf and the answer fields by decrypting
 * them. They cover the connection limit, invalid requests, test and status probes, slot expiry,
 * the request archive and the hourly usage log. The status codes checked are 0 for granted, 1 for
 * a new client refused at the limit, 2 for a live client over a lowered limit and 3 for an invalid
 * request.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using AlnoVex.ClientRequestsManagement;
using AlnoVex.Helpers;
using Xunit;

namespace LicenseServer.Tests
{
    public class ClientRequestsProcessorTests
    {
        [Fact]
        public void Requests_AreGrantedUpToTheLimit_ThenRejected_ExistingClientsRefreshed()
        {
            using (var engine = new Engine(limit: 2))
            {
                string[] pc1 = Engine.Request("PC1", "user1", DateTime.Now);
                // The first Ask argument names the request; the archive test shows it becomes the
                // .lrq file name.
                string[] answer = engine.Ask("pc1", pc1);
                Assert.Equal(0, Engine.StatusOf(answer));
                // The answer echoes the computer name in field 0 and the user in field 1, each
                // under its own key.
                Assert.Equal("PC1", PRIDETRAEncryptionHelper.Decrypt(answer[0], "<ENCRYPTION_KEY_5>"));
                Assert.Equal("user1", PRIDETRAEncryptionHelper.Decrypt(answer[1], "<ENCRYPTION_KEY_7>"));
                Assert.Equal("AAAA", PRIDETRAEncryptionHelper.Decrypt(answer[7], "<ENCRYPTION_KEY_5>"));

                Assert.Equal(0, Engine.StatusOf(engine.Ask("pc2", Engine.Request("PC2", "user2", DateTime.Now))));
                // With a limit of 2, PC1 and PC2 hold both slots, so PC3 is refused, while a
                // repeat from PC1 refreshes its live connection and still gets 0.
                Assert.Equal(1, Engine.StatusOf(engine.Ask("pc3", Engine.Request("PC3", "user3", DateTime.Now))));
                Assert.Equal(0, Engine.StatusOf(engine.Ask("pc1", pc1)));

                // the limit lowered below the live connections: an existing client is flagged
                engine.Processor.MaxConcurrentConnectionsByType["GENERAL"].MaxConcurrentConnections = 1;
                // Two live connections against a limit of 1 give PC1 code 2, not the 1 used for
                // refused new clients.
                Assert.Equal(2, Engine.StatusOf(engine.Ask("pc1", pc1)));
            }
        }

        [Fact]
        public void InvalidRequests_GetStatus3()
        {
            using (var engine = new Engine())
            {
                string[] wrongHash = Engine.Request("PC1", "user1", DateTime.Now);
                // Field 4 is taken from a request for another computer, so it no longer fits the
                // other fields and the request is refused.
                wrongHash[4] = Engine.Request("PC9", "user1", DateTime.Now)[4];
                Assert.Equal(3, Engine.StatusOf(engine.Ask("hash", wrongHash)));

                // A client clock three days ahead is refused, and field 6 of the answer carries
                // the reason.
                string[] answer = engine.Ask("clock", Engine.Request("PC1", "user1", DateTime.Now.AddDays(3)));
                Assert.Equal(3, Engine.StatusOf(answer));
                Assert.Contains("time is too large", PRIDETRAEncryptionHelper.Decrypt(answer[6], "<ENCRYPTION_KEY_7>"));

                // An empty computer name is refused and echoed back as UNDEFINED.
                answer = engine.Ask("empty", Engine.Request("", "user1", DateTime.Now));
                Assert.Equal(3, Engine.StatusOf(answer));
                Assert.Equal("UNDEFINED", PRIDETRAEncryptionHelper.Decrypt(answer[0], "<ENCRYPTION_KEY_5>"));
            }
        }

        [Fact]
        public void TestAndStatusProbes_AreAnswered()
        {
            using (var engine = new Engine(limit: 2))
            {
                Assert.Equal(0, Engine.StatusOf(engine.Ask("pc1", Engine.Request("PC1", "user1", DateTime.Now))));

                // A request named test holding the single line ping gets only OK back.
                Assert.Equal(new[] { "OK" }, engine.Ask("test", "ping"));

                // Dropping status.lrq into the product folder asks for a report; the test waits
                // for status.law and parses it.
                File.WriteAllText(Path.Combine(engine.ProductFolder, "status.lrq"), "status");
                string law = Engine.WaitFor(Path.Combine(engine.ProductFolder, "status.law"));
                StatusResponse status = engine.Processor.ReadStatusResponseFromFile(law);
                // Only PC1 is connected: one active connection, one distinct user and a recorded
                // peak of 1, against the limit of 2.
                Assert.Equal(2, status.MaxConcurrentConnections);
                Assert.Equal("PC1", status.ActiveClientConnections.Single().ComputerName);
                Assert.Equal(1, status.Statistics_TotalNumberOfDifferentUsers);
                Assert.Equal(1, status.LicenseStatistics.Single().Statistics_MaxConcurrentConnections);
            }
        }

        [Fact]
        public void SilentClient_LosesItsSlot()
        {
            using (var engine = new Engine(limit: 1))
            {
                // With a 1 s lifetime, PC1 holds the only slot and PC2 is refused; after 1.5 s
                // without a refresh, PC1's slot is freed and PC2 gets it.
                engine.Processor.ConnectionLifeTimeoutSec = 1;
                Assert.Equal(0, Engine.StatusOf(engine.Ask("pc1", Engine.Request("PC1", "user1", DateTime.Now))));
                Assert.Equal(1, Engine.StatusOf(engine.Ask("pc2", Engine.Request("PC2", "user2", DateTime.Now))));
                Thread.Sleep(1500);
                Assert.Equal(0, Engine.StatusOf(engine.Ask("pc2", Engine.Request("PC2", "user2", DateTime.Now))));
            }
        }

        [Fact]
        public void Archive_KeepsACopyOfEachRequest()
        {
            using (var engine = new Engine(configure: s => s.StoreRequestsArchive = true))
            {
                string[] request = Engine.Request("PC1", "user1", DateTime.Now);
                engine.Ask("pc1", request);
                // The archived copy repeats the request lines unchanged, under Archive/GENERAL in
                // the working folder.
                Assert.Equal(request, File.ReadAllLines(Path.Combine(engine.WorkingFolder, "Archive", "GENERAL", "pc1.lrq")));
            }
        }

        [Fact]
        public void UsageLog_GetsTheHoursLinePerUser_WhenTheHourTurns()
        {
            using (var engine = new Engine(limit: 1, configure: s => s.StoreUsageLog = true))
            {
                // Two grants for PC1, then PC2 is refused at limit 1.
                engine.Ask("pc1", Engine.Request("PC1", "user1", DateTime.Now));
                engine.Ask("pc1", Engine.Request("PC1", "user1", DateTime.Now));
                engine.Ask("pc2", Engine.Request("PC2", "user2", DateTime.Now));

                DateTime lastHour = DateTime.Now.AddHours(-1);
                // Setting the private UsageLogHour an hour back makes the processor see the hour
                // as turned, so it writes lines for that past hour.
                typeof(ClientRequestsProcessor).GetField("UsageLogHour", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(engine.Processor, lastHour);
                string log = Path.Combine(engine.ProductFolder, "UsageLog.log");
                Engine.WaitFor(log);

                string hour = lastHour.ToString("yyyyMMdd,HH");
                // user1's two granted requests show as 2,2,0 and user2's one refused request as
                // 0,0,1. The lines are sorted so the check does not depend on write order.
                Assert.Equal(new[] { hour + ",user1,PC1,2,2,0", hour + ",user2,PC2,0,0,1" }, File.ReadAllLines(log).OrderBy(l => l));
            }
        }
    }
}
