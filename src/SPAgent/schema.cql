CREATE TABLE IF NOT EXISTS pdf_files (
    job_no text,
    spool_no text,
    piece_no int,
    chunk_no int,
    data blob,
    PRIMARY KEY ((job_no, spool_no), piece_no, chunk_no)
);
