/*
 * Plain data holders for two kinds of task. A PSTask names a job and spool, its file count and
 * output folder, with a status for the task and one for each piece's file; a ConcatTask lists file
 * paths and one output path.
 */
using System.Collections.Generic;

namespace SPCommon
{
    public class PSTask
    {
        public class DETAIL
        {
            public int pieceNo;
            public string filePath;
            public string status;
        }

        public string taskId;
        public string jobNo;
        public string spoolNo;
        public int fileCount;
        public string outputDir;
        public string status;
        public List<DETAIL> fileStatus;
    }

    public class ConcatTask
    {
        public string taskId;
        public string jobNo;
        public string spoolNo;
        public int fileCount;
        public List<string> filePaths;
        public string outputPath;
    }
}
