/*
 * Stores each PDF piece of a spool as rows of byte chunks keyed by job, spool, piece and chunk
 * number, and reads, counts and deletes those rows again. connect must run first, because it opens
 * the session and prepares the four statements that every other method binds and executes.
 * uploadPdfFile splits a file into chunks numbered from 0, and downloadPdfFile joins a piece's
 * chunks back into one array. countPdfFiles finds a spool's pieces through their chunk 0, and
 * Dispose closes the session and then the cluster.
 */
using System;
using System.IO;
using System.Linq;
using Cassandra;

namespace SPCommon
{
    // PDF pieces of a spool, stored in chunks in the table pdf_files (src/SPAgent/schema.cql)
    public class CassandraService : IDisposable
    {
        private Cluster cluster;
        private ISession session;
        /// <summary>
        /// Prepared once in connect and bound anew on each call, so they stay null until connect
        /// has run.
        /// </summary>
        private PreparedStatement insert, select, count, delete;

        public void connect(string[] contactPoints, string uid, string pwd, string keyspace)
        {
            cluster = Cluster.Builder().AddContactPoints(contactPoints).WithCredentials(uid, pwd).Build();
            session = cluster.Connect(keyspace);
            insert = session.Prepare("INSERT INTO pdf_files (job_no, spool_no, piece_no, chunk_no, data) VALUES (?, ?, ?, ?, ?)");
            select = session.Prepare("SELECT data FROM pdf_files WHERE job_no=? AND spool_no=? AND piece_no=?");
            count = session.Prepare("SELECT COUNT(*) FROM pdf_files WHERE job_no=? AND spool_no=? AND chunk_no=? ALLOW FILTERING");
            delete = session.Prepare("DELETE FROM pdf_files WHERE job_no=? AND spool_no=?");
        }

        public void uploadPdfFile(string path, string job_no, string spool_no, int piece_no, long chunkSize)
        {
            // The whole file is read into memory before any chunk is sent.
            byte[] bytes = File.ReadAllBytes(path);
            int chunk_no = 0;
            // A 2500-byte file with chunkSize 1000 gives chunks 0, 1 and 2 of 1000, 1000 and 500
            // bytes, while an empty file inserts no row at all.
            for (long offset = 0; offset < bytes.Length; offset += chunkSize)
            {
                byte[] chunk = new byte[Math.Min(chunkSize, bytes.Length - offset)];
                Array.Copy(bytes, offset, chunk, 0, chunk.Length);
                session.Execute(insert.Bind(job_no, spool_no, piece_no, chunk_no++, chunk));
            }
        }

        public byte[] downloadPdfFile(string job_no, string spool_no, int piece_no)
        {
            // Joins the data of every returned row in the order the rows come back, and a piece
            // with no rows gives an empty array.
            return session.Execute(select.Bind(job_no, spool_no, piece_no)).SelectMany(row => row.GetValue<byte[]>("data")).ToArray();
        }

        public long countPdfFiles(string job_no, string spool_no)
        {
            // Only chunk 0 is bound, so each piece with at least one chunk counts once and an
            // empty uploaded file counts as none.
            return session.Execute(count.Bind(job_no, spool_no, 0)).First().GetValue<long>("count");
        }

        public void deletePdfFiles(string job_no, string spool_no)
        {
            // Only job and spool are bound, so every piece and chunk of the spool goes at once.
            session.Execute(delete.Bind(job_no, spool_no));
        }

        public void Dispose()
        {
            session.Dispose();
            cluster.Dispose();
        }
    }
}
