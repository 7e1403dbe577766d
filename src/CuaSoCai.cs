/*
 * Builds the installer window, a fixed-size dark form whose controls are placed by scaling design
 * coordinates by the screen DPI over 96. Program.DaCai picks the starting button and status text.
 * Bam runs Program.Cai with the checkbox state, then turns the same button into a launcher that
 * calls Program.Mo and closes the form. The xong field records which of the two roles the button
 * has. On failure, the error goes to Program.GhiLoi and into the bao label, and the button is
 * re-enabled so the user can retry.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

// Cửa sổ chính của bộ cài: WinForms, tự nhân tọa độ theo DPI → chữ nét
// trên màn 125/150%. Giữ bố cục dồn đỉnh-trái như thiết kế.

internal class CuaSoCai : Form
{
    /// <summary>
    /// NEN is both the form background and the title-bar colour sent to DWM. VANG is the accent
    /// used for the button, the version line and the success message.
    /// </summary>
    static readonly Color NEN = Color.FromArgb(11, 23, 48), VANG = Color.FromArgb(232, 184, 74), CHU = Color.FromArgb(236, 240, 247), MO = Color.FromArgb(150, 163, 189);
    [DllImport("dwmapi.dll")]
    static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int val, int size);

    readonly CheckBox desktop = new CheckBox();
    readonly Button nut = new Button();
    readonly Label bao = new Label();
    /// <summary>
    /// Stays false until Program.Cai returns without throwing. After that, the next click in Bam
    /// launches the app instead of installing again.
    /// </summary>
    bool xong;

    public CuaSoCai()
    {
        Text = "Cài đặt SYVEZA Inbox";
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        BackColor = NEN; ForeColor = CHU; FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        // Automatic scaling is turned off because every size already goes through p. Letting
        // WinForms scale as well would enlarge the layout twice.
        AutoScaleMode = AutoScaleMode.None;
        // Example: at 144 DPI, k is 1.5, so p(480) gives 720 and p(300) gives 450 pixels.
        float k = Dpi() / 96f;
        Func<float, int> p = (v) => (int)Math.Round(v * k);
        ClientSize = new Size(p(480), p(300));
        // The DWM calls need a real window handle, so they run once the handle exists rather than
        // in the constructor body.
        HandleCreated += (s, e) =>
        {
            try
            {
                // COLORREF is 0x00BBGGRR, so blue is shifted highest.
                int dark = 1; int cap = NEN.B << 16 | (NEN.G << 8) | NEN.R, chu = CHU.B << 16 | (CHU.G << 8) | CHU.R;
                // A nonzero return means the first attribute id was refused, so the same value is
                // retried under the other id. Any exception is swallowed, and the caption keeps
                // its default look.
                if (DwmSetWindowAttribute(Handle, 20, ref dark, 4) != 0) DwmSetWindowAttribute(Handle, 19, ref dark, 4);
                DwmSetWindowAttribute(Handle, 35, ref cap, 4);
                DwmSetWindowAttribute(Handle, 36, ref chu, 4);
            }
            catch { }
        };

        var logo = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom, Bounds = new Rectangle(p(28), p(28), p(64), p(64)) };
        // If the embedded resource is missing, the exception is swallowed and the logo box stays
        // empty.
        try { logo.Image = Image.FromStream(Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png")); } catch { }
        var tieu = new Label { Text = "SYVEZA Inbox", Font = new Font("Segoe UI", 17f, FontStyle.Bold), ForeColor = CHU, AutoSize = true, Location = new Point(p(106), p(30)) };
        var mo = new Label { Text = "Hộp thư chung cho cả team · bản " + Ban.SO, Font = new Font("Segoe UI", 9.5f), ForeColor = VANG, AutoSize = true, Location = new Point(p(108), p(66)) };
        var moTa = new Label { Text = "Cài vào máy này để mở SYVEZA Inbox bằng 1 cú bấm: cửa sổ riêng như phần mềm, nhận thông báo tin nhắn mới.", Font = new Font("Segoe UI", 10f), ForeColor = MO, Bounds = new Rectangle(p(28), p(114), p(424), p(46)) };

        desktop.Text = "Tạo biểu tượng SYVEZA Inbox trên màn hình Desktop"; desktop.Checked = true; desktop.Font = new Font("Segoe UI", 9.5f); desktop.ForeColor = CHU; desktop.Bounds = new Rectangle(p(28), p(168), p(424), p(26));

        nut.Text = Program.DaCai() ? "Cài lại" : "Cài đặt"; nut.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
        nut.FlatStyle = FlatStyle.Flat; nut.FlatAppearance.BorderSize = 0; nut.BackColor = VANG; nut.ForeColor = NEN; nut.Cursor = Cursors.Hand; nut.FlatAppearance.MouseOverBackColor = Color.FromArgb(244, 202, 104);
        nut.Bounds = new Rectangle(p(28), p(208), p(424), p(46));
        nut.Click += Bam;

        bao.Font = new Font("Segoe UI", 9f); bao.ForeColor = MO; bao.Bounds = new Rectangle(p(28), p(262), p(424), p(26));
        bao.Text = Program.DaCai() ? "Máy này đã có SYVEZA Inbox. Bấm Cài lại để cập nhật." : "Không cần quyền quản trị. Cài xong mất chưa tới 5 giây.";

        Controls.AddRange(new Control[] { logo, tieu, mo, moTa, desktop, nut, bao });
        // Pressing Enter triggers Bam through the same button in both roles.
        AcceptButton = nut;
    }

    // WinForms của Mono không có DeviceDpi và hỏng cả hàm nào nhắc tới nó: đọc riêng ở đây,
    // không có thì lấy DPI từ Graphics của cửa sổ.
    int Dpi() { try { return DpiMay(); } catch (MissingMethodException) { using (var g = CreateGraphics()) return (int)g.DpiX; } }
    int DpiMay() { return DeviceDpi; }

    void Bam(object s, EventArgs e)
    {
        if (xong) { Program.Mo(); Close(); return; }
        // The button stays disabled while Program.Cai runs, and the catch re-enables it.
        nut.Enabled = false; nut.Text = "Đang cài…";
        try
        {
            Program.Cai(desktop.Checked);
            xong = true;
            // The checkbox is hidden but keeps its state, and the message below still reads
            // Checked to mention the Desktop shortcut.
            desktop.Visible = false;
            nut.Text = "Mở SYVEZA Inbox"; nut.Enabled = true; nut.Focus();
            bao.ForeColor = VANG; bao.Text = "Đã cài xong. Biểu tượng SYVEZA Inbox có " + (desktop.Checked ? "trên Desktop và " : "") + "trong menu Start.";
        }
        catch (Exception ex)
        {
            Program.GhiLoi(ex);
            nut.Enabled = true; nut.Text = "Thử lại";
            bao.ForeColor = Color.FromArgb(255, 140, 120); bao.Text = "Chưa cài được: " + ex.Message;
        }
    }
}
