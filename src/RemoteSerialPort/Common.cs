/*
 * Shared helpers: a table of process executable names, Win32 console calls that disable quick-edit
 * and show or hide the console window, and fire-and-forget HTTP requests through one shared
 * HttpClient that Init must create first.
 */
using System.Management;
using System.Net.Http;
using System.Runtime.InteropServices;

namespace RMClientAssist_MarkRecognition;

public static class Common
{
    public static string[] ProcessPaths;

    static Common()
    {
        // Indexes 0 and 5 are left null; only 1 to 4 name executables.
        ProcessPaths = new string[6];
        ProcessPaths[1] = "RMClientAssist_SerialPort.exe";
        ProcessPaths[2] = "RMClientAssist_MarkRecognition.exe";
        ProcessPaths[3] = "RMClientAssist_RemoteSerialPort.exe";
        ProcessPaths[4] = "RMClientAssist_VideoRecord.exe";
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr GetStdHandle(int nStdHandle);

    [DllImport("kernel32.dll")]
    private static extern bool GetConsoleMode(IntPtr hConsoleHandle, out uint lpMode);

    [DllImport("kernel32.dll")]
    private static extern bool SetConsoleMode(IntPtr hConsoleHandle, uint dwMode);

    public static void DisableEditConsole()
    {
        // -10 is the standard input handle; clearing bit 0x40 turns off quick-edit mode while
        // keeping the other mode bits.
        var hStdin = GetStdHandle(-10);
        GetConsoleMode(hStdin, out var mode);

        mode &= ~0x40u;

        SetConsoleMode(hStdin, mode);
    }

    [DllImport("kernel32.dll", EntryPoint = "GetConsoleWindow")]
    private static extern IntPtr GetConsoleWindow();

    [DllImport("user32.dll")]
    private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    private const int SW_HIDE = 0;
    private const int SW_SHOW = 5;

    public static void ShowWindow(bool show)
    {
        var hwnd = GetConsoleWindow();
        ShowWindow(hwnd, show ? SW_SHOW : SW_HIDE);
    }


    static HttpClient sm_httpClient = null;
    /// <summary>
    /// Must run before HttpGet or HttpPost; without it the shared client is null, and each request
    /// fails inside its task, where the exception is swallowed.
    /// </summary>
    public static void Init()
    {
        sm_httpClient = new HttpClient();
        sm_httpClient.Timeout = TimeSpan.FromSeconds(300);
    }

    public static void HttpGet(string url)
    {
        // Returns at once, and the response body and any exception are discarded, so the caller
        // cannot tell whether the request succeeded; requests time out after 300 seconds.
        Task.Run(async () =>
        {
            try
            {
                var response = await sm_httpClient.GetAsync(url);
                var content = await response.Content.ReadAsStringAsync();
            }
            catch (Exception)
            {
            }
        });
    }


    public static void HttpPost(string url, string json)
    {
        Task.Run(async () =>
        {
            try
            {
                var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
                var response = await sm_httpClient.PostAsync(url, content);
                var responseString = await response.Content.ReadAsStringAsync();
            }
            catch (Exception)
            {
            }
        });
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern uint GetCurrentThreadId();
}
