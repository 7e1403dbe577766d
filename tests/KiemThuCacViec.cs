/*
 * These tests run the built installer exe under mono inside a fresh temporary home provided by
 * MayMoi. They press keys in its windows with xdotool, then check what it leaves behind: the
 * copied exe, the two shortcuts, the uninstall registry values, the arguments a fake browser
 * records, and loi.txt. Each test first installs, either silently with --cai-im or through the
 * window, and then runs the build or the installed copy. MayMoi's Dispose kills every process it
 * started and deletes the home, so no test sees another test's state.
 */
using System.IO;
using Xunit;

public class KiemThuCacViec
{
    [Fact]
    public void CuaSoCai_CaiXongRoiNutMoApp()
    {
        using (var may = new MayMoi())
        using (var p = may.Chay(MayMoi.ExeBuild))
        {
            may.CoTrinhDuyet();
            MayMoi.Bam("SYVEZA Inbox", "Return");  // nút Cài đặt là AcceptButton, ô Desktop đã tích
            // The uninstall values file is used as the sign that installation has finished, so
            // DaCaiDu checks the exe and shortcuts only after this wait.
            MayMoi.ChoDen(() => File.Exists(may.KhoaGo), "cài xong");
            may.DaCaiDu();
            MayMoi.Bam("SYVEZA Inbox", "Return");  // giờ là "Mở SYVEZA Inbox"
            // The same window's default button now launches the app, and the process must exit
            // within 30 seconds.
            Assert.True(p.WaitForExit(30000));
            MayMoi.ChoDen(() => File.Exists(may.ThamSoTrinhDuyet), "trình duyệt");
            // No dia-chi.txt was written, so the browser gets the default address.
            Assert.Contains("--app=https://inbox.example/web", File.ReadAllLines(may.ThamSoTrinhDuyet));
        }
    }

    [Fact]
    public void CuaSoCai_CaiLaiChepLaiExe()
    {
        using (var may = new MayMoi())
        {
            Assert.Equal(0, may.ChayXong(MayMoi.ExeBuild, "--cai-im"));
            // The installed exe is overwritten with text, so a later byte match proves the
            // reinstall copied it again.
            File.WriteAllText(may.ExeCai, "hỏng");
            may.Chay(MayMoi.ExeBuild);
            MayMoi.Bam("SYVEZA Inbox", "Return");  // "Cài lại"
            // The wait compares file sizes first; DaCaiDu then compares the full bytes.
            MayMoi.ChoDen(() => new FileInfo(may.ExeCai).Length == new FileInfo(MayMoi.ExeBuild).Length, "cài lại");
            may.DaCaiDu();
        }
    }

    [Fact]
    public void CaiIm_KhongCuaSo_ChayLaiTuBanCaiVanDuoc()
    {
        using (var may = new MayMoi())
        {
            Assert.Equal(0, may.ChayXong(MayMoi.ExeBuild, "--cai-im"));
            may.DaCaiDu();
            // Running the silent install from the installed copy itself must still exit 0 and
            // leave a complete install.
            Assert.Equal(0, may.ChayXong(may.ExeCai, "--cai-im"));  // không chép đè lên chính nó
            may.DaCaiDu();
        }
    }

    [Fact]
    public void MoApp_DiaChiTuTep_CoCuaSoChiLanDau_DiaChiSaiThiDungMacDinh()
    {
        using (var may = new MayMoi())
        {
            Assert.Equal(0, may.ChayXong(MayMoi.ExeBuild, "--cai-im"));
            may.CoTrinhDuyet();
            // The leading space and trailing newline are trimmed, so the address is accepted.
            File.WriteAllText(may.ThuMuc + "/dia-chi.txt", " http://127.0.0.1:8089/hop-thu\n");
            Assert.Equal(0, may.ChayXong(may.ExeCai));
            MayMoi.ChoDen(() => File.Exists(may.ThamSoTrinhDuyet), "trình duyệt");
            Assert.Equal(new[] { "--app=http://127.0.0.1:8089/hop-thu", "--user-data-dir=" + may.ThuMucDuLieu + "/trinh-duyet", "--no-first-run", "--no-default-browser-check", "--window-size=1360,860" }, File.ReadAllLines(may.ThamSoTrinhDuyet));

            // The old argument file is deleted so the next wait sees only the second launch.
            File.Delete(may.ThamSoTrinhDuyet);
            // An address without a scheme falls back to the default, and on this second launch no
            // window size is passed.
            File.WriteAllText(may.ThuMuc + "/dia-chi.txt", "127.0.0.1:8089/hop-thu");
            Assert.Equal(0, may.ChayXong(may.ExeCai));
            MayMoi.ChoDen(() => File.Exists(may.ThamSoTrinhDuyet), "trình duyệt");
            var thamSo = File.ReadAllLines(may.ThamSoTrinhDuyet);
            Assert.Equal("--app=https://inbox.example/web", thamSo[0]);
            Assert.DoesNotContain("--window-size=1360,860", thamSo);
        }
    }

