/*
 * Builds a borderless, self-drawn login window. It signs an existing user in or, when no users
 * exist yet, creates the first administrator and then signs in. The constructor creates every
 * control, wires its events and defines local helpers that position everything from the current
 * client size. Layout runs on each resize of the root panel and once when the form is shown, after
 * the form is re-centred on its screen's working area. Execute reads the shared text boxes and the
 * firstSetup flag, calls AuthService, and reports failures through the displayError toast
 * delegate. Success sets DialogResult to OK; the exit and close buttons set Cancel.
 */
using System.Drawing.Drawing2D;
using RALRANOR.Veresiye.Services;

namespace RALRANOR.Veresiye;

internal sealed class LoginForm : Form
{
    /// <summary>
    /// Windows message for a left mouse press in the non-client area; with HtCaption as wParam, the
    /// system treats the press as a click on a title bar.
    /// </summary>
    private const int WmNcLButtonDown = 0xA1;
    private const int HtCaption = 0x2;

    /// <summary>
    /// Drops the mouse capture the clicked control took on MouseDown, so the synthetic caption
    /// click that follows can start the system's window move.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool ReleaseCapture();

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern nint SendMessage(nint handle, int message, nint wParam, nint lParam);

    /// <summary>
    /// Lets the borderless form be dragged by its custom title bar: releasing capture and then
    /// sending a caption-area button-down hands the drag to Windows. It only runs in the Normal
    /// window state.
    /// </summary>
    private void BeginWindowDrag()
    {
        if (WindowState != FormWindowState.Normal) return;
        ReleaseCapture();
        SendMessage(Handle, WmNcLButtonDown, HtCaption, 0);
    }
    /// <summary>
    /// The fonts set here are overwritten by AddInput, which gives each box 15pt bold.
    /// </summary>
    private readonly TextBox user = new() { PlaceholderText = "Kullanıcı Adı", Font = new Font("Segoe UI", 13f) };
    private readonly TextBox pass = new() { PlaceholderText = "Şifre", UseSystemPasswordChar = true, Font = new Font("Segoe UI", 13f) };
    private readonly TextBox confirm = new() { PlaceholderText = "Şifre tekrar", UseSystemPasswordChar = true, Font = new Font("Segoe UI", 13f) };
    /// <summary>
    /// Set once in the constructor from whether any user exists. It chooses the heading, button
    /// text, confirmation field, forgot link and Execute's path, and is not re-evaluated while the
    /// form is open.
    /// </summary>
    private readonly bool firstSetup;
    private readonly Button action;
    /// <summary>
    /// Assigned near the end of the constructor to a closure over the toast controls; while it is
    /// null, Error does nothing.
    /// </summary>
    private Action<string>? displayError;

