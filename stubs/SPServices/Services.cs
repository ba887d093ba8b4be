// Stand-in for two other programs that SPAgent calls: the concat service (apiUrlConcat), which joins a finished
// task's PostScript pieces in FILE_NO order into its OUTPUT_PATH, and the job system (apiUrlPSComplete), which is
// told that a spool is printed. Started from the folder of SPAConfig.json, whose database and port it uses.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using MySql.Data.MySqlClient;
using Nancy;
using Nancy.Hosting.Self;
using Newtonsoft.Json.Linq;

namespace SPServices
{
    /// <summary>
    /// Main hosts this module on the authority of apiUrlConcat until the process is killed; /concat
    /// answers err null after writing the output, E_TASK when the task has no OUTPUT_PATH row and
    /// E_FILE when any listed piece is missing, while /pscompl only logs its query and answers err
    /// null.
    /// </summary>
    public class ServicesModule : NancyModule
    {
        private static JObject config = JObject.Parse(File.ReadAllText("SPAConfig.json"));

        public ServicesModule() : base("/")
        {
            Get["/concat"] = parameters =>
            {
                string task_id = Request.Query["task_id"];
                Console.WriteLine("/concat task_id={0}", task_id);
                return new JObject { { "err", Concat(task_id) } }.ToString();
            };

            Get["/pscompl"] = parameters =>
            {
                Console.WriteLine("PS complete: task_id={0}, job_no={1}, spool_no={2}", (string)Request.Query["task_id"], (string)Request.Query["job_no"], (string)Request.Query["spool_no"]);
                return new JObject { { "err", null } }.ToString();
            };
        }

        private static string Concat(string taskId)
        {
            string outputPath = null;
            List<string> filePaths = new List<string>();
            using (MySqlConnection conn = new MySqlConnection(string.Format("Server={0};Database={1};Uid={2};Pwd={3}", config["dbServer"], config["dbDatabase"], config["dbUid"], config["dbPwd"])))
            {
                conn.Open();
                MySqlCommand cmd = new MySqlCommand("SELECT OUTPUT_PATH FROM TMS_PS_CONCATTASK WHERE TASK_ID=@taskId", conn);
                cmd.Parameters.AddWithValue("@taskId", taskId);
                outputPath = (string)cmd.ExecuteScalar();
                cmd.CommandText = "SELECT FILE_PATH FROM TMS_PS_CONCATTASK_DTL WHERE TASK_ID=@taskId ORDER BY FILE_NO";
                using (MySqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                        filePaths.Add(reader["FILE_PATH"] as string);
                }
            }
            if (outputPath == null)
                return "E_TASK";
            if (filePaths.Exists(path => !File.Exists(path)))
                return "E_FILE";
            Directory.CreateDirectory(Path.GetDirectoryName(outputPath));
            using (FileStream output = File.Create(outputPath))
            {
                foreach (string path in filePaths)
                {
                    using (FileStream input = File.OpenRead(path))
                        input.CopyTo(output);
                }
            }
            return null;
        }

        static void Main(string[] args)
        {
            Uri uri = new Uri((string)config["apiUrlConcat"]);
            using (NancyHost host = new NancyHost(uri, new DefaultNancyBootstrapper(), new HostConfiguration()))
            {
                host.Start();
                Console.WriteLine("Running on " + uri.GetLeftPart(UriPartial.Authority));
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
