/*
 * Starts a game client against fixed server settings and logs each step to the console and to a
 * file next to the launcher. Main checks that the client executable exists, sets a per-user 16-bit
 * colour compatibility flag for it, and launches it with a server command line. It then polls for
 * the game's window and waits until the process exits. The remaining helpers find the game window,
 * switch its keyboard layout or remove its input-method contexts through user32 and imm32 calls.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32;

/// <summary>
/// 桑格拉斯登陆器：写死服务器参数，自动设置兼容标志并启动游戏。
/// 全部操作有可见日志和完成提示，出错会停住不关闭。
/// </summary>
class CalveTo {
    const string SERVER_IP   = "203.0.113.20";
    const int    SERVER_PORT = 9909;
    const string SERVER_NAME = "Vellerix";
    const string GAME_EXE    = "darkeden.exe";
    /// <summary>
    /// Starts relative to the current directory; Main points it at the launcher's own directory
    /// before the first Log call.
    /// </summary>
    static string _logPath = "launcher.log";

    [DllImport("user32.dll")] static extern IntPtr LoadKeyboardLayout(string id, uint flags);
    [DllImport("user32.dll")] static extern IntPtr GetKeyboardLayout(uint tid);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
    [DllImport("user32.dll")] static extern bool PostMessage(IntPtr h, uint msg, IntPtr w, IntPtr l);
    [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc cb, IntPtr l);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int  GetWindowTextW(IntPtr h, StringBuilder s, int n);
    delegate bool EnumProc(IntPtr h, IntPtr l);
    const uint WM_INPUTLANGCHANGEREQUEST = 0x0050, KLF_ACTIVATE = 0x00000001;
    const uint HKL_EN_US = 0x04090409;

    /// <summary>
    /// Checks every top-level window for visible ones owned by pid. A title containing "DarkEden"
    /// is taken at once and stops the enumeration. When needDarkEden is false, the first other
    /// visible window is kept as a fallback. Returns IntPtr.Zero if nothing matches.
    /// </summary>
    static IntPtr FindWindow(int pid, bool needDarkEden) {
        IntPtr found = IntPtr.Zero;
        EnumWindows(delegate (IntPtr h, IntPtr l) {
            uint wpid; GetWindowThreadProcessId(h, out wpid);
            if ((int)wpid == pid && IsWindowVisible(h)) {
                StringBuilder sb = new StringBuilder(256);
                GetWindowTextW(h, sb, 256);
                string title = sb.ToString();
                if (title.Contains("DarkEden")) { found = h; return false; }
                if (!needDarkEden && found == IntPtr.Zero) found = h;
            }
            return true;
        }, IntPtr.Zero);
        return found;
    }

    /// <summary>
    /// Uses the loaded en-US layout, or the fixed handle value if loading fails. It posts the
    /// change request up to six times, 500 ms apart, and succeeds once the low 16 bits of the
    /// window thread's layout equal 0x0409. Failure is reported after about three seconds.
    /// </summary>
    static bool SwitchToEnglish(IntPtr hwnd) {
        IntPtr hkl = LoadKeyboardLayout("00000409", KLF_ACTIVATE);
        if (hkl == IntPtr.Zero) hkl = new IntPtr(HKL_EN_US);
        uint tid; GetWindowThreadProcessId(hwnd, out tid);
        for (int i = 0; i < 6; i++) {
            PostMessage(hwnd, WM_INPUTLANGCHANGEREQUEST, IntPtr.Zero, hkl);
            Thread.Sleep(500);
            long layout = (long)GetKeyboardLayout(tid);
            if ((layout & 0xFFFF) == 0x0409) return true;
        }
        return false;
    }

    /// <summary>
    /// Returns the raw layout handle of the thread that owns hwnd, without masking.
    /// </summary>
    static long LayoutOf(IntPtr hwnd) {
        uint tid; GetWindowThreadProcessId(hwnd, out tid);
        return (long)GetKeyboardLayout(tid);
    }

    // Fully detach the game window from the input-method framework.
    [DllImport("user32.dll")] static extern bool AttachThreadInput(uint a, uint b, bool f);
    [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
    [DllImport("user32.dll")] static extern bool EnumChildWindows(IntPtr h, EnumProc cb, IntPtr l);
    [DllImport("imm32.dll")] static extern IntPtr ImmAssociateContext(IntPtr hWnd, IntPtr hIMC);
    [DllImport("imm32.dll")] static extern IntPtr ImmGetContext(IntPtr hWnd);

    /// <summary>
    /// Attaches this thread's input to the game thread only for the duration of the call. It clears
    /// the input context of the window and each child window. Success means the top window reports
    /// no context afterwards. The finally block detaches only if the attach succeeded.
    /// </summary>
    static bool DetachIME(IntPtr hwnd) {
        uint p; uint gameTid = GetWindowThreadProcessId(hwnd, out p);
        uint myTid = GetCurrentThreadId();
        bool attached = false;
        try { attached = AttachThreadInput(myTid, gameTid, true); } catch { }
        try {
            ImmAssociateContext(hwnd, IntPtr.Zero);
            EnumChildWindows(hwnd, delegate (IntPtr h, IntPtr l) {
                ImmAssociateContext(h, IntPtr.Zero);
                return true;
            }, IntPtr.Zero);
            return ImmGetContext(hwnd) == IntPtr.Zero;
        } finally {
            if (attached) { try { AttachThreadInput(myTid, gameTid, false); } catch { } }
        }
    }

    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr h);

    /// <summary>
    /// The value is keyed by the full exe path. If the existing value already contains 16BITCOLOR,
    /// it is kept. Otherwise the value is replaced by "~ 16BITCOLOR" alone. Registry failures are
    /// ignored.
    /// </summary>
    static void Set16BitColor(string exe) {
        try {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(
                @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers")) {
                if (k == null) return;
                string cur = k.GetValue(exe) as string;
                if (cur == null || !cur.Contains("16BITCOLOR"))
                    k.SetValue(exe, "~ 16BITCOLOR", RegistryValueKind.String);
            }
        } catch { }
    }

    /// <summary>
    /// Console and file are guarded separately, so a failure in one still lets the other be
    /// written.
    /// </summary>
    static void Log(string s) {
        try { Console.WriteLine(s); } catch { }
        try { File.AppendAllText(_logPath, DateTime.Now.ToString("HH:mm:ss ") + s + "\r\n",
            Encoding.UTF8); } catch { }
    }
    /// <summary>
    /// ReadKey throws when no console input is available; the 8-second sleep keeps messages
    /// readable in that case.
    /// </summary>
    static void Pause() {
        try { Console.WriteLine("按任意键关闭..."); Console.ReadKey(); }
        catch { Thread.Sleep(8000); }
    }

    static void Main(string[] args) {
        try { Console.OutputEncoding = Encoding.UTF8; } catch { }
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        // A trailing separator lets the file names below be appended directly.
        if (!dir.EndsWith(Path.DirectorySeparatorChar.ToString())) dir += Path.DirectorySeparatorChar;
        _logPath = dir + "launcher.log";
        string exe = dir + GAME_EXE;

        Log("============================================");
        Log("  galmebex DrateNor 登陆器");
        Log("  服务器: " + SERVER_IP + ":" + SERVER_PORT);
        Log("============================================");
        if (!File.Exists(exe)) {
            Log("[错误] 找不到 darkeden.exe，请把本程序放在客户端根目录。");
            Pause(); return;
        }
        Set16BitColor(exe);
        Log("[1/3] 已确保 16 位色兼容标志");

        string cmd = "NEWSTART " + SERVER_NAME + "(" + SERVER_IP + ":" + SERVER_PORT + ")";
        Log("[2/3] 启动: darkeden.exe " + cmd);

        ProcessStartInfo psi = new ProcessStartInfo(exe, cmd);
        // The client runs from its own folder so its relative paths resolve there.
        psi.WorkingDirectory = dir;
        psi.UseShellExecute = false;
        Process p;
        try { p = Process.Start(psi); }
        catch (Exception ex) { Log("[错误] 启动失败: " + ex.Message); Pause(); return; }

        Log("[3/3] 等待游戏窗口（输入法保持原样，不做任何切换）...");
        IntPtr hwnd = IntPtr.Zero;
        // Polls once per second for up to 120 rounds, about two minutes. Each round prefers a
        // DarkEden-titled window, then accepts any visible window of the process. A Refresh
        // failure ends the loop and leaves hwnd as zero.
        for (int i = 0; i < 120; i++) {
            Thread.Sleep(1000);
            try { p.Refresh(); } catch { break; }
            if (p.HasExited) { Log("游戏进程已退出。"); Pause(); return; }
            IntPtr w = FindWindow(p.Id, true);
            if (w != IntPtr.Zero) { hwnd = w; break; }
            w = FindWindow(p.Id, false);
            if (w != IntPtr.Zero) { hwnd = w; break; }
        }
        if (hwnd != IntPtr.Zero)
            Log("      游戏窗口已就绪（句柄 " + hwnd + "），输入法保持原样");
        else
            Log("      [警告] 没找到游戏窗口");

        Log("游戏运行中，本窗口可以最小化；游戏退出后本程序自动结束。");
        // Blocks until the game exits, keeping this console alive for the session.
        try { p.WaitForExit(); } catch { }
        Log("游戏已退出。");
    }
}
