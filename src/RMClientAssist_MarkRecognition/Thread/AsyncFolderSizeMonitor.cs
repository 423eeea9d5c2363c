/*
 * Every 10 seconds, on a thread-pool task, sums the sizes of the files directly in the folder and
 * deletes the oldest by last write time until the total is at or under the limit. A failed check
 * is logged and retried at the next interval. StopMonitoring cancels the pending delay, so the
 * loop ends without waiting out the interval.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

// 后台监视文件夹大小：每隔一段时间检查一次，总大小超过 maxSizeGB 时从最旧的文件开始删除
public class AsyncFolderSizeMonitor
{
    private static readonly TimeSpan CHECK_INTERVAL = TimeSpan.FromSeconds(10);

    private readonly string m_folder;
    private readonly long m_maxSize;
    private CancellationTokenSource m_cancel;

    public AsyncFolderSizeMonitor(string folder, int maxSizeGB)
    {
        m_folder = folder;
        // The multiplication is done in long, so 2 GB gives 2147483648 without int overflow.
        m_maxSize = maxSizeGB * 1024L * 1024L * 1024L;
    }

    public void StartMonitoring()
    {
        m_cancel = new CancellationTokenSource();
        CancellationToken token = m_cancel.Token;
        Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    DeleteOldestFiles();
                }
                catch (Exception ex)
                {
                    Debuger.Warning(DebugLogEnum.GAMESERVICE, "检查文件夹大小失败:" + ex.Message);
                }
                try
                {
                    await Task.Delay(CHECK_INTERVAL, token);
                }
                catch (OperationCanceledException)
                {
                }
            }
        });
    }

    public void StopMonitoring()
    {
        m_cancel?.Cancel();
    }

    private void DeleteOldestFiles()
    {
        // Reads only top-level files. A missing folder throws, and the caller logs it.
        FileInfo[] files = new DirectoryInfo(m_folder).GetFiles().OrderBy(f => f.LastWriteTimeUtc).ToArray();
        long total = files.Sum(f => f.Length);
        foreach (FileInfo file in files)
        {
            // Example: with a 1 GB limit and files of 600, 500 and 300 MB, oldest first, the total
            // of 1400 MB first drops the 600 MB file, leaving 800 MB, and then stops.
            if (total <= m_maxSize)
            {
                break;
            }
            total -= file.Length;
            // If a delete throws, this pass ends and the remaining files wait for the next check.
            file.Delete();
            Debuger.Log(DebugLogEnum.GAMESERVICE, "文件夹超过大小限制，删除:" + file.Name);
        }
    }
}
