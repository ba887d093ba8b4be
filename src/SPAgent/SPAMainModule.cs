/*
 * Exposes HTTP endpoints that drive a print job through the SPAgent singleton. The flow begins at
 * /ps, which turns a job ticket's master spool file into page ranges, creates a PS task and makes
 * one file call per page. /psfile then processes one file of a stored task and marks it "E" when
 * processing returns an error code. /res records each finished file's path with status "C"; the
 * report that finds every file complete builds a concat task, marks the task complete and sends
 * the completion call. /psfile and /res need a task id that /ps created, and every handler replies
 * with a JSON string.
 */
using Nancy;
using PdfiumViewer;
using Newtonsoft.Json.Linq;
using RestSharp;
using SPCommon;
using StackExchange.Redis;
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using Newtonsoft.Json;

namespace SPAgent
{
    public class SPAMainModule : NancyModule
    {
        /// <summary>
        /// The "/" base path leaves each route string below unchanged, so "/ps" is served at the
        /// server root.
        /// </summary>
        public SPAMainModule() : base("/")
        {
            // The true flag registers an async route, but the body contains no await, so it runs
            // to completion on the request thread.
            Get["/ps", true] = async (parameters, token) =>
            {
                DateTime startTime = DateTime.Now;
                // A null errCode means success and serializes as JSON null in the reply.
                string errCode = null;
                string debug = null;
                string taskId = null;
                var count = 0;
                string job_no = Request.Query["job_no"];
                string spool_no = Request.Query["spool_no"];
                string outdir = Request.Query["outdir"];
                Console.Out.WriteLine("/ps job_no={0}, spool_no={1}", job_no, spool_no);
                // If either parameter is missing, no task is created and the reply carries a null
                // taskId and a count of 0.
                if (string.IsNullOrEmpty(job_no) || string.IsNullOrEmpty(spool_no)) { 
                    errCode = "E_INVALID_PARAMS";
                }
                else
                {
                    // new job
                    SPAgent agent = SPAgent.getInstance();
                    JobTicket jtk = agent.GetJobTicket(job_no, spool_no);
                    JobTicket._FILE spool_file = jtk.GetMasterSpoolFile(spool_no);
                    // label only or no master
                    if (spool_file == null)
                    {
                        errCode = "E_INVALID_SPOOL_FILE";
                    }
                    else
                    {
                        List<JobTicket._PRINT_RANGE> printRange = new List<JobTicket._PRINT_RANGE>();
                        // With no PRINTSTART list, a single range spans MAILSTART to MAILEND.
                        // Otherwise the entries are paired by index, so PRINTEND needs at least as
                        // many entries as PRINTSTART. For example, starts [1,10] and ends [3,12]
                        // give the ranges 1-3 and 10-12.
                        if (spool_file.PRINTSTART == null)
                        {
                            var r = new JobTicket._PRINT_RANGE();
                            r.s = Convert.ToInt64(spool_file.MAILSTART);
                            r.e = Convert.ToInt64(spool_file.MAILEND);
                            printRange.Add(r);
                        }
                        else
                        {
                            for (var i = 0; i < spool_file.PRINTSTART.Count; ++i)
                            {
                                var r = new JobTicket._PRINT_RANGE();
                                r.s = spool_file.PRINTSTART[i];
                                r.e = spool_file.PRINTEND[i];
                                printRange.Add(r);
                            }
                        }
                        count = agent.GetDocFileCount(job_no, spool_no);
                        // upload doc file to DB.
                        // for test only
                        if (agent.config.testMode)
                        {
                            Console.WriteLine("upload start at " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                            agent.cassandraService.deletePdfFiles(job_no, spool_no);
                            // fn numbers the uploads from 0 across all ranges, in the same order
                            // the dispatch loop below uses for fileNo.
                            var fn = 0;
                            for (var i = 0; i < printRange.Count; ++i)
                            {
                                var r = printRange[i];
                                // Both bounds are inclusive, so a range with s equal to e still
                                // yields one page.
                                for (var j = r.s; j <= r.e; ++ j)
                                {
                                    agent.cassandraService.uploadPdfFile("d:\\dev\\DORBEMEX\\print\\pdf_sample.pdf", job_no, spool_no, fn++, agent.config.fileChunkSize);
                                }
                            }
                            Console.WriteLine("upload end at " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        }
                        // The task must exist before dispatch, because each CallPSFile refers to
                        // it by taskId.
                        PSTask task = agent.CreatePSTask(job_no, spool_no, printRange, outdir);
                        taskId = task.taskId;
                        // fileNo runs on across ranges while j is the page number. The ranges 1-3
                        // and 10-12 become files 0 to 5, mapped to pages 1, 2, 3, 10, 11 and 12.
                        var fileNo = 0;
                        for (var i = 0; i < printRange.Count; ++i)
                        {
                            var r = printRange[i];
                            for (var j = r.s; j <= r.e; j++)
                            {
                                agent.CallPSFile(task.taskId, fileNo++, j);
                            }
                        }
                        // The reported count is the number of file calls made, 6 in the example
                        // above.
                        count = fileNo;
                    }
                }
                JObject res = new JObject();
                res["err"] = errCode;
                res["debug"] = debug;
                res["taskId"] = taskId;
                res["count"] = count;
                // Both timestamps use local server time at one-second precision.
                res["stime"] = startTime.ToString("yyyy-MM-dd HH:mm:ss");
                res["etime"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                return res.ToString();
            };

            Get["/psfile", true] = async (parameters, token) =>
            {
                string task_id = Request.Query["task_id"];
                long file_no = Request.Query["file_no"];
                long piece_no = Request.Query["piece_no"];
                Console.Out.WriteLine("/psfile task_id={0}, file_no={1}", task_id, file_no);
                DateTime startTime = DateTime.Now;
                string debug = null;
                SPAgent agent = SPAgent.getInstance();
                // LoadPSTask returns null for an unknown id, and that case is reported as E_TASK.
                PSTask task = agent.LoadPSTask(task_id);
                string errCode;
                if (task == null)
                {
                    errCode = "E_TASK";
                }
                else
                {
                    // A null result means the file succeeded. Any other value is both returned to
                    // the caller and stored as the file's status detail with state "E".
                    errCode = agent.DoPSFile(task, file_no, piece_no);
                    if (errCode != null)
                    {
                        // set status
                        agent.SetPSTaskFileStatus(task, (int)file_no, errCode, "E");
                    }
                }
                JObject res = new JObject();
                res["err"] = errCode;
                res["debug"] = debug;
                res["stime"] = startTime.ToString("yyyy-MM-dd HH:mm:ss");
                res["etime"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                return res.ToString();
            };

            Get["/res/{job}", true] = async (parameters, token) =>
            {
                DateTime startTime = DateTime.Now;
                string errCode = null;
                string debug = null;
                // check PIECE_STATUS
                string job_base64 = parameters.job;
                string path_base64 = Request.Query["path"];
                // Both the route segment and the path query parameter are base64-encoded UTF-8.
                // Input that is not valid base64 makes Convert.FromBase64String throw a
                // FormatException before any status is touched.
                byte[] job_bin = Convert.FromBase64String(job_base64);
                string job = Encoding.UTF8.GetString(job_bin);
                byte[] path_bin = Convert.FromBase64String(path_base64);
                string path = Encoding.UTF8.GetString(path_bin);
                Console.Out.WriteLine("/res job={0}, path={1}", job, path);
                // The greedy first group takes everything before the last bracketed word that is
                // still followed by a match. For example, "T42[7]" gives task "T42" and file 7.
                // The pattern is not anchored at the end, so trailing text is ignored.
                string pattern = @"^(.+)\[(\w+)\]";
                Regex rx = new Regex(pattern);
                // job format: {taskId}[{file_no}]
                if (!rx.IsMatch(job))
                {
                    errCode = "E_INVALID_JOB";
                }
                else
                {
                    Match match = rx.Match(job);
                    string taskId = match.Groups[1].Value;
                    // \w also matches letters and underscores, so int.Parse succeeds only when the
                    // bracketed word is all digits.
                    int fileNo = int.Parse(match.Groups[2].Value);
                    Console.Out.WriteLine("\t taskId={0}, fileNo={1}", taskId, fileNo);
                    SPAgent agent = SPAgent.getInstance();
                    PSTask task = agent.LoadPSTask(taskId);
                    if (task == null)
                    {
                        errCode = "E_TASK";
                    }
                    else
                    {
                        // set status
                        agent.SetPSTaskFileStatus(task, fileNo, path, "C");
                        // check all complete
                        bool isComplete = agent.GetPSTaskFileStatusAll(task, "C");
                        // The completion check runs after every file report. Only the report that
                        // finds all files at "C" starts concatenation, so a task with a failed "E"
                        // file never reaches this branch.
                        if (isComplete)
                        {
                            // concat
                            task = agent.LoadPSTask(taskId);
                            // The task was reloaded just above so that the concat task is built
                            // from the file statuses and paths written by this request.
                            Console.Out.WriteLine("\t concatenating...");
                            // The new concat task's outputPath becomes the completed task's result
                            // path in the status update below.
                            ConcatTask newTask = agent.CreateConcatTaskFromPSTask(task);
                            JObject concatRes = agent.CallConcat(task.taskId);
                            Console.Out.WriteLine("\t concat result: {0}", concatRes.ToString());
                            // set status
                            agent.SetPSTaskStatus(task, newTask.outputPath, "C"); // complete
                            // call complete
                            agent.CallPSComplete(taskId, task.jobNo, task.spoolNo);
                        }
                    }
                }
                JObject res = new JObject();
                res["err"] = errCode;
                res["debug"] = debug;
                res["stime"] = startTime.ToString("yyyy-MM-dd HH:mm:ss");
                res["etime"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                return res.ToString();
            };

            // A synchronous route that replies with the JobTicket object read from SPAData.json.
            // The query value is only logged.
            Get["/jtk"] = parameters =>
            {
                string job_no = Request.Query["job_no"];
                Console.Out.WriteLine("/jtk job_no={0}", job_no);
                JObject jtk = null;
                // The relative file name resolves against the process working directory. If the
                // file is missing, the route throws instead of returning an err field.
                using (StreamReader r = new StreamReader("SPAData.json"))
                {
                    string json = r.ReadToEnd();
                    JObject data = JObject.Parse(json);
                    jtk = (JObject)data["JobTicket"];
                }
                JObject res = new JObject();
                res["err"] = null;
                res["jtk"] = jtk;
                return res.ToString();
            };

            Get["/count"] = parameters =>
            {
                string job_no = Request.Query["job_no"];
                string spool_no = Request.Query["spool_no"];
                Console.Out.WriteLine("/count job_no={0}, spool_no={1}", job_no, spool_no);
                JObject res = new JObject();
                res["err"] = null;
                // The same fixed count is returned for any job and spool values.
                res["count"] = 30;
                return res.ToString();
            };
        }
    }
}