    internal LoginForm()
    {
        firstSetup = !AuthService.HasUsers();
        Text = "RALRANOR Cari | Kullanıcı Girişi";
        // Manual, so the Shown handler can place the form itself on the current screen's working
        // area.
        StartPosition = FormStartPosition.Manual;
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = true;
        BackColor = Navy;
        Font = new Font("Segoe UI", 10f);
        AutoScaleMode = AutoScaleMode.Dpi;
        // Initial size only; the Shown handler shrinks it to fit smaller working areas.
        Size = new Size(1140, 715);

        var root = new GradientPanel { Dock = DockStyle.Fill, StartColor = Navy, EndColor = Color.FromArgb(17, 70, 128) };
        Controls.Add(root);

        Panel titleBar = new()
        {
            BackColor = Color.FromArgb(8, 32, 70),
            Cursor = Cursors.SizeAll
        };
        root.Controls.Add(titleBar);
        Label titleLabel = new()
        {
            Text = "RALRANOR Cari",
            ForeColor = Color.White,
            BackColor = Color.Transparent,
            Font = new Font("Segoe UI", 11f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleLeft,
            Cursor = Cursors.SizeAll
        };
        titleBar.Controls.Add(titleLabel);
        // Both the bar and its label start a drag, because the label covers most of the bar and
        // would otherwise receive the mouse press.
        titleBar.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) BeginWindowDrag(); };
        titleLabel.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) BeginWindowDrag(); };

        Panel left = new() { BackColor = Color.Transparent };
        root.Controls.Add(left);
        string logoPath = Path.Combine(AppContext.BaseDirectory, "Assets", "ralranor-group-teklifpro.png");
        PictureBox logo = new() { SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.Transparent };
        // A missing logo file leaves the picture box empty instead of failing; a loaded image is
        // disposed in the FormClosed handler.
        if (File.Exists(logoPath)) logo.Image = Image.FromFile(logoPath);
        left.Controls.Add(logo);
        logo.Cursor = Cursors.Hand;
        logo.Click += (_, _) => LoginAbout.Show(this);
        // Named so UpdateResponsiveLayout can look these labels up through left.Controls by key
        // instead of keeping fields.
        left.Controls.Add(new Label
        {
            Name = "BrandName",
            Text = "RALRANOR Cari",
            ForeColor = Color.White,
            BackColor = Color.Transparent,
            Font = new Font("Segoe UI", 34f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter
        });
        left.Controls.Add(new Label
        {
            Name = "BrandSub",
            Text = "Cari, stok ve hızlı satış yönetimi",
            ForeColor = Color.FromArgb(225, 239, 255),
            BackColor = Color.Transparent,
            Font = new Font("Segoe UI", 14f),
            TextAlign = ContentAlignment.MiddleCenter
        });

        // The glow panel is 5 pixels larger than the card on each side, so after both are rounded
        // a thin blue rim shows around the card.
        var cardGlow = new Panel { BackColor = Color.FromArgb(42, 145, 215) };
        root.Controls.Add(cardGlow);
        var card = new Panel { BackColor = PanelNavy };
        cardGlow.Controls.Add(card);

        var heading = new Label
        {
            Text = firstSetup ? "İlk Yönetici Kurulumu" : "Kullanıcı Girişi",
            ForeColor = Color.White,
            BackColor = Color.Transparent,
            Font = new Font("Segoe UI", 25f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter
        };
        var subtitle = new Label
        {
            Text = "Sisteme erişim için bilgilerinizi giriniz.",
            ForeColor = Color.FromArgb(220, 233, 251),
            BackColor = Color.Transparent,
            Font = new Font("Segoe UI", 12f),
            TextAlign = ContentAlignment.MiddleCenter
        };
        card.Controls.Add(heading);
        card.Controls.Add(subtitle);

        // Maps each text box to its frame panel, so Place can size the frame and centre the box
        // inside it.
        var inputFrames = new Dictionary<TextBox, Panel>();
        // Wraps a borderless text box in a light panel that supplies the visible rounded edge.
        void AddInput(TextBox tb)
        {
            var frame = new Panel { BackColor = Color.FromArgb(206, 228, 252) };
            card.Controls.Add(frame);
            inputFrames.Add(tb, frame);
            tb.BorderStyle = BorderStyle.None;
            tb.BackColor = Color.White;
            tb.ForeColor = Color.FromArgb(17, 46, 83);
            tb.Font = new Font("Segoe UI", 15f, FontStyle.Bold);
            tb.TextAlign = HorizontalAlignment.Center;
            frame.Controls.Add(tb);
        }
        AddInput(user);
        AddInput(pass);
        AddInput(confirm);
        // The confirmation box and its frame exist in both modes but are shown only during first
        // setup.
        confirm.Visible = firstSetup;
        inputFrames[confirm].Visible = firstSetup;
        var showPassword = new CheckBox { Text = "Şifreyi Göster", AutoSize = false, ForeColor = Color.White, BackColor = Color.Transparent, Font = new Font("Segoe UI", 10f) };
        // Toggles masking on both password boxes together, so the confirmation box matches when it
        // is visible.
        showPassword.CheckedChanged += (_, _) => { pass.UseSystemPasswordChar = !showPassword.Checked; confirm.UseSystemPasswordChar = !showPassword.Checked; };
        card.Controls.Add(showPassword);

        var forgot = new LinkLabel
        {
            Text = "Şifremi Unuttum",
            LinkColor = Color.FromArgb(100, 181, 255),
            ActiveLinkColor = Color.White,
            BackColor = Color.Transparent,
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleRight,
            Visible = !firstSetup
        };
        // The recovery dialog is modal to this form and is disposed by the using declaration when
        // the handler returns.
        forgot.LinkClicked += (_, _) => { using RecoveryForm recovery = new(); recovery.ShowDialog(this); };
        card.Controls.Add(forgot);

        action = new Button { Text = firstSetup ? "YÖNETİCİ OLUŞTUR" : "GİRİŞ YAP", FlatStyle = FlatStyle.Flat, BackColor = Orange, ForeColor = Color.White, Font = new Font("Segoe UI", 17f, FontStyle.Bold), Cursor = Cursors.Hand };
        action.FlatAppearance.BorderSize = 0;
        action.Click += (_, _) => Execute();
        card.Controls.Add(action);
        var info = new LinkLabel { Text = "İLETİŞİM  •  Program Hakkında", LinkColor = Color.FromArgb(188, 217, 247), TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.Transparent, Font = new Font("Segoe UI", 10f, FontStyle.Bold) };
        info.LinkClicked += (_, _) => LoginAbout.Show(this);
        card.Controls.Add(info);
        var exit = new Button { Text = "Çıkış", FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(37, 79, 126), ForeColor = Color.White, Font = new Font("Segoe UI", 11f, FontStyle.Bold) };
        exit.FlatAppearance.BorderSize = 0;
        // Because exit is also the CancelButton, pressing Escape takes this path as well.
        exit.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        card.Controls.Add(exit);

        var licenseStatus = new Label
        {
            BackColor = Color.Transparent,
            Font = new Font("Segoe UI", 10f, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter,
            AutoEllipsis = true
        };
        card.Controls.Add(licenseStatus);
        // Runs on every activation and once at Shown, so returning from another window shows the
        // current licence state. During first setup no licence check is made. Any exception from
        // the check becomes a neutral could-not-check message instead of propagating.
        void RefreshLicenseStatus()
        {
            if (firstSetup)
            {
                licenseStatus.Text = "İlk kurulum • Güvenli hesap oluşturma";
                licenseStatus.ForeColor = Color.FromArgb(204, 222, 242);
                return;
            }
            try
            {
                bool licensed = LicenseService.HasValidLicense(out _);
                licenseStatus.Text = licensed ? "✓ Lisans durumu: Lisanslı" : "● Lisans durumu: Lisanssız / Deneme";
                licenseStatus.ForeColor = licensed ? Color.FromArgb(145, 236, 176) : Color.FromArgb(255, 202, 131);
            }
            catch (Exception)
            {
                licenseStatus.Text = "Lisans durumu kontrol edilemedi";
                licenseStatus.ForeColor = Color.FromArgb(255, 202, 131);
            }
        }
        Activated += (_, _) => RefreshLicenseStatus();

        var minimize = new Button { Text = "—", FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(220, 232, 247), ForeColor = Navy, Font = new Font("Segoe UI", 16f, FontStyle.Bold), TabStop = false };
        minimize.FlatAppearance.BorderSize = 0;
        minimize.Click += (_, _) => WindowState = FormWindowState.Minimized;
        root.Controls.Add(minimize);
        var close = new Button { Text = "×", FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(207, 38, 52), ForeColor = Color.White, Font = new Font("Segoe UI", 20f, FontStyle.Bold), TabStop = false };
        close.FlatAppearance.BorderSize = 0;
        close.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        root.Controls.Add(close);

        // Error toast laid over the top of the card; it stays hidden until displayError shows it.
        var toast = new Panel { BackColor = Color.FromArgb(255, 238, 239), Visible = false };
        var toastText = new Label { ForeColor = Color.FromArgb(177, 29, 40), Font = new Font("Segoe UI", 10f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, Dock = DockStyle.Fill };
        toast.Controls.Add(toastText);
        card.Controls.Add(toast);
        toast.BringToFront();
        // Hides the toast after 3.8 seconds; the timer is disposed when the form closes.
        var timer = new System.Windows.Forms.Timer { Interval = 3800 };
        timer.Tick += (_, _) => { timer.Stop(); toast.Visible = false; };
        FormClosed += (_, _) => { timer.Dispose(); logo.Image?.Dispose(); };

        // Stopping the timer first makes a second error restart the full 3.8 seconds instead of
        // inheriting the earlier countdown.
        displayError = text =>
        {
            timer.Stop();
            toastText.Text = text;
            toast.Visible = true;
            toast.BringToFront();
            timer.Start();
        };
        // Computes every position from the client size. At 1140×715: rightEdge = 1104, cardW =
        // min(510, max(315, 547)) = 510, cardH = min(627, 605) = 605, the glow starts at x = 584,
        // and the left panel is max(120, 584 - 36 - 24) = 524 wide.
        void UpdateResponsiveLayout()
        {
            int clientW = ClientSize.Width;
            int clientH = ClientSize.Height;
            int topBand = 62;

            const int sidePad = 36;
            // Keeps the title bar at least 120 pixels wide on very narrow windows.
            int titleW = Math.Max(120, clientW - 2 * sidePad);
            titleBar.SetBounds(sidePad, 10, titleW, 44);
            titleLabel.SetBounds(18, 0, Math.Max(100, titleBar.Width - 155), 44);
            // The minimize and close buttons are children of root placed over the title bar, so
            // they are brought to the front after it.
            titleBar.BringToFront();
            minimize.BringToFront();
            close.BringToFront();
            close.SetBounds(clientW - sidePad - 39, 15, 39, 39);
            minimize.SetBounds(close.Left - 48, 15, 39, 39);

            // The card takes 48% of the width, clamped to 315..510 pixels; its height leaves 88
            // pixels of vertical margin and is capped at 605.
            int cardW = Math.Min(510, Math.Max(315, (int)(clientW * 0.48)));
            int cardH = Math.Min(clientH - 88, 605);
            int rightEdge = clientW - sidePad;
            cardGlow.SetBounds(rightEdge - cardW - 10, topBand + 5, cardW + 10, cardH + 10);
            card.SetBounds(5, 5, cardW, cardH);
            // Regions are rebuilt on every layout pass because Rounded derives the shape from the
            // control's current size.
            Rounded(cardGlow, 44);
            Rounded(card, 40);

            left.SetBounds(sidePad, 70, Math.Max(120, cardGlow.Left - sidePad - 24), clientH - 110);
            int leftW = left.Width;
            const int brandVisualWidth = 300;
            const int brandVisualHeight = 320;
            const int brandGap = 18;
            // Centres the 300×320 logo in the left panel; Math.Max stops it from starting left of
            // 0 or above 12 pixels when the panel is smaller.
            int logoX = Math.Max(0, (leftW - brandVisualWidth) / 2);
            int logoY = Math.Max(12, (left.Height - brandVisualHeight) / 2);
            logo.SetBounds(logoX, logoY, brandVisualWidth, brandVisualHeight);
            left.Controls["BrandName"].SetBounds(0, logoY + brandVisualHeight + brandGap, leftW, 70);
            left.Controls["BrandSub"].SetBounds(0, logoY + brandVisualHeight + brandGap + 80, leftW, 55);

            int px = 32; int fieldWidth = cardW - 2 * px;
            heading.SetBounds(px, 25, fieldWidth, 52);
            subtitle.SetBounds(px, 75, fieldWidth, 42);
            // Input rows are 73 pixels apart. In first setup the extra confirmation row pushes
            // every row below it down by offset = 73; for example, the action button's top is 132
            // + 177 = 309 normally and 382 in first setup.
            int first = 132;
            Place(user, first, px, fieldWidth);
            Place(pass, first + 73, px, fieldWidth);
            if (firstSetup) Place(confirm, first + 146, px, fieldWidth);
            int offset = firstSetup ? 73 : 0;

            showPassword.SetBounds(px, first + 140 + offset, fieldWidth / 2, 28);
            forgot.SetBounds(px + fieldWidth / 2, first + 140 + offset, fieldWidth / 2, 28);
            action.SetBounds(px, first + 177 + offset, fieldWidth, 54);
            Rounded(action, 20);
            info.SetBounds(px, first + 243 + offset, fieldWidth, 32);
            exit.SetBounds(px, first + 293 + offset, fieldWidth, 39);
            Rounded(exit, 12);
            // Anchored to the card's bottom edge rather than to the rows, so it always sits 43
            // pixels above the bottom.
            licenseStatus.SetBounds(px, cardH - 43, fieldWidth, 29);
            toast.SetBounds(px, 108, fieldWidth, 62);
            Rounded(toast, 18);
        }
        // Sizes the frame to a 58-pixel-high rounded pill, then centres the text box vertically by
        // its preferred height, inset 16 pixels on each side.
        void Place(TextBox tb, int topY, int px, int fieldWidth)
        {
            var frame = inputFrames[tb];
            frame.SetBounds(px, topY, fieldWidth, 58);
            Rounded(frame, 34);
            tb.SetBounds(16, (frame.Height - tb.PreferredHeight) / 2, Math.Max(80, frame.Width - 32), tb.PreferredHeight);
        }
        root.Resize += (_, _) => UpdateResponsiveLayout();
        // With a 1024×728 working area: preferredW = min(1140, max(580, 992)) = 992 and preferredH
        // = min(715, max(510, 696)) = 696, centred at offset (16, 16). Changing Bounds resizes the
        // docked root and so triggers layout; the explicit call covers the case where the size did
        // not change.
        Shown += (_, _) =>
        {
            Rectangle work = Screen.FromControl(this).WorkingArea;
            int preferredW = Math.Min(1140, Math.Max(580, work.Width - 32));
            int preferredH = Math.Min(715, Math.Max(510, work.Height - 32));
            Bounds = new Rectangle(work.Left + (work.Width - preferredW) / 2, work.Top + (work.Height - preferredH) / 2, preferredW, preferredH);
            UpdateResponsiveLayout();
            RefreshLicenseStatus();
            user.Focus();
        };
        // Enter clicks the action button and runs Execute; Escape clicks exit.
        AcceptButton = action;
        CancelButton = exit;
    }

    private void Error(string text)
    {
        displayError?.Invoke(text);
    }

    /// <summary>
    /// In first setup, checks that the two passwords match, asks for confirmation when the password
    /// is shorter than 8 characters, and creates the admin. It then falls through to the same login
    /// as normal mode, so the new account is signed in immediately. A failed login shows the
    /// lockout minutes or a generic message and clears the password box. Any exception becomes a
    /// toast, with SqliteException given its own message.
    /// </summary>
    private void Execute()
    {
        try
        {
            if (firstSetup)
            {
                if (pass.Text != confirm.Text)
                { Error("Şifreler eşleşmiyor. Lütfen tekrar deneyin."); return; }
                // Only a Yes answer continues; any other result aborts without creating the
                // account.
                if (pass.Text.Length < 8 && RalranorDialogs.Show("Bu şifre çok zayıf ve kolay tahmin edilebilir. Yine de oluşturmak istiyor musunuz?", "RALRANOR | Zayıf şifre uyarısı", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1) != DialogResult.Yes)
                    return;
                AuthService.CreateFirstAdmin(user.Text, pass.Text);
            }
            if (!AuthService.Login(user.Text, pass.Text))
            {
                TimeSpan remaining = AuthService.LoginBlockRemaining(user.Text);
                // The remaining block time is rounded up to whole minutes, so 90 seconds shows as
                // 2.
                Error(remaining > TimeSpan.Zero ? $"Çok fazla giriş denemesi. {Math.Ceiling(remaining.TotalMinutes):0} dakika sonra tekrar deneyin." : "Kullanıcı adı veya şifre hatalı. Lütfen tekrar deneyin.");
                pass.Clear();
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex)
        {
            Error(ex is Microsoft.Data.Sqlite.SqliteException ? "Kayıt işlemi başarısız. Lütfen tekrar deneyin." : "İşlem sırasında hata oluştu. Lütfen tekrar deneyin.");
        }
    }

    private static readonly Color Navy = Color.FromArgb(9, 37, 78);
    private static readonly Color PanelNavy = Color.FromArgb(13, 47, 91);
    private static readonly Color Orange = Color.FromArgb(255, 111, 0);

    /// <summary>
    /// Clips a control to a rounded rectangle by replacing its Region. The radius is used as the
    /// size of each arc's bounding square, so the visible corner curve has half that radius. A
    /// control no larger than radius in either dimension is left unchanged. The previous region is
    /// disposed only after the new one is assigned.
    /// </summary>
    internal static void Rounded(Control ctl, int radius)
    {
        if (ctl.Width <= radius || ctl.Height <= radius) return;
        using GraphicsPath p = new();
        // Width - 1 and Height - 1 keep the right and bottom arcs inside the control's pixel area.
        Rectangle r = new(0, 0, ctl.Width - 1, ctl.Height - 1);
        p.AddArc(r.Left, r.Top, radius, radius, 180, 90);
        p.AddArc(r.Right - radius, r.Top, radius, radius, 270, 90);
        p.AddArc(r.Right - radius, r.Bottom - radius, radius, radius, 0, 90);
        p.AddArc(r.Left, r.Bottom - radius, radius, radius, 90, 90);
        p.CloseFigure();
        Region? old = ctl.Region;
        ctl.Region = new Region(p);
        old?.Dispose();
    }

    /// <summary>
    /// Root background: a horizontal gradient, a faint translucent ellipse at the lower left, and
    /// two inset border rectangles.
    /// </summary>
    private sealed class GradientPanel : Panel
    {
        public Color StartColor { get; set; } = Navy;
        public Color EndColor { get; set; } = Color.FromArgb(15, 77, 139);

        public GradientPanel()
        {
            // DoubleBuffered and ResizeRedraw make the whole gradient repaint on each resize
            // without flicker.
            DoubleBuffered = true;
            ResizeRedraw = true;
        }
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            using LinearGradientBrush b = new(ClientRectangle, StartColor, EndColor, LinearGradientMode.Horizontal);
            e.Graphics.FillRectangle(b, ClientRectangle);
            using SolidBrush light = new(Color.FromArgb(24, 167, 204, 247));
            // Alpha 24 makes this a faint glow; the ellipse starts left of the panel and extends
            // below it, so only an arc is visible.
            e.Graphics.FillEllipse(light, -180, Height - 130, 620, 480);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using Pen pen = new(Color.FromArgb(52, 173, 243), 3f);
            // Math.Max keeps the rectangle sizes positive when the panel is very small.
            e.Graphics.DrawRectangle(pen, 3, 3, Math.Max(1, Width - 7), Math.Max(1, Height - 7));
            using Pen inner = new(Color.FromArgb(75, 123, 190), 1f);
            e.Graphics.DrawRectangle(inner, 9, 9, Math.Max(1, Width - 19), Math.Max(1, Height - 19));
        }
    }
}
