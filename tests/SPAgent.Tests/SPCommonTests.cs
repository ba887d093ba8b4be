/*
 * Tests shared SPCommon code against local services: the job ticket parser on SPAData.json,
 * RedisMQ with two connections competing for one list, and CassandraService storing a PDF in
 * chunks and giving it back.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using SPCommon;
using StackExchange.Redis;
using Xunit;

namespace SPAgent.Tests
{
    [Collection("agent")]
    public class SPCommonTests
    {
        [Fact]
        public void MasterSpoolFileOfATicket()
        {
            JobTicket jtk = JobTicket.FromJObject(JObject.Parse(File.ReadAllText("SPAData.json"))["JobTicket"]["data"].ToString());
            JobTicket._FILE mail = jtk.GetMasterSpoolFile("S1");
            Assert.Null(mail.PRINTSTART);
            Assert.Equal(1, Convert.ToInt64(mail.MAILEND));
            Assert.Equal("T1", mail.PAPER.TRAY[0]);
            Assert.Equal(new long[] { 2, 5 }, jtk.GetMasterSpoolFile("S2").PRINTEND);
            Assert.Null(jtk.GetMasterSpoolFile("S3")); // label only
            Assert.Null(jtk.GetMasterSpoolFile("S9")); // not in the ticket
        }

        [Fact]
        public void EachMessageIsHandledOnceByOneOfTheConsumers()
        {
            string name = "SP_MQ_TEST_" + Guid.NewGuid();
            ConcurrentQueue<string> handled = new ConcurrentQueue<string>();
            using (ConnectionMultiplexer a = ConnectionMultiplexer.Connect("localhost"), b = ConnectionMultiplexer.Connect("localhost"))
            {
                // Published before anyone subscribes, the message waits in the list, and the first
                // consumer pops it during CompetingConsumerSubscribe's own first drain.
                RedisMQ.CompetingConsumerPublish(a, name, "left from an earlier run");
                RedisMQ.CompetingConsumerSubscribe<string>(a, name, handled.Enqueue);
                Assert.Equal(1, AgentFixture.WaitFor(() => handled.Count, n => n == 1)); // the one that waited, on subscribing
                RedisMQ.CompetingConsumerSubscribe<string>(b, name, handled.Enqueue);
                RedisMQ.CompetingConsumerPublish(b, name, "new");
                // Once both messages have arrived, the extra 500 ms gives any second handling of
                // the same message time to show up before the check.
                AgentFixture.WaitFor(() => handled.Count, n => n == 2);
                Thread.Sleep(500);
            }
            // Sorted, because the drain loops run on threads of their own and may handle the
            // messages in either order.
            Assert.Equal(new[] { "left from an earlier run", "new" }, handled.OrderBy(m => m));
        }

        [Fact]
        public void PdfPiecesAreStoredInChunksAndComeBackWhole()
        {
            using (CassandraService store = new CassandraService())
            {
                store.connect(new[] { "localhost" }, "cassandra", "cassandra", "test");
                // Pieces 0 and 1 each store the sample with a chunk size of 100.
                store.uploadPdfFile("pdf_sample.pdf", "J-CS", "S1", 0, 100);
                store.uploadPdfFile("pdf_sample.pdf", "J-CS", "S1", 1, 100);
                Assert.Equal(File.ReadAllBytes("pdf_sample.pdf"), store.downloadPdfFile("J-CS", "S1", 0));
                Assert.Equal(2, store.countPdfFiles("J-CS", "S1"));
                // Piece 2 was never uploaded, so it comes back empty rather than failing.
                Assert.Empty(store.downloadPdfFile("J-CS", "S1", 2));
                store.deletePdfFiles("J-CS", "S1");
                Assert.Equal(0, store.countPdfFiles("J-CS", "S1"));
            }
        }
    }
}
