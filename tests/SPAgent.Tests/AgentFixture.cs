using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using SPCommon;
using Xunit;

namespace SPAgent.Tests
{
    [CollectionDefinition("agent")]
    public class AgentCollection : ICollectionFixture<AgentFixture>
    {
    }

    // The agent as Main starts it: Init, then Run on a thread of its own until Enter, then Cleanup.
    public class AgentFixture : IDisposable
    {
        public const string SpoolDir = "/var/spool/spagent/ps"; // the printer's folder, as setup.sh makes its queue
        public readonly SPAgent agent = SPAgent.getInstance();
        private readonly ManualResetEvent enter = new ManualResetEvent(false);
        private readonly Thread run;

        /// <summary>
        /// ReadLine blocks until Dispose sets the event, then returns null as at end of input, so
        /// Run returns.
        /// </summary>
        private class EnterReader : TextReader
        {
            private readonly ManualResetEvent enter;

            public EnterReader(ManualResetEvent enter)
            {
                this.enter = enter;
            }

            public override string ReadLine()
            {
                enter.WaitOne();
                return null;
            }
        }

        public AgentFixture()
        {
            // Relative files such as pdf_sample.pdf and SPAData.json are then found beside the
            // test assembly.
            Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // /ps in test mode uploads from this fixed path, so the sample must be there.
            File.Copy("pdf_sample.pdf", @"d:\dev\DORBEMEX\print\pdf_sample.pdf", true);
            Directory.CreateDirectory(SpoolDir);
            agent.Init();
            Console.SetIn(new EnterReader(enter));
            run = new Thread(agent.Run);
            run.Start();
            // This waits up to 100 × 100 ms, about 10 s, for the host. If it never answers, setup
            // still goes on and the tests fail on their first call.
            for (int i = 0; i < 100 && !Up(); i++)
                Thread.Sleep(100);
        }

        private bool Up()
        {
            try
            {
                Get("/count");
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public string Url(string route)
        {
            return agent.config.serverUri + route;
        }

        public JObject Get(string route)
        {
            return agent.CallApi(Url(route));
        }

        public PSTask NewTask(string job_no, string spool_no, long s, long e)
        {
            return agent.CreatePSTask(job_no, spool_no, new List<JobTicket._PRINT_RANGE> { new JobTicket._PRINT_RANGE { s = s, e = e } }, null);
        }

        public object Scalar(string sql, string value)
        {
            using (MySqlConnection conn = agent.GetDBConnection())
            {
                conn.Open();
                MySqlCommand cmd = new MySqlCommand(sql, conn);
                cmd.Parameters.AddWithValue("@value", value);
                return cmd.ExecuteScalar();
            }
        }

        // the pieces of the tasks whose id starts with `task` that /psfile has ended with an error, once there are `count`.
        // A test waits for the work it starts: xunit unloads the tests' AppDomain at the end, and Mono on arm64 crashes
        // when that stops a thread still at work (SIGSEGV in pthread_exit)
        public int ErrorPieces(string task, int count)
        {
            // LIKE matches `task` as a prefix, and any '%' or '_' in it acts as a wildcard.
            return WaitFor(() => Convert.ToInt32(Scalar("SELECT COUNT(*) FROM TMS_PS_PSTASK_DTL WHERE TASK_ID LIKE CONCAT(@value, '%') AND STATUS='E'", task)), n => n >= count);
        }

        /// <summary>
        /// This polls up to 300 times at 100 ms, about 30 s plus the calls themselves. It returns
        /// the last value even when `done` never holds, so callers assert on the result.
        /// </summary>
        public static T WaitFor<T>(Func<T> value, Func<T, bool> done)
        {
            T result = value();
            for (int i = 0; i < 300 && !done(result); i++)
            {
                Thread.Sleep(100);
                result = value();
            }
            return result;
        }

        // the printed pieces not in `before`, once there are `count` of them
        public static string[] NewPieces(string[] before, int count)
        {
            return WaitFor(() => Directory.GetFiles(SpoolDir, "*.ps").Except(before).ToArray(), pieces => pieces.Length >= count);
        }

        public void Dispose()
        {
            // Run is released and joined before Cleanup, so nothing is cleaned up under a live
            // host.
            enter.Set();
            run.Join();
            agent.Cleanup();
        }
    }
}
