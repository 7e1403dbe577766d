using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

// SYVEZA Inbox — bộ cài dạng web (C#)
//
// File EXE này KHÔNG chứa SYVEZA Inbox. Nó hiện cửa sổ cài đặt bằng WinForms rồi:
// chép chính nó vào %LOCALAPPDATA%\Programs\SYVEZA Inbox, tạo lối tắt, đăng ký gỡ
// cài, mở cửa sổ app riêng của Edge/Chrome tới SYVEZA Inbox. Bản gỡ là cùng EXE
// chạy lại với --go.
// CHỈ tạo tệp trong %LOCALAPPDATA% và trên Desktop/Start Menu của CHÍNH người dùng.

internal static class Ban
{
    public const string SO = "1.0.1";
}

internal static class Program
{
    public const string TEN = "SYVEZA Inbox";
    // Địa chỉ mặc định khi không đọc được dia-chi.txt trong thư mục cài.
    public const string DIA_CHI = "https://inbox.example/web";
    const string KHOA_GO = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SYVEZAInbox";
    [DllImport("user32.dll")]
    static extern bool SetProcessDpiAwarenessContext(IntPtr v);
    [DllImport("user32.dll")]
    static extern bool SetProcessDPIAware();

    static string LocalAppData { get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); } }
    public static string ThuMuc { get { return Path.Combine(Path.Combine(LocalAppData, "Programs"), TEN); } }
    // Dữ liệu người dùng (trình duyệt riêng của SYVEZA Inbox, nhật ký lỗi): tồn tại
    // độc lập với bản cài, để gỡ rồi cài lại vẫn giữ phiên đăng nhập.
    public static string ThuMucDuLieu { get { return Path.Combine(LocalAppData, TEN); } }
    public static string ExeCai { get { return Path.Combine(ThuMuc, "SYVEZA Inbox.exe"); } }
    // Mono trả Programs rỗng: khi đó lối tắt vào thư mục menu của desktop này.
    static string LoiTatStart { get { var d = Environment.GetFolderPath(Environment.SpecialFolder.Programs); return Path.Combine(d == "" ? Path.Combine(LocalAppData, "applications") : d, "SYVEZA Inbox.lnk"); } }
    static string LoiTatDesktop { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "SYVEZA Inbox.lnk"); } }

    [STAThread]
    static int Main(string[] args)
    {
        // Cửa sổ cài đặt nét mà không phụ thuộc manifest: bật nhận biết DPI
        // theo màn hình, không được thì theo hệ thống.
        try
        {
            // -4 is the per-monitor-aware (v2) DPI context handle; if the call fails, the catch
            // falls back to system-wide DPI awareness, so the form is never left blurry.
            SetProcessDpiAwarenessContext((IntPtr)(-4));
        }
        catch
        {
            try { SetProcessDPIAware(); } catch { }
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        try
        {
            // Bản sao tạm của bản gỡ: chờ tiến trình gỡ thoát rồi xoá thư mục.
            var xoaTu = Sau(args, "--xoa-tu");
            // Checked before --go because the temp copy gets --xoa-tu as well as --cho.
            if (xoaTu != null) { XoaSauGo(xoaTu, Sau(args, "--cho")); return 0; }
            if (Co(args, "--go")) return Go();
            if (Co(args, "--cai-im"))  // cài im lặng: bỏ qua hộp thoại, có lối tắt Desktop
            {
                Cai(true);
                return 0;
            }
            // Đã cài mà bản thân chạy chính là bản cài: vào thẳng app, không hỏi lại.
            if (DaCai() && CungDuong(Application.ExecutablePath, ExeCai)) return Mo() ? 0 : 1;
            Application.Run(new CuaSoCai());
            return 0;
        }
        catch (Exception ex)
        {
            GhiLoi(ex);
            MessageBox.Show("SYVEZA Inbox gặp lỗi:\r\n" + ex.Message + "\r\n\r\nChụp màn hình này gửi SYVEZA để được hỗ trợ.", TEN, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 1;
        }
    }

    static bool Co(string[] a, string k) { return Array.IndexOf(a, k) >= 0; }
    /// <summary>
    /// Returns null when the flag is missing or is the last argument.
    /// </summary>
    static string Sau(string[] a, string k) { int i = Array.IndexOf(a, k); return i < 0 || i + 1 >= a.Length ? null : a[i + 1]; }
    static bool CungDuong(string a, string b) { return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase); }

    public static bool DaCai() { return File.Exists(ExeCai); }

    // Chỉ để SYVEZA tra lỗi: ghi cạnh dữ liệu (%LOCALAPPDATA%), không gửi đi đâu.
    public static void GhiLoi(Exception ex)
    {
        try { Directory.CreateDirectory(ThuMucDuLieu); File.AppendAllText(Path.Combine(ThuMucDuLieu, "loi.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  [" + Ban.SO + "] " + ex + "\r\n\r\n"); }
        catch { }
    }

    // ---------------------------------------------------------------- Cài đặt
    public static void Cai(bool desktop)
    {
        Directory.CreateDirectory(ThuMuc);
        var nguon = Application.ExecutablePath;
        // Skipped when reinstalling from the installed exe itself, because a file cannot be copied
        // over itself.
        if (!CungDuong(nguon, ExeCai))
        {
            // Bản cài đang chạy có thể còn bị tiến trình nền đụng vào: thử lại ngắn.
            for (var i = 0; ; i++)
                try { File.Copy(nguon, ExeCai, true); break; }
                catch (IOException) { if (i >= 5) throw; System.Threading.Thread.Sleep(800); }
        }
        TaoLoiTat(LoiTatStart);
        if (desktop) TaoLoiTat(LoiTatDesktop);
        using (var k = Registry.CurrentUser.CreateSubKey(KHOA_GO))
        {
            k.SetValue("DisplayName", TEN);
            k.SetValue("DisplayVersion", Ban.SO);
            k.SetValue("Publisher", "CÔNG TY TNHH PHẦN MỀM MẪU");
            k.SetValue("DisplayIcon", ExeCai + ",0");
            k.SetValue("InstallLocation", ThuMuc);
            // Quoted because the path contains spaces; the --go flag makes the same exe run the
            // uninstall.
            k.SetValue("UninstallString", "\"" + ExeCai + "\" --go");
            k.SetValue("URLInfoAbout", "https://inbox.example");
            k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
            // Size is in KB, at least 1, stored as a DWORD; for example a 300,000-byte exe gives
            // 292.
            k.SetValue("EstimatedSize", (int)Math.Max(1, new FileInfo(ExeCai).Length / 1024), RegistryValueKind.DWord);
            k.SetValue("NoModify", 1, RegistryValueKind.DWord);
            k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
    }

    // Lối tắt trỏ thẳng vào exe bản cài (exe ở một mình trong SYVEZA Inbox\): không
    // cần công cụ bên ngoài, không hiện cửa sổ cmd.
    static void TaoLoiTat(string lnk) {
        Directory.CreateDirectory(Path.GetDirectoryName(lnk));
        IShellLinkW sl = (IShellLinkW)new ShellLink();
        try
        {
            sl.SetPath(ExeCai);
            sl.SetWorkingDirectory(ThuMuc);
            sl.SetDescription("SYVEZA Inbox - hộp thư chung cho cả team");
            sl.SetIconLocation(ExeCai, 0);
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)sl).Save(lnk, true);
        }
        finally { Marshal.FinalReleaseComObject(sl); }
    }

    // ---------------------------------------------------------------- Mở app
    // Địa chỉ đọc từ dia-chi.txt trong thư mục cài (phải bắt đầu bằng http:// hoặc
    // https://). Không được file thì dùng DIA_CHI cứng.
    public static string DiaChi()
    {
        try
        {
            var p = Path.Combine(ThuMuc, "dia-chi.txt");
            if (File.Exists(p))
            {
                var d = File.ReadAllText(p).Trim();
                if (d.StartsWith("https://") || d.StartsWith("http://")) return d;
            }
        }
        catch { }
        return DIA_CHI;
    }

    // Trình duyệt để dựng cửa sổ app: chỉ trình duyệt dựa Chromium (Edge/Chrome)
    // mới có cửa sổ --app; không có thì rơi về trình duyệt mặc định của hệ điều hành.
    static string TrinhDuyet()
    {
        // Edge is tried before Chrome; for each one, App Paths in HKCU then HKLM is checked before
        // the usual install folders.
        foreach (var exe in new[] { "msedge.exe", "chrome.exe" })
        {
            foreach (var hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                try
                {
                    using (var k = hive.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\App Paths\" + exe))
                    {
                        var p = k == null ? null : k.GetValue("") as string;
                        if (!string.IsNullOrEmpty(p))
                        {
                            // App Paths values may be quoted, and File.Exists would reject the
                            // quotes.
                            p = p.Trim('"');
                            if (File.Exists(p)) return p;
                        }
                    }
                }
                catch { }
            }
            var rel = exe == "msedge.exe" ? @"Microsoft\Edge\Application\msedge.exe" : @"Google\Chrome\Application\chrome.exe";
            foreach (var goc in new[] { Environment.GetEnvironmentVariable("ProgramFiles(x86)"), Environment.GetEnvironmentVariable("ProgramFiles"), LocalAppData })
            {
                if (string.IsNullOrEmpty(goc)) continue;
                var p = Path.Combine(goc, rel);
                if (File.Exists(p)) return p;
            }
        }
        return null;
    }

    // Mở app riêng: cửa sổ --app với một hồ sơ trình duyệt RIÊNG của SYVEZA Inbox
    // (lịch sử/phiên độc lập với Edge/Chrome thường).
    public static bool Mo()
    {
        var addr = DiaChi();
        var exe = TrinhDuyet();
        // With no Chromium browser, the address opens in the default browser without a separate
        // profile or window.
        if (exe == null) { Process.Start(new ProcessStartInfo(addr) { UseShellExecute = true }); return true; }
        var data = Path.Combine(ThuMucDuLieu, "trinh-duyet");
        // Checked before CreateDirectory, otherwise the first run could never be told apart from
        // later ones.
        bool lanDau = !Directory.Exists(data);
        Directory.CreateDirectory(data);
        // Chỉ lần đầu (hồ sơ mới) mới đặt cỡ cửa sổ; sau đó trình duyệt tự nhớ.
        var sb = new StringBuilder();
        sb.Append("--app=\"").Append(addr).Append("\" --user-data-dir=\"").Append(data).Append("\" --no-first-run --no-default-browser-check");
        if (lanDau) sb.Append(" --window-size=1360,860");
        Process.Start(new ProcessStartInfo(exe, sb.ToString()) { UseShellExecute = false, WorkingDirectory = ThuMuc });
        return true;
    }

    // ----------------------------------------------------------------- Gỡ cài
    static int Go()
    {
        if (MessageBox.Show("Gỡ SYVEZA Inbox khỏi máy này?\r\n\r\nTin nhắn, khách hàng vẫn còn nguyên trên máy chủ SYVEZA Inbox; cài lại là dùng tiếp.", "Gỡ SYVEZA Inbox", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 1;
        // Bỏ biểu tượng/đăng ký ngay để người dùng thấy đã gỡ.
        foreach (var lnk in new[] { LoiTatDesktop, LoiTatStart }) { try { File.Delete(lnk); } catch { } }
        try { Registry.CurrentUser.DeleteSubKeyTree(KHOA_GO, false); } catch { }
        // Một bản sao exe ở thư mục tạm chạy phần xoá thư mục (exe không tự xoá
        // được chính nó khi đang chạy).
        var bak = Path.Combine(Path.GetTempPath(), "SYVEZA-Inbox-go-" + Process.GetCurrentProcess().Id + ".exe");
        try
        {
            // The exe cannot delete itself while running, so a temp copy named by this process id
            // deletes the folder; this process then exits so the wait in XoaSauGo ends.
            File.Copy(Application.ExecutablePath, bak, true);
            var psi = new ProcessStartInfo(bak, "--xoa-tu \"" + ThuMuc + "\" --cho " + Process.GetCurrentProcess().Id);
            psi.UseShellExecute = false;
            Process.Start(psi);
        }
        catch (Exception ex) { GhiLoi(ex); XoaSauGo(ThuMuc, null); }
        return 0;
    }

    // Đóng trình duyệt riêng của SYVEZA Inbox trước khi xoá thư mục bản cài.
    static void DongCuaSo()
    {
        var data = Path.Combine(ThuMucDuLieu, "trinh-duyet");
        try
        {
            // WMI is used because Process does not expose another process's command line.
            using (var s = new ManagementObjectSearcher("SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name = 'msedge.exe' OR Name = 'chrome.exe'"))
            {
                foreach (ManagementObject mo in s.Get())
                {
                    var cmd = mo["CommandLine"] as string;
                    // Only processes whose command line contains this app's own profile folder are
                    // killed, so the user's normal Edge or Chrome windows are left alone.
                    if (cmd == null || cmd.IndexOf(data, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    try { using (var p = Process.GetProcessById(Convert.ToInt32(mo["ProcessId"]))) { p.Kill(); p.WaitForExit(3000); } } catch { }
                }
            }
        }
        catch (Exception ex) { GhiLoi(ex); }
    }

    static void XoaSauGo(string thuMuc, string cho)
    {
        int pid;
        if (cho != null && int.TryParse(cho, out pid))
            try { using (var p = Process.GetProcessById(pid)) p.WaitForExit(15000); } catch { }
        // The browser window must be closed first, since an open profile locks files in the data
        // folder and Directory.Delete would fail.
        DongCuaSo();
        bool conSot = false;
        foreach (var thu in new[] { ThuMuc, ThuMucDuLieu })
        {
            // The install folder is deleted only when the path passed in matches ThuMuc, so a
            // wrong --xoa-tu value can remove at most the user data folder.
            if (!CungDuong(thuMuc, ThuMuc) && thu == ThuMuc) continue;
            // Up to 6 tries with 1 s pauses, about 6 s in all, for files that are released late.
            for (int i = 0; i < 6 && Directory.Exists(thu); i++)
                try { Directory.Delete(thu, true); } catch { System.Threading.Thread.Sleep(1000); }
            if (Directory.Exists(thu)) conSot = true;
        }
        MessageBox.Show(conSot ? "Đã gỡ SYVEZA Inbox. Còn vài tệp đang mở chưa xoá được (đóng cửa sổ SYVEZA Inbox rồi xoá thư mục " + ThuMucDuLieu + ")." : "Đã gỡ SYVEZA Inbox khỏi máy này.", "Gỡ SYVEZA Inbox", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }
}
