/*
 * Runs a print agent that loads JSON settings, connects to a PDF file store and to one local Redis
 * instance per worker, hosts a Nancy HTTP endpoint, and treats each queue message's cmd as a URL
 * to call. Print-split work is recorded in MySQL as a task header plus one detail row per page.
 * DoPSFile fetches one stored PDF piece, resolves the printer and tray through the job ticket and
 * printers.json, applies a saved DEVMODE file and prints it. Init must run before Run and before
 * any data method, because these all use the config, file-store service and Redis connections that
 * Init sets; Cleanup releases them afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Drawing.Printing;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RestSharp;
using Nancy.Hosting.Self;
using StackExchange.Redis;
using PdfiumViewer;
using MySql.Data.MySqlClient;
using SPCommon;

namespace SPAgent
{
    class Program
    {
        /// <summary>
        /// The three calls run in order on the one shared instance; Run blocks until a console line
        /// is read, so Cleanup runs only after that.
        /// </summary>
        static void Main(string[] args)
        {
            SPAgent.getInstance().Init();

            SPAgent.getInstance().Run();

            SPAgent.getInstance().Cleanup();
        }
    }

    /// <summary>
    /// Single shared agent holding the configuration, printer map, file-store service and Redis
    /// connections used by every method below.
    /// </summary>
    public sealed class SPAgent
    {
        /// <summary>
        /// Created eagerly; with the private constructor, getInstance is the only way to reach it.
        /// </summary>
        private static readonly SPAgent instance = new SPAgent();
        /// <summary>
        /// Replaced wholesale by LoadConfig during Init; the empty object only stands until then.
        /// </summary>
        public Config config = new Config();
        public PrinterConfig printerConfig = new PrinterConfig();
        public CassandraService cassandraService;
        /// <summary>
        /// The first of redisConnections, kept separately as the connection used for publishing in
        /// Run and CallPSFile.
        /// </summary>
        private ConnectionMultiplexer redis;
        /// <summary>
        /// One connection per configured worker; Run subscribes each one to the queue.
        /// </summary>
        private List<ConnectionMultiplexer> redisConnections;
        /// <summary>
        /// Queue name shared by every publish and subscribe call, so producers and consumers must
        /// agree on it.
        /// </summary>
        private string MqName = "SP_MQ";

        /// <summary>
        /// Queue payload; HandleMessage reads only cmd, which holds a full URL to call.
        /// </summary>
        public class Message
        {
            public string cmd;
            public string args;
        }

        [DllImport("winspool.Drv", EntryPoint = "DocumentPropertiesW", SetLastError = true, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        static extern int DocumentProperties(IntPtr hwnd, IntPtr hPrinter, [MarshalAs(UnmanagedType.LPWStr)] string pDeviceName, IntPtr pDevModeOutput, IntPtr pDevModeInput, int fMode);

        /// <summary>
        /// Global-memory calls used by SetDevmode to lock, size, unlock and free the DEVMODE handle
        /// obtained from PrinterSettings.
        /// </summary>
        [DllImport("kernel32.dll", ExactSpelling = true)]
        public static extern IntPtr GlobalFree(IntPtr handle);

        [DllImport("kernel32.dll", ExactSpelling = true)]
        public static extern IntPtr GlobalLock(IntPtr handle);

        [DllImport("kernel32.dll", ExactSpelling = true)]
        public static extern IntPtr GlobalUnlock(IntPtr handle);

        [DllImport("kernel32.dll", ExactSpelling = true)]
        public static extern IntPtr GlobalSize(IntPtr handle);

        public static SPAgent getInstance()
        {
            return instance;
        }

        private SPAgent()
        {
        }

        /// <summary>
        /// Config loads first because the file-store login and the worker count come from it.
        /// </summary>
        public void Init()
        {
            LoadConfig();
            Console.WriteLine("Config : " + JsonConvert.SerializeObject(config, Formatting.Indented));

            LoadPrinterConfig();
            Console.WriteLine("PrinterConfig : " + JsonConvert.SerializeObject(printerConfig, Formatting.Indented));

            cassandraService = new CassandraService();
            cassandraService.connect(new[] { config.fileServer }, config.fileUid, config.filePwd, config.fileDatabase);

            // Every connection goes to localhost; with numWorkers of zero the list stays empty and
            // redis stays null.
            redisConnections = new List<ConnectionMultiplexer>();
            for (int i = 0; i < config.numWorkers; i++)
            {
                var conn = ConnectionMultiplexer.Connect("localhost");
                redisConnections.Add(conn);
                if (i == 0) redis = conn;
            }
        }

        /// <summary>
        /// Disposes the file-store service and every Redis connection, then nulls the references.
        /// </summary>
        public void Cleanup()
        {
            cassandraService.Dispose();
            cassandraService = null;

            foreach (ConnectionMultiplexer conn in redisConnections)
            {
                conn.Dispose();
            }
            redisConnections = null;
        }

        /// <summary>
        /// Hosts Nancy at config.serverUri with URL reservations created automatically; the default
        /// bootstrapper picks up the HTTP modules.
        /// </summary>
        public void Run()
        {
            var BASE_URL = config.serverUri;
            var configuration = new HostConfiguration
            {
                UrlReservations = new UrlReservations()
                {
                    CreateAutomatically = true
                }
            };

            using (var host = new NancyHost(new Uri(BASE_URL), new Nancy.DefaultNancyBootstrapper(), configuration))
            {
                host.Start();

                Console.WriteLine("Running on " + BASE_URL);

                // Each worker connection registers HandleMessage as a competing consumer on the
                // same queue.
                foreach (ConnectionMultiplexer conn in redisConnections)
                {
                    RedisMQ.CompetingConsumerSubscribe<Message>(conn, MqName, HandleMessage);
                }

                // The published Message has a null cmd, so whichever worker takes it only logs
                // receipt and skips CallApi.
                Message message = new Message();
                RedisMQ.CompetingConsumerPublish<Message>(redis, MqName, message);

                // Blocks until Enter is pressed; leaving the using block then disposes the host
                // and Run returns.
                Console.ReadLine();
            }
        }

        /// <summary>
        /// Returns null on success, or an error code string naming the first lookup that failed:
        /// job ticket spool file, printer for the machine name, tray on that printer, or an empty
        /// PDF. The DEVMODE file is chosen from the printer driver, tray, item size, duplex and
        /// colour; for example "P1", "T1", "A4", "Y", "BW" gives key "P1=T1=A4=Y=BW", made
        /// file-safe and stored as .bin under devmodeDir.
        /// </summary>
        public string DoPSFile(PSTask task, long file_no, long piece_no)
        {
            string rst = null;

            JobTicket jtk = GetJobTicket(task.jobNo, task.spoolNo);
            JobTicket._FILE file = jtk.GetMasterSpoolFile(task.spoolNo);
            if (file == null)
            {
                rst = "E_INVALID_SPOOL_FILE";
                return rst;
            }

            string machineName = file.PRINT.MACHINENAME;
            // Only the first tray listed for the spool file is used; an empty tray list throws
            // here.
            string tray = file.PAPER.TRAY[0];

            // Each GetPrinter and GetTray lookup is null-checked before the next step dereferences
            // its result.
            if (printerConfig.GetPrinter(machineName) == null)
            {
                rst = "E_INVALID_PRINTER";
                return rst;
            }

            string printerName = printerConfig.GetPrinter(machineName).driver;

            if (printerConfig.GetPrinter(machineName).GetTray(tray) == null)
            {
                rst = "E_INVALID_TRAY";
                return rst;
            }

            string paperSource = printerConfig.GetPrinter(machineName).GetTray(tray).paperSource;

            string file_key = string.Format("{0}={1}={2}={3}={4}", printerName, tray, file.PRINT.ITEMSIZE, file.PRINT.DUPLEX, file.PRINT.PRINTCOLORTYPE);
            string devmode = Path.Combine(config.devmodeDir, Utils.MakeValidFileName(file_key) + ".bin");

            // piece_no picks which stored PDF of the spool is printed; a zero-length result is
            // rejected before PdfiumViewer tries to parse it.
            byte[] bytes = GetDocFile(task.jobNo, task.spoolNo, piece_no);
            if (bytes.Length == 0)
            {
                rst = "E_EMPTY_DOCUMENT";
                return rst;
            }

            Stream pdfStream = new MemoryStream(bytes);

            PrinterSettings printerSettings;
            using (PdfDocument pdfDocument = PdfDocument.Load(pdfStream))
            {
                printerSettings = new PrinterSettings();
                printerSettings.PrinterName = printerName;

                // One PDF page per sheet, printed in AdjustDpi mode.
                PdfPrintMultiplePages multiplePages = new PdfPrintMultiplePages(1, 1, Orientation.Horizontal, 0.0f);
                PdfPrintSettings settings = new PdfPrintSettings(PdfPrintMode.AdjustDpi, multiplePages);
                using (PrintDocument document = pdfDocument.CreatePrintDocument(settings))
                {
                    // Spooler job name is the task id plus the file number, for example "T-1[3]".
                    document.DocumentName = task.taskId + "[" + file_no + "]";
                    document.PrinterSettings.PrinterName = printerName;
                    Console.Out.WriteLine("\t using DEVMODE {0}", devmode);
                    // SetDevmode returns 0 when the saved DEVMODE bytes were copied in and -1 on
                    // any exception, such as a missing file or a file larger than the printer's
                    // DEVMODE.
                    int retDevmode = SetDevmode(document.PrinterSettings, devmode);
                    if (retDevmode != 0)
                    {
                        Console.Out.WriteLine("\t\t !!!! ERROR SetDevmode {0} !!!!", devmode);
                        // Fallback when no DEVMODE applied: any paper source whose uppercased name
                        // contains paperSource is assigned, so paperSource must be uppercase to
                        // match and the last matching source wins.
                        for (int i = 0; i < printerSettings.PaperSources.Count; i++)
                        {
                            if (printerSettings.PaperSources[i].SourceName.ToUpper().Contains(paperSource))
                            {
                                document.DefaultPageSettings.PaperSource = printerSettings.PaperSources[i];
                                Console.Out.WriteLine("\t using PaperSource {0}", printerSettings.PaperSources[i].SourceName);
                            }
                        }
                    }
                    document.Print();
                }
            }

            return rst;
        }

        /// <summary>
        /// Logs the command and calls its URL synchronously; the parsed response is discarded and a
        /// null cmd is skipped.
        /// </summary>
        public void HandleMessage(Message message)
        {
            Console.WriteLine("\tMQ Message Received {0}", message.cmd);

            if (message.cmd != null)
                CallApi(message.cmd);
        }

        /// <summary>
        /// Expects the API body to hold jtk.data; that node's string form is re-parsed by
        /// JobTicket.FromJObject, and a missing key throws.
        /// </summary>
        public JobTicket GetJobTicket(string job_no, string spool_no)
        {
            JObject res = CallApi(string.Format("{0}?job_no={1}&spool_no={2}", config.apiUrlGetJobTicket, job_no, spool_no));
            return JobTicket.FromJObject(res["jtk"]["data"].ToString());
        }

        public int GetDocFileCount(string job_no, string spool_no)
        {
            return (int)cassandraService.countPdfFiles(job_no, spool_no);
        }

        public byte[] GetDocFile(string job_no, string spool_no, long piece_no)
        {
            // piece_no is narrowed to int for the file-store call.
            return cassandraService.downloadPdfFile(job_no, spool_no, (int)piece_no);
        }

        /// <summary>
        /// Does not call the API itself: the URL is queued so that whichever worker takes the
        /// message performs the call through HandleMessage, for example
        /// "…?task_id=T&amp;file_no=0&amp;piece_no=5".
        /// </summary>
        public void CallPSFile(string taskId, long fileNo, long pieceNo)
        {
            Message message = new Message();
            message.cmd = string.Format("{0}?task_id={1}&file_no={2}&piece_no={3}", config.apiUrlPSFile, taskId, fileNo, pieceNo);

            RedisMQ.CompetingConsumerPublish<Message>(redis, MqName, message);
            Console.Out.WriteLine("\tMQ Message Sent: {0}", message.cmd);
        }

        public JObject CallConcat(string taskId)
        {
            return CallApi(string.Format("{0}?task_id={1}", config.apiUrlConcat, taskId));
        }

        public JObject CallPSComplete(string taskId, string job_no, string spool_no)
        {
            return CallApi(string.Format("{0}?task_id={1}&job_no={2}&spool_no={3}", config.apiUrlPSComplete, taskId, job_no, spool_no));
        }

        /// <summary>
        /// Returns a new, unopened connection each time; every caller opens it and disposes it with
        /// using.
        /// </summary>
        public MySqlConnection GetDBConnection()
        {
            return new MySqlConnection(string.Format("Server={0};Database={1};Uid={2};Pwd={3}",
                        config.dbServer, config.dbDatabase, config.dbUid, config.dbPwd));
        }

        /// <summary>
        /// Creates one output file per page in the ranges, inclusive at both ends: ranges 1–3 and
        /// 7–7 give file_count 4. File numbers run from 0 across the ranges in order, so files
        /// 0,1,2,3 map to pages 1,2,3,7 and each page's number is stored as its PIECE_NO.
        /// </summary>
        public PSTask CreatePSTask(string job_no, string spool_no, List<JobTicket._PRINT_RANGE> printRange, string output_dir)
        {
            // get file count to generate
            int file_count = 0;
            for (var range_no = 0; range_no < printRange.Count; range_no++)
            {
                JobTicket._PRINT_RANGE range = printRange[range_no];
                // A range whose end is below its start contributes no files.
                for (long pg = range.s; pg <= range.e; pg++)
                {
                    file_count++;
                }
            }

            PSTask task = new PSTask();
            // The GUID suffix makes the id unique per call even for the same job and spool.
            task.taskId = job_no + "-" + spool_no + "-" + Guid.NewGuid().ToString();
            task.jobNo = job_no;
            task.spoolNo = spool_no;
            task.fileCount = file_count;

            // Clears any header or detail rows already stored under this id before inserting.
            DeletePSTask(task.taskId);
            // The header row goes in first, then one detail row per page on the same open
            // connection.
            using (MySqlConnection conn = GetDBConnection())
            {
                conn.Open();
                MySqlCommand cmd = new MySqlCommand("", conn);
                cmd.CommandText = "INSERT INTO TMS_PS_PSTASK (TASK_ID, JOB_NO, SPOOL_NO, FILE_COUNT, OUTPUT_DIR) VALUES (@taskId, @jobNo, @spoolNo, @fileCount, @outputDir)";
                cmd.Parameters.AddWithValue("@taskId", task.taskId);
                cmd.Parameters.AddWithValue("@jobNo", task.jobNo);
                cmd.Parameters.AddWithValue("@spoolNo", task.spoolNo);
                cmd.Parameters.AddWithValue("@fileCount", task.fileCount);
                cmd.Parameters.AddWithValue("@outputDir", output_dir);
                cmd.ExecuteNonQuery();
                int file_no = 0;
                for (var range_no = 0; range_no < printRange.Count; range_no++)
                {
                    JobTicket._PRINT_RANGE range = printRange[range_no];
                    for (long pg = range.s; pg <= range.e; pg++)
                    {
                        cmd = new MySqlCommand("", conn);
                        cmd.CommandText = "INSERT INTO TMS_PS_PSTASK_DTL (TASK_ID, FILE_NO, PIECE_NO) VALUES (@taskId, @fileNo, @pieceNo)";
                        cmd.Parameters.AddWithValue("@taskId", task.taskId);
                        cmd.Parameters.AddWithValue("@fileNo", file_no++);
                        cmd.Parameters.AddWithValue("@pieceNo", pg);
                        cmd.ExecuteNonQuery();
                    }
                }
            }

            return task;
        }

        /// <summary>
        /// Removes the header and all detail rows for the id; does nothing when none exist.
        /// </summary>
        public void DeletePSTask(string taskId)
        {
            using (MySqlConnection conn = GetDBConnection())
            {
                conn.Open();
                MySqlCommand cmd = new MySqlCommand("", conn);
                cmd.CommandText = "DELETE FROM TMS_PS_PSTASK WHERE TASK_ID=@taskId";
                cmd.Parameters.AddWithValue("@taskId", taskId);
                cmd.ExecuteNonQuery();

                cmd = new MySqlCommand("", conn);
                cmd.CommandText = "DELETE FROM TMS_PS_PSTASK_DTL WHERE TASK_ID=@taskId";
                cmd.Parameters.AddWithValue("@taskId", taskId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns null when no header row exists, and otherwise reads only the first header row.
        /// fileStatus is pre-sized to FILE_COUNT empty entries, then filled from detail rows
        /// indexed by FILE_NO, so each FILE_NO must lie in 0..fileCount-1 or the indexer throws;
        /// pages without a detail row keep default values.
        /// </summary>
        public PSTask LoadPSTask(string taskId)
        {
            PSTask task = null;

            using (MySqlConnection conn = GetDBConnection())
            {
                conn.Open();
                MySqlCommand cmd = new MySqlCommand("", conn);
                cmd.CommandText = "SELECT * FROM TMS_PS_PSTASK WHERE TASK_ID=@taskId";
                cmd.Parameters.AddWithValue("@taskId", taskId);
                MySqlDataReader reader = cmd.ExecuteReader();
                if (!reader.HasRows)
                {
                    // Returning inside the using block still disposes the connection.
                    return null;
                }

                task = new PSTask();
                while (reader.Read())
                {
                    task.taskId = (string)reader["TASK_ID"];
                    task.jobNo = (string)reader["JOB_NO"];
                    task.spoolNo = (string)reader["SPOOL_NO"];
                    // The direct casts expect integer FILE_COUNT and string TASK_ID, JOB_NO and
                    // SPOOL_NO columns, none of them null.
                    task.fileCount = (int)reader["FILE_COUNT"];
                    task.outputDir = reader["OUTPUT_DIR"] == DBNull.Value ? null : (string)reader["OUTPUT_DIR"];
                    task.status = reader["STATUS"] == DBNull.Value ? null : (string)reader["STATUS"];
                    break;
                }
                reader.Close();

                task.fileStatus = new List<PSTask.DETAIL>();
                for (int i = 0; i < task.fileCount; i++)
                {
                    PSTask.DETAIL detail = new PSTask.DETAIL();
                    task.fileStatus.Add(detail);
                }

                cmd = new MySqlCommand("", conn);
                cmd.CommandText = "SELECT * FROM TMS_PS_PSTASK_DTL WHERE TASK_ID=@taskId";
                cmd.Parameters.AddWithValue("@taskId", taskId);
                reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    task.fileStatus[(int)reader["FILE_NO"]].pieceNo = (int)reader["PIECE_NO"];
                    task.fileStatus[(int)reader["FILE_NO"]].filePath = reader["FILE_PATH"] == DBNull.Value ? null : (string)reader["FILE_PATH"];
                    task.fileStatus[(int)reader["FILE_NO"]].status = reader["STATUS"] == DBNull.Value ? null : (string)reader["STATUS"];
                }
                reader.Close();
            }

            return task;
        }

        /// <summary>
        /// Counts detail rows whose status is null or differs from the given one, returning true
        /// only when that count is zero. For example, rows "DONE", "DONE" and null checked against
        /// "DONE" count 1 and give false; a task with no detail rows gives true.
        /// </summary>
        public bool GetPSTaskFileStatusAll(PSTask task, string status)
        {
            bool match_all = true;
            using (MySqlConnection conn = GetDBConnection())
            {
                conn.Open();
                MySqlCommand cmd = new MySqlCommand("", conn);
                cmd.CommandText = "SELECT COUNT(*) AS `COUNT` FROM TMS_PS_PSTASK_DTL WHERE TASK_ID=@taskId AND (STATUS IS NULL || STATUS <> @status)";
                cmd.Parameters.AddWithValue("@taskId", task.taskId);
                cmd.Parameters.AddWithValue("@status", status);
                MySqlDataReader reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    if ((long)reader["COUNT"] > 0)
                        match_all = false;
                }
                reader.Close();
            }

            return match_all;
        }

        /// <summary>
        /// Writes output path and status onto the header row and stamps MODIFY_DATE with the
        /// server's NOW().
        /// </summary>
        public void SetPSTaskStatus(PSTask task, string outputPath, string status)
        {
            using (MySqlConnection conn = GetDBConnection())
            {
                conn.Open();
                MySqlCommand cmd = new MySqlCommand("", conn);
                cmd.CommandText = "UPDATE TMS_PS_PSTASK SET OUTPUT_PATH=@outputPath, STATUS=@status, MODIFY_DATE=NOW() WHERE TASK_ID=@taskId";
                cmd.Parameters.AddWithValue("@taskId", task.taskId);
                cmd.Parameters.AddWithValue("@outputPath", outputPath);
                cmd.Parameters.AddWithValue("@status", status);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Updates only the detail row matching both task id and file number; no match changes
        /// nothing.
        /// </summary>
        public void SetPSTaskFileStatus(PSTask task, int fileNo, string filePath, string status)
        {
            using (MySqlConnection conn = GetDBConnection())
            {
                conn.Open();
                MySqlCommand cmd = new MySqlCommand("", conn);
                cmd.CommandText = "UPDATE TMS_PS_PSTASK_DTL SET FILE_PATH=@filePath, STATUS=@status WHERE TASK_ID=@taskId AND FILE_NO=@fileNo";
                cmd.Parameters.AddWithValue("@taskId", task.taskId);
                cmd.Parameters.AddWithValue("@fileNo", fileNo);
                cmd.Parameters.AddWithValue("@filePath", filePath);
                cmd.Parameters.AddWithValue("@status", status);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Copies the task's identity and its per-file paths in file-number order. Output goes to
        /// taskId.ps under the task's outputDir, or under config.outputDir when that is null or
        /// empty; a task "T" with no outputDir becomes T.ps in config.outputDir.
        /// </summary>
        public ConcatTask CreateConcatTaskFromPSTask(PSTask task)
        {
            ConcatTask concatTask = new ConcatTask();
            concatTask.taskId = task.taskId;
            concatTask.jobNo = task.jobNo;
            concatTask.spoolNo = task.spoolNo;
            concatTask.fileCount = task.fileCount;
            concatTask.filePaths = new List<string>();
            for (int i = 0; i < task.fileStatus.Count; i++)
            {
                concatTask.filePaths.Add(task.fileStatus[i].filePath);
            }
            if (!String.IsNullOrEmpty(task.outputDir))
                concatTask.outputPath = Path.Combine(task.outputDir, task.taskId + ".ps");
            else
                concatTask.outputPath = Path.Combine(config.outputDir, task.taskId + ".ps");

            using (MySqlConnection conn = GetDBConnection())
            {
                conn.Open();
                MySqlCommand cmd = new MySqlCommand("", conn);
                cmd.CommandText = "INSERT INTO TMS_PS_CONCATTASK (TASK_ID, JOB_NO, SPOOL_NO, FILE_COUNT, OUTPUT_PATH) VALUES (@taskId, @jobNo, @spoolNo, @fileCount, @outputPath)";
                cmd.Parameters.AddWithValue("@taskId", concatTask.taskId);
                cmd.Parameters.AddWithValue("@jobNo", concatTask.jobNo);
                cmd.Parameters.AddWithValue("@spoolNo", concatTask.spoolNo);
                cmd.Parameters.AddWithValue("@fileCount", concatTask.fileCount);
                cmd.Parameters.AddWithValue("@outputPath", concatTask.outputPath);
                cmd.ExecuteNonQuery();
                // Uses fileCount as the bound while filePaths was built from fileStatus; for a
                // task from LoadPSTask both equal FILE_COUNT.
                for (int i = 0; i < task.fileCount; i++)
                {
                    cmd = new MySqlCommand("", conn);
                    cmd.CommandText = "INSERT INTO TMS_PS_CONCATTASK_DTL (TASK_ID, FILE_NO, FILE_PATH) VALUES (@taskId, @fileNo, @filePath)";
                    cmd.Parameters.AddWithValue("@taskId", concatTask.taskId);
                    cmd.Parameters.AddWithValue("@fileNo", i);
                    cmd.Parameters.AddWithValue("@filePath", concatTask.filePaths[i]);
                    cmd.ExecuteNonQuery();
                }
            }
            return concatTask;
        }

        /// <summary>
        /// Reads SPAConfig.json relative to the working directory and replaces the whole config
        /// object.
        /// </summary>
        public void LoadConfig()
        {
            using (StreamReader r = new StreamReader("SPAConfig.json"))
            {
                string json = r.ReadToEnd();
                config = JsonConvert.DeserializeObject<Config>(json);
            }
        }

        /// <summary>
        /// Reads printers.json relative to the working directory and rebuilds the printer map from
        /// it.
        /// </summary>
        public void LoadPrinterConfig()
        {
            using (StreamReader r = new StreamReader("printers.json"))
            {
                string json = r.ReadToEnd();
                printerConfig = PrinterConfig.FromJson(JObject.Parse(json));
            }
        }

        /// <summary>
        /// Sends a default RestRequest, a GET, with a one-hour timeout in milliseconds, and parses
        /// the body as a JSON object; an empty or non-object body throws.
        /// </summary>
        public JObject CallApi(string url)
        {
            var client = new RestClient(url);
            client.Timeout = 60 * 60 * 1000; // 1hr timeout
            var request = new RestRequest();
            IRestResponse response = client.Execute(request);
            return JObject.Parse(response.Content); // raw content as string
        }

        /// <summary>
        /// Returns at once; the response is parsed inside the callback and the result is dropped,
        /// so only a parse failure there has any effect.
        /// </summary>
        public void CallApiAsync(string url)
        {
            var client = new RestClient(url);
            client.Timeout = 60 * 60 * 1000; // 1hr timeout
            var request = new RestRequest();
            client.ExecuteAsync(request, response =>
            {
                JObject.Parse(response.Content); // raw content as string
            }
            );
        }
        /// <summary>
        /// Same one-hour GET, returning the body as raw bytes without parsing.
        /// </summary>
        public byte[] DownloadApi(string url)
        {
            var client = new RestClient(url);
            client.Timeout = 60 * 60 * 1000; // 1hr timeout
            var request = new RestRequest();
            return client.DownloadData(request); // raw bytes
        }

        /// <summary>
        /// Sets the DEVMODE structure for a specific printer using a file on disk with the devmode
        /// </summary>
        /// <param name="printerSettings"></param>
        /// <param name="Filename"></param>
        private int SetDevmode(PrinterSettings printerSettings, String Filename)
        {
            // Check if we are defining the print parameters ok.
            try
            {
                // Loads the whole saved DEVMODE file into memory before copying it into the
                // printer's DEVMODE.
                Byte[] DevModeArray;
                FileStream fFile = new FileStream(Filename, FileMode.Open, FileAccess.Read);
                DevModeArray = new Byte[fFile.Length];
                fFile.Read(DevModeArray, 0, DevModeArray.Length);
                fFile.Close();
                fFile.Dispose();
                // Any exception from the copy, including the size check, is caught below and
                // turned into -1.
                SetDevmode(printerSettings, DevModeArray);
            }
            catch (Exception)
            {
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// Sets the printer settings Devmode to that from an ordinary byte array.
        /// This is for use where the DEVMODE structure has been saved as an array of bytes rather
        /// than as an unmanaged memory pointer.
        /// </summary>
        /// <param name="printerSettings"></param>
        /// <param name="DevModeArray"></param>
        private void SetDevmode(PrinterSettings printerSettings, byte[] DevModeArray)
        {
            // Both handles start at zero so the catch block can tell whether a DEVMODE handle was
            // obtained.
            IntPtr hDevmode = IntPtr.Zero;
            IntPtr ptrDevmode = IntPtr.Zero;

            try
            {
                // GetHdevmode hands back a new global-memory copy of the settings' DEVMODE, which
                // this method must free.
                hDevmode = printerSettings.GetHdevmode(printerSettings.DefaultPageSettings);
                ptrDevmode = GlobalLock(hDevmode);
                // A file larger than the handle's block is rejected; a shorter file overwrites
                // only the leading bytes and leaves the rest as the printer set it.
                if (DevModeArray.Length > GlobalSize(hDevmode).ToInt64())
                    throw new ArgumentException("the devmode file is larger than the printer's DEVMODE");

                for (int i = 0; i < DevModeArray.Length; i++)
                {
                    Marshal.WriteByte(ptrDevmode, i, DevModeArray[i]);
                }

                GlobalUnlock(hDevmode);
                // SetHdevmode copies the DEVMODE out of the handle into both the printer and page
                // settings, so the handle can be freed right after.
                printerSettings.SetHdevmode(hDevmode);
                printerSettings.DefaultPageSettings.SetHdevmode(hDevmode);
                GlobalFree(hDevmode);
            }
            catch (Exception)
            {

                // On failure, releases the handle if one was obtained and rethrows, which the file
                // overload turns into -1.
                if (hDevmode != IntPtr.Zero)
                {
                    GlobalUnlock(hDevmode);
                    GlobalFree(hDevmode);
                    hDevmode = IntPtr.Zero;
                }
                throw;
            }
        }
    }
}
