/*
 * Holds a job ticket that Newtonsoft.Json fills from the JSON keys named like its public fields.
 * The ticket is a list of files, each with a spool number, file type, print and paper settings,
 * mail start and end, and lists of print start and end values. GetMasterSpoolFile picks a spool's
 * file marked MASTER.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SPCommon
{
    public class JobTicket
    {
        public class _PRINT
        {
            public string MACHINENAME;
            public string ITEMSIZE;
            public string DUPLEX;
            public string PRINTCOLORTYPE;
        }

        public class _PAPER
        {
            public List<string> TRAY;
        }

        public class _FILE
        {
            public string SPOOLNO;
            public string FILETYPE; // MASTER or LABEL
            public _PRINT PRINT;
            public _PAPER PAPER;
            public string MAILSTART;
            public string MAILEND;
            public List<long> PRINTSTART;
            public List<long> PRINTEND;
        }

        public class _PRINT_RANGE
        {
            public long s;
            public long e;
        }

        /// <summary>
        /// Starts empty, so a ticket whose JSON has no FILE key still gives GetMasterSpoolFile an
        /// empty list to search.
        /// </summary>
        public List<_FILE> FILE = new List<_FILE>();

        public static JobTicket FromJObject(string json)
        {
            return JsonConvert.DeserializeObject<JobTicket>(json);
        }

        // the spool's master file; null when the spool has only a label file or is not in the ticket
        public _FILE GetMasterSpoolFile(string spool_no)
        {
            // Find returns the first match, so a second master entry for the same spool is never
            // returned, and both comparisons are ordinal and case-sensitive.
            return FILE.Find(f => f.SPOOLNO == spool_no && f.FILETYPE == "MASTER");
        }
    }
}