    [Fact]
    public void Go_KhongThiGiuNguyen_CoThiXoaHet()
    {
        using (var may = new MayMoi())
        {
            Assert.Equal(0, may.ChayXong(MayMoi.ExeBuild, "--cai-im"));
            // The browser folder makes the data directory exist, so its removal can be checked.
            Directory.CreateDirectory(may.ThuMucDuLieu + "/trinh-duyet");
            using (var p = may.Chay(may.ExeCai, "--go"))
            {
                // Tab moves focus to the No button; the process exits with 1 and the install stays
                // intact.
                MayMoi.Bam("SYVEZA Inbox", "Tab Return");  // Không
                Assert.True(p.WaitForExit(30000));
                Assert.Equal(1, p.ExitCode);
            }
            may.DaCaiDu();

            using (var p = may.Chay(may.ExeCai, "--go"))
            {
                MayMoi.Bam("SYVEZA Inbox", "Return");  // Có
                Assert.True(p.WaitForExit(30000));
                Assert.Equal(0, p.ExitCode);
            }
            Assert.False(File.Exists(may.LoiTatStart) || File.Exists(may.LoiTatDesktop) || File.Exists(may.KhoaGo));
            // Bản sao tạm xoá hai thư mục rồi mới hiện hộp báo.
            MayMoi.ChoDen(() => !Directory.Exists(may.ThuMuc) && !Directory.Exists(may.ThuMucDuLieu), "xoá thư mục");
            // Dismisses the final message box that appears after both folders are gone.
            MayMoi.Bam("SYVEZA Inbox", "Return");
        }
    }

    [Fact]
    public void XoaTu_ThuMucKhacChiXoaDuLieu()
    {
        using (var may = new MayMoi())
        {
            Assert.Equal(0, may.ChayXong(MayMoi.ExeBuild, "--cai-im"));
            Directory.CreateDirectory(may.ThuMucDuLieu + "/trinh-duyet");
            // The path is quoted because Chay joins the arguments into one command line. Run from
            // the build folder, this removes only the data directory and leaves the install in
            // place.
            using (var p = may.Chay(MayMoi.ExeBuild, "--xoa-tu", "\"" + may.Home + "\""))
            {
                MayMoi.Bam("SYVEZA Inbox", "Return");
                Assert.True(p.WaitForExit(30000));
            }
            Assert.False(Directory.Exists(may.ThuMucDuLieu));
            may.DaCaiDu();
        }
    }

    [Fact]
    public void Loi_CaiHongGhiLoiTxtVaHienHop()
    {
        using (var may = new MayMoi())
        {
            Directory.CreateDirectory(Path.GetDirectoryName(may.ThuMuc));
            // A file in place of the install folder makes the silent install fail. Its error box
            // is dismissed and the exit code is 1; loi.txt records the version and the exception
            // type.
            File.WriteAllText(may.ThuMuc, "");  // một tệp chắn chỗ thư mục cài
            using (var p = may.Chay(MayMoi.ExeBuild, "--cai-im"))
            {
                MayMoi.Bam("SYVEZA Inbox", "Return");
                Assert.True(p.WaitForExit(30000));
                Assert.Equal(1, p.ExitCode);
            }
            var loi = File.ReadAllText(may.ThuMucDuLieu + "/loi.txt");
            Assert.Contains("[1.0.1] System.IO.IOException", loi);
        }
    }
}
