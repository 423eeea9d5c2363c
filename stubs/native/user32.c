/* Stand-in for user32.dll (Windows only): ShowWindow, with no window to show on Linux.
 * Returns 0, "the window was hidden before", as Windows does for a window it did not show. */
int ShowWindow(void *hwnd, int cmd_show)
{
    (void)hwnd;
    (void)cmd_show;
    return 0;
}
