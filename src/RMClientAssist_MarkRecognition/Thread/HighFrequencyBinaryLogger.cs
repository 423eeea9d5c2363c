/*
 * Appends raw byte chunks to rolling files under one lock, which the writer, a one-second flush
 * timer and the process-exit handler all share. Log opens the first file on its first call. Bytes
 * then wait in the FileStream buffer until the timer flushes them, the buffer fills, or the file
 * is closed at rollover or exit.
 */
using System;
using System.IO;
using System.Threading;

// 高频二进制日志：字节原样追加到 folder 下以前缀和时间命名的文件，缓冲 bufferSize 字节，
// 下一次写入会超过 maxFileSize 时换新文件；缓冲内容每秒落盘一次，进程退出时落盘并关闭文件
public class HighFrequencyBinaryLogger
{
    private readonly string m_folder;
    private readonly string m_prefix;
    private readonly int m_bufferSize;
    private readonly long m_maxFileSize;
    private readonly object m_lock = new object();
    private readonly Timer m_flushTimer;

    private FileStream m_stream;
    private long m_fileSize;
    private int m_fileIndex;

    public HighFrequencyBinaryLogger(string folder, string prefix, int bufferSize, long maxFileSize)
    {
        m_folder = folder;
        m_prefix = prefix;
        m_bufferSize = bufferSize;
        m_maxFileSize = maxFileSize;
        m_flushTimer = new Timer(_ => Flush(), null, 1000, 1000);
        AppDomain.CurrentDomain.ProcessExit += (sender, e) => Close();
    }

    public void Log(byte[] data)
    {
        lock (m_lock)
        {
            // The m_fileSize > 0 test puts a chunk larger than the cap into a fresh file by
            // itself. Example with cap 100: chunks of 60 and then 40 reach exactly 100 and stay in
            // file 1; a further 20 would make 120 > 100, so file 2 opens.
            if (m_stream == null || (m_fileSize > 0 && m_fileSize + data.Length > m_maxFileSize))
            {
                m_stream?.Dispose();
                m_fileIndex++;
                // The index keeps names apart when two files open within the same second.
                // FileMode.Create replaces any existing file with the same name.
                string name = $"{m_prefix}{DateTime.Now:yyyy-MM-dd HH-mm-ss}_{m_fileIndex}.bin";
                // FileShare.ReadWrite | Delete lets other code read or delete the file while it is
                // still open.
                m_stream = new FileStream(Path.Combine(m_folder, name), FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete, m_bufferSize);
                m_fileSize = 0;
            }
            m_stream.Write(data, 0, data.Length);
            m_fileSize += data.Length;
        }
    }

    private void Flush()
    {
        try
        {
            lock (m_lock)
            {
                m_stream?.Flush();
            }
        }
        catch (Exception ex)
        {
            // Exceptions are caught here because an unhandled one on the timer's thread-pool
            // thread would end the process.
            Debuger.Warning(DebugLogEnum.GAMESERVICE, "日志落盘失败:" + ex.Message);
        }
    }

    private void Close()
    {
        // Disposing the timer stops further flushes, and the lock keeps a flush that is already
        // running from overlapping the dispose. Disposing the stream writes out whatever is still
        // buffered.
        m_flushTimer.Dispose();
        lock (m_lock)
        {
            m_stream?.Dispose();
        }
    }
}
