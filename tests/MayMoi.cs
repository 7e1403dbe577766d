using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;

// Các bài chạy chung một màn hình X: lần lượt từng bài.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Một máy mới: HOME và TMPDIR trong thư mục mới; chạy "SYVEZA Inbox.exe" bằng mono như người dùng.
public sealed class MayMoi : IDisposable
{
    public static readonly string ExeBuild = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SYVEZA Inbox.exe");
    public readonly string Home = Path.Combine(Path.GetTempPath(), "syveza-" + Guid.NewGuid().ToString("N"));
    public string ThuMuc { get { return Home + "/.local/share/Programs/SYVEZA Inbox"; } }
    public string ExeCai { get { return ThuMuc + "/SYVEZA Inbox.exe"; } }
    public string ThuMucDuLieu { get { return Home + "/.local/share/SYVEZA Inbox"; } }
    public string LoiTatStart { get { return Home + "/.local/share/applications/SYVEZA Inbox.lnk"; } }
    public string LoiTatDesktop { get { return Home + "/Desktop/SYVEZA Inbox.lnk"; } }
    public string KhoaGo { get { return Home + "/.mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/syvezainbox/values.xml"; } }
    // Tệp mà trình duyệt giả ghi lại tham số của nó, mỗi dòng một tham số.
    public string ThamSoTrinhDuyet { get { return Home + "/trinh-duyet.txt"; } }

    readonly List<Process> daChay = new List<Process>();

    public MayMoi() { Directory.CreateDirectory(Home); }

    public Process Chay(string exe, params string[] args)
    {
        var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args)) { UseShellExecute = false };
        psi.EnvironmentVariables["HOME"] = Home;
        psi.EnvironmentVariables["TMPDIR"] = Home;
        psi.EnvironmentVariables["ProgramFiles"] = Home + "/pf";
        var p = Process.Start(psi);
        daChay.Add(p);
        return p;
    }

    public int ChayXong(string exe, params string[] args)
    {
        using (var p = Chay(exe, args))
        {
            Assert.True(p.WaitForExit(60000), "chưa thoát: " + string.Join(" ", args));
            return p.ExitCode;
        }
    }

    // Trình duyệt "Chrome" dưới ProgramFiles: một script ghi lại tham số rồi thoát.
    public void CoTrinhDuyet()
    {
        var d = Home + "/pf/Google/Chrome/Application";
        Directory.CreateDirectory(d);
        File.WriteAllText(d + "/chrome.exe", "#!/bin/sh\nprintf '%s\\n' \"$@\" > \"$HOME/trinh-duyet.txt\"\n");
        Lenh("chmod", "+x \"" + d + "/chrome.exe\"");
    }

    public static void ChoDen(Func<bool> dk, string gi)
    {
        for (var i = 0; !dk(); i++) { Assert.True(i < 300, "chờ quá lâu: " + gi); Thread.Sleep(100); }
    }

    // Chờ cửa sổ có tên khớp (chỉ chữ ASCII), đưa con trỏ lên nó rồi bấm phím: không có trình quản lý
    // cửa sổ thì phím đi vào cửa sổ dưới con trỏ. Một lệnh xdotool duy nhất: hỏi X liên tục bằng
    // nhiều lệnh làm mono lúc khởi động đôi khi không mở được màn hình.
    public static void Bam(string ten, string phim)
    {
        Assert.True(Lenh("timeout", "30 xdotool search --sync --maxdepth 1 --onlyvisible --name \"" + ten + "\" sleep 0.7 mousemove --window %1 30 30 sleep 0.3 key " + phim) == 0, "cửa sổ " + ten);
    }

    static int Lenh(string lenh, string args)
    {
        using (var p = Process.Start(new ProcessStartInfo(lenh, args) { UseShellExecute = false })) { p.WaitForExit(); return p.ExitCode; }
    }

    // Bản cài đủ cả: exe giống bản build, hai lối tắt trỏ vào nó, mục gỡ cài.
    public void DaCaiDu()
    {
        Assert.Equal(File.ReadAllBytes(ExeBuild), File.ReadAllBytes(ExeCai));
        Assert.Contains("Target=" + ExeCai + "\n", File.ReadAllText(LoiTatStart));
        Assert.Contains("Target=" + ExeCai + "\n", File.ReadAllText(LoiTatDesktop));
        var go = XDocument.Load(KhoaGo).Root.Elements("value").ToDictionary(v => (string)v.Attribute("name"), v => v.Value);
        Assert.Equal("1.0.1", go["DisplayVersion"]);
        Assert.Equal("\"" + ExeCai + "\" --go", go["UninstallString"]);
    }

    public void Dispose()
    {
        foreach (var p in daChay) try { p.Kill(); p.WaitForExit(); } catch { }
        Lenh("pkill", "-f " + Home);  // bản sao tạm của bản gỡ
        try { Directory.Delete(Home, true); } catch { }
    }
}
