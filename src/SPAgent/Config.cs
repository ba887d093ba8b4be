/*
 * Default agent settings sit in public fields that callers can overwrite, and printers come from
 * JSON. PrinterConfig.FromJson builds a table of printers, each with its own table of trays, and
 * stores every name, driver and paper source in upper case. GetPrinter and GetTray upper-case the
 * name they are given before looking it up, so "hp" finds a printer stored as "HP".
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace SPAgent
{
    public class Config
    {
        public string serverUri = "http://localhost:5454";
        public string apiUrlPSFile = "http://localhost:5454/psfile";
        public string apiUrlPSComplete = "http://localhost:5454/pscompl";
        public string apiUrlConcat = "http://localhost:5455/concat";
        public string apiUrlGetJobTicket = "http://localhost:5454/jtk";
        public string apiUrlGetDocFileCount = "http://localhost:5454/count";
        public string apiUrlGetDocFile = "http://app.example/output01.pdf";
        public string dbServer = "localhost";
        public string dbDatabase = "spagent";
        public string dbUid = "spagent";
        public string dbPwd = "<db-password>";
        public string fileServer = "iotdev.example";
        public string fileDatabase = "epost";
        public string fileUid = "cassandra";
        public string filePwd = "<file-password>";
        public string devmodeDir = @".\devmode";
        public string outputDir = @"d:\dev\DORBEMEX\print\output";
        public long numWorkers = 8;
        public long fileChunkSize = 5 * 1024 * 1024; //5MB
        public bool testMode = false;
    };

    public class PrinterConfig
    {
        public class Tray
        {
            public string name;
            public string paperSource;
        };

        public class Printer
        {
            public string name;
            public string driver;

            /// <summary>
            /// Gives null when no tray has that name. A null argument throws when ToUpper is
            /// called.
            /// </summary>
            public Tray GetTray(string name)
            {
                name = name.ToUpper();
                if (trays.ContainsKey(name)) return trays[name];
                return null;
            }

            /// <summary>
            /// The keys are upper-cased tray names. Entries added straight to this table with
            /// lower-case keys cannot be found by GetTray.
            /// </summary>
            public Dictionary<string, Tray> trays = new Dictionary<string, Tray>();
        };

        /// <summary>
        /// Gives null for an unknown printer, just as GetTray does for trays.
        /// </summary>
        public Printer GetPrinter(string name)
        {
            name = name.ToUpper();
            if (printers.ContainsKey(name)) return printers[name];
            return null;
        }

        /// <summary>
        /// A missing "printers" or "trays" array throws on Count. A missing name, driver or
        /// paperSource throws on ToUpper.
        /// </summary>
        public static PrinterConfig FromJson(JObject json)
        {
            PrinterConfig printerConfig = new PrinterConfig();

            JArray jarrayPrinters = (JArray)json["printers"];

            for (int i = 0; i < jarrayPrinters.Count; ++i)
            {
                JObject jobjectPrinter = (JObject)jarrayPrinters[i];

                Printer printer = new Printer();
                printer.name = (string)jobjectPrinter["name"];
                printer.name = printer.name.ToUpper();
                printer.driver = (string)jobjectPrinter["driver"];
                printer.driver = printer.driver.ToUpper();

                JArray jarrayTrays = (JArray)jobjectPrinter["trays"];

                for (int j = 0; j < jarrayTrays.Count; ++j)
                {
                    JObject jobjectTray = (JObject)jarrayTrays[j];

                    Tray tray = new Tray();
                    tray.name = (string)jobjectTray["name"];
                    tray.name = tray.name.ToUpper();
                    tray.paperSource = (string)jobjectTray["paperSource"];
                    tray.paperSource = tray.paperSource.ToUpper();

                    // Dictionary.Add throws ArgumentException if two trays of one printer match
                    // after upper-casing, e.g. "Tray1" and "TRAY1".
                    printer.trays.Add(tray.name, tray);
                }

                // Printer names that match after upper-casing throw here in the same way.
                printerConfig.printers.Add(printer.name, printer);
            }

            return printerConfig;
        }

        public Dictionary<string, Printer> printers = new Dictionary<string, Printer>();
    };
}
