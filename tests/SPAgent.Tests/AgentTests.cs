/*
 * Integration tests drive the running agent through its HTTP routes, mostly with fx.Get for JSON
 * answers, and then check what the routes left behind: tasks read back with LoadPSTask, rows read
 * with fx.Scalar, and PostScript files in the spool folder. Work that the agent hands to its
 * message queue finishes after the route has answered, so tests that start such work wait for its
 * results with NewPieces or ErrorPieces before they end. Ticket data comes from SPAData.json and
 * PDF content from pdf_sample.pdf.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using SPCommon;
using Xunit;

namespace SPAgent.Tests
{
    /// <summary>
    /// The "agent" collection shares one AgentFixture with SPCommonTests, so the agent is started
    /// once and xunit runs these tests one after another, never side by side.
    /// </summary>
    [Collection("agent")]
    public class AgentTests
    {
        private readonly AgentFixture fx;
        private readonly SPAgent agent;

        public AgentTests(AgentFixture fx)
        {
            this.fx = fx;
            agent = fx.agent;
        }

        /// <summary>
        /// /res takes its job name and path as base64 of the UTF-8 text, and the escaping keeps the
        /// '/', '+' and '=' of base64 intact inside a URL path or query.
        /// </summary>
        private static string Encoded(string text)
        {
            return Uri.EscapeDataString(Convert.ToBase64String(Encoding.UTF8.GetBytes(text)));
        }

        /// <summary>
        /// Null when the route succeeded, otherwise one of the agent's error codes such as E_TASK.
        /// </summary>
        private string Err(string route)
        {
            return (string)fx.Get(route)["err"];
        }

        [Fact]
        public void StartLoadsBothConfigsAndConnects()
        {
            Assert.Equal("localhost", agent.config.fileServer);
            Assert.Equal("UPPER", agent.printerConfig.GetPrinter("ps01").GetTray("t1").paperSource);
            // An unknown job and spool give a count of 0 rather than an error.
            Assert.Equal(0, agent.GetDocFileCount("no-job", "no-spool"));
        }

        [Fact]
        public void HostServesTheModule()
        {
            // /jtk must pass on the JobTicket object of SPAData.json unchanged, compared as JSON
            // and not as text.
            JObject jtk = JObject.Parse(Encoding.UTF8.GetString(agent.DownloadApi(fx.Url("/jtk?job_no=J1"))));
            Assert.True(JToken.DeepEquals(JObject.Parse(File.ReadAllText("SPAData.json"))["JobTicket"], jtk["jtk"]));
            Assert.Equal(30, (int)fx.Get("/count")["count"]);
            // the job name's base64 holds '/', '+' and '=': it arrives whole, so the task is looked up
            Assert.Equal("E_TASK", Err("/res/" + Encoded("xx???>[10]") + "?path=" + Encoded("/none")));
            // A route the module lacks answers 404, which WebClient raises as a WebException.
            WebException e = Assert.Throws<WebException>(() => new WebClient().DownloadString(fx.Url("/none")));
            Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)e.Response).StatusCode);
        }

        [Fact]
        public void PsMakesTheTaskAndTheMQHandsEachPieceToPsFile()
        {
            string[] before = Directory.GetFiles(AgentFixture.SpoolDir);
            agent.config.testMode = true;
            JObject res = fx.Get("/ps?job_no=J-PS&spool_no=S1");
            agent.config.testMode = false;
            Assert.Null((string)res["err"]);
            Assert.Equal(2, (int)res["count"]);
            Assert.Equal(new[] { 0, 1 }, agent.LoadPSTask((string)res["taskId"]).fileStatus.Select(f => f.pieceNo));
            // The pieces are printed by the queue's consumer after /ps has answered; listing the
            // spool folder beforehand makes only this test's new .ps files count.
            Assert.Equal(2, AgentFixture.NewPieces(before, 2).Length);

            res = fx.Get("/ps?job_no=J-PS&spool_no=S2");
            Assert.Equal(3, (int)res["count"]);
            Assert.Equal(new[] { 1, 2, 5 }, agent.LoadPSTask((string)res["taskId"]).fileStatus.Select(f => f.pieceNo));
            // S2 has no pieces stored: each one reaches /psfile, which stores its error, before the test ends
            Assert.Equal(3, fx.ErrorPieces((string)res["taskId"], 3));
        }

        [Fact]
        public void PsFilePrintsOnePieceAsPostScript()
        {
            // The range 0..0 gives a task with one piece, number 0, and the upload stores
            // pdf_sample.pdf as that piece of J-PSFILE/S1.
            PSTask task = fx.NewTask("J-PSFILE", "S1", 0, 0);
            agent.cassandraService.uploadPdfFile("pdf_sample.pdf", "J-PSFILE", "S1", 0, agent.config.fileChunkSize);
            string[] before = Directory.GetFiles(AgentFixture.SpoolDir);
            Assert.Null(Err("/psfile?task_id=" + task.taskId + "&file_no=0&piece_no=0"));
            string piece = File.ReadAllText(AgentFixture.NewPieces(before, 1)[0]);
            Assert.StartsWith("%!PS", piece);
            Assert.Equal(2, Regex.Matches(piece, "%%Page:").Count);

            // a saved devmode that the printer can't take: the tray's paper source is used instead
            string devmode = Path.Combine(agent.config.devmodeDir, "SPAGENT_PS=T1=A4=N=MONO.bin");
            Directory.CreateDirectory(agent.config.devmodeDir);
            File.WriteAllBytes(devmode, new byte[220]);
            // Console.Out is swapped to capture the agent's log, and the finally block restores it
            // and deletes the devmode, so a failing call cannot leave them to later tests.
            TextWriter stdout = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            try
            {
                Assert.Null(Err("/psfile?task_id=" + task.taskId + "&file_no=0&piece_no=0"));
            }
            finally
            {
                Console.SetOut(stdout);
                File.Delete(devmode);
            }
            Assert.Contains("using PaperSource Upper Tray", log.ToString());
        }

        [Fact]
        public void ResCompletesAndConcatenatesTheTaskAfterTheLastPiece()
        {
            PSTask task = fx.NewTask("J-RES", "S1", 0, 1);
            string[] pieces = { Path.GetTempFileName(), Path.GetTempFileName() };
            File.WriteAllText(pieces[0], "%!PS piece 0\n");
            File.WriteAllText(pieces[1], "%!PS piece 1\n");

            // Piece 1 arrives first: the task stays incomplete (status null) until piece 0 has
            // arrived as well, and only then is it marked C and concatenated.
            Assert.Null(Err("/res/" + Encoded(task.taskId + "[1]") + "?path=" + Encoded(pieces[1])));
            Assert.Null(agent.LoadPSTask(task.taskId).status);
            Assert.Null(Err("/res/" + Encoded(task.taskId + "[0]") + "?path=" + Encoded(pieces[0])));

            Assert.Equal("C", agent.LoadPSTask(task.taskId).status);
            string output = (string)fx.Scalar("SELECT OUTPUT_PATH FROM TMS_PS_PSTASK WHERE TASK_ID=@value", task.taskId);
            Assert.Equal(Path.Combine(agent.config.outputDir, task.taskId + ".ps"), output);
            // Piece 0 comes first even though piece 1 arrived first, because the concatenation
            // follows FILE_NO order.
            Assert.Equal("%!PS piece 0\n%!PS piece 1\n", File.ReadAllText(output));
        }

        [Fact]
        public void ErrorCodes()
        {
            Assert.Equal("E_INVALID_PARAMS", Err("/ps?job_no=J-ERR"));
            // S3 has no master spool file in the ticket, as MasterSpoolFileOfATicket shows.
            Assert.Equal("E_INVALID_SPOOL_FILE", Err("/ps?job_no=J-ERR&spool_no=S3"));
            Assert.Equal("E_TASK", Err("/psfile?task_id=none&file_no=0&piece_no=0"));
            Assert.Equal("E_INVALID_JOB", Err("/res/" + Encoded("no file number") + "?path=" + Encoded("/none")));

            PSTask tray = fx.NewTask("J-ERR", "S4", 0, 0);
            Assert.Equal("E_INVALID_TRAY", Err("/psfile?task_id=" + tray.taskId + "&file_no=0&piece_no=0"));
            // A failing /psfile also marks the piece E in the task, which is what ErrorPieces
            // counts.
            Assert.Equal("E", agent.LoadPSTask(tray.taskId).fileStatus[0].status);
            PSTask empty = fx.NewTask("J-ERR", "S1", 7, 7);
            // Nothing is stored for piece 7 of J-ERR/S1.
            Assert.Equal("E_EMPTY_DOCUMENT", Err("/psfile?task_id=" + empty.taskId + "&file_no=0&piece_no=7"));
            Assert.Equal("E", agent.LoadPSTask(empty.taskId).fileStatus[0].status);
        }

        [Fact]
        public void CallApiAsyncMakesTheCallWithoutWaitingForIt()
        {
            // The Guid makes the job number unique, so the prefix that ErrorPieces matches finds
            // only this call's tasks.
            string job_no = "J-ASYNC-" + Guid.NewGuid();
            agent.CallApiAsync(fx.Url("/ps?job_no=" + job_no + "&spool_no=S2"));
            // The test returns only after all three pieces have failed, so no work of the call is
            // left running.
            Assert.Equal(3, fx.ErrorPieces(job_no, 3));
        }
    }
}
