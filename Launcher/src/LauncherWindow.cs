/*
 * Builds the launcher's main window: a header with a painted crest and a server status line, two
 * read-only tabs loaded from text files under Launcher.Root, a column of four action buttons above
 * a note label, and a row of link buttons. Each long-running button action and the first-show
 * check go through Busy, which locks the four buttons, sends any exception text to the note label
 * and unlocks them afterwards. The shared profile is read throughout, and only ChoosePaths writes
 * to it. It then persists the change through Launcher.SavePaths.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

sealed class LauncherWindow : Form
{
    /// <summary>
    /// Shared palette: Gold marks primary elements (wordmark, crest, play button), Ink and Card are
    /// the dark backgrounds, and Paper is the default text colour.
    /// </summary>
    static readonly Color Gold = Color.FromArgb(231, 197, 121);
    static readonly Color Ink = Color.FromArgb(19, 19, 22);
    static readonly Color Card = Color.FromArgb(34, 32, 34);
    static readonly Color Paper = Color.FromArgb(234, 227, 213);
    /// <summary>
    /// The same instance is read by every handler and changed in place by ChoosePaths, so later
    /// checks and launches see newly saved paths.
    /// </summary>
    readonly Profile profile;
    /// <summary>
    /// The note label is the single place where errors and progress messages appear; Busy, AddLink
    /// and ChoosePaths all write their exception messages here.
    /// </summary>
    readonly Label status, note;
    readonly Button play, repair, refresh, settings;

    internal LauncherWindow(Profile value)
    {
        profile = value;
        Text = "Bravovio Launcher";
        BackColor = Ink;
        ForeColor = Paper;
        Font = new Font("Segoe UI", 10F);
        AutoScaleMode = AutoScaleMode.Font;
        StartPosition = FormStartPosition.CenterScreen;
        // MinimumSize is larger than ClientSize because it measures the whole window including
        // borders and title bar.
        ClientSize = new Size(886, 539);
        MinimumSize = new Size(902, 578);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(24),
            ColumnCount = 2,
            RowCount = 3
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 63F));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 37F));
        // Three rows: a fixed 128-pixel header, a body that takes the remaining height, and a
        // fixed 51-pixel link row; the columns split the body 63/37 between tabs and actions.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 128F));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 51F));
        Controls.Add(layout);
        var top = new Panel { Dock = DockStyle.Fill, BackColor = Card, Margin = new Padding(3, 3, 3, 12) };
        top.Paint += DrawCrest;
        var wordmark = Label("BRAVOVIO", new Font("Georgia", 32F, FontStyle.Bold), Gold);
        wordmark.Location = new Point(112, 16);
        top.Controls.Add(wordmark);
        // Uses the form's own Segoe UI font; CheckServer later replaces this placeholder text and
        // recolours it.
        status = Label("Sunucu durumu kontrol ediliyor…", Font, Paper);
        status.Location = new Point(118, 76);
        top.Controls.Add(status);
        layout.Controls.Add(top, 0, 0);
        layout.SetColumnSpan(top, 2);
        var tabs = new TabControl { Dock = DockStyle.Fill };
        var guide = new TabPage(" Oyuncu rehberi ") { BackColor = Card };
        var news = new TabPage(" Yenilikler ve duyurular ") { BackColor = Card };
        // Both pages are read once, while the window is being built, so edits to the text files
        // appear only in a newly opened window.
        guide.Controls.Add(ReadPage("guide.txt"));
        news.Controls.Add(ReadPage("news.txt"));
        tabs.TabPages.Add(guide);
        tabs.TabPages.Add(news);
        layout.Controls.Add(tabs, 0, 1);

        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(13), BackColor = Card, RowCount = 5 };
        // The four buttons each get a fixed 44-pixel row, and the fifth row gives the note label
        // all remaining height.
        for (var i = 0; i < 4; i++) panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        play = ActionButton("OYUNA GİR", true);
        repair = ActionButton("Dosyaları denetle / onar");
        refresh = ActionButton("Sunucu durumunu yenile");
        settings = ActionButton("Oyun ve istemci klasörleri");
        note = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, ForeColor = Paper, Padding = new Padding(3, 4, 4, 0) };
        panel.Controls.Add(play, 0, 0);
        panel.Controls.Add(repair, 0, 1);
        panel.Controls.Add(refresh, 0, 2);
        panel.Controls.Add(settings, 0, 3);
        panel.Controls.Add(note, 0, 4);
        layout.Controls.Add(panel, 1, 1);

        var links = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(0, 8, 0, 0) };
        AddLink(links, "Web sitesi", profile.Website);
        AddLink(links, "Forum", profile.Forum);
        AddLink(links, "Resmî oyun dosyaları", Launcher.OfficialUo);
        AddLink(links, "ClassicUO", Launcher.OfficialClassic);
        layout.Controls.Add(links, 0, 2);
        layout.SetColumnSpan(links, 2);

        // CheckFiles runs on a worker thread to keep the window responsive, and any non-empty
        // issue list blocks the launch and is shown instead.
        play.Click += async (_, __) => await Busy(async () =>
        {
            var issues = await Task.Run(() => Launcher.CheckFiles(profile));
            if (issues.Length > 0) ShowProblems(issues);
            else { Launcher.Play(profile); note.Text = "ClassicUO başlatıldı."; }
        });
        repair.Click += async (_, __) => await Busy(Repair);
        refresh.Click += async (_, __) => await Busy(CheckServer);
        // Not wrapped in Busy, because ChoosePaths is synchronous and its dialogs are modal.
        settings.Click += (_, __) => ChoosePaths();
        // Runs once, after the window first appears. An exception from CheckServer reaches Busy,
        // while any exception from the update step is replaced by a fixed note, and a true result
        // from Updates.Run closes the window.
        Shown += async (_, __) => await Busy(async () =>
        {
            await CheckServer();
            try { if (await Updates.Run(profile, false)) Close(); }
            catch { note.Text = "Güncelleme doğrulanamadı veya sunucuya ulaşılamadı."; }
        });
    }

    /// <summary>
    /// Paint handler for the header panel. It draws a seven-point shield outline with a letter
    /// inside, then a rule at y=101 that starts at x=108 and ends 80 pixels short of the form's
    /// client width, for example at 806 when the width is 886. Pen, font and brush are created and
    /// disposed on every paint.
    /// </summary>
    void DrawCrest(object sender, PaintEventArgs args)
    {
        var graphics = args.Graphics;
        graphics.SmoothingMode = SmoothingMode.AntiAlias;
        var points = new[] { new Point(30, 25), new Point(87, 25), new Point(85, 65), new Point(77, 77), new Point(59, 91), new Point(41, 77), new Point(32, 65) };
        using var pen = new Pen(Gold, 2F);
        using var font = new Font("Georgia", 26F, FontStyle.Bold);
        using var brush = new SolidBrush(Gold);
        graphics.DrawPolygon(pen, points);
        graphics.DrawString("E", font, brush, 42F, 33F);
        graphics.DrawLine(pen, 108, 101, ClientSize.Width - 80, 101);
    }

    /// <summary>
    /// AutoSize lets the label fit its text, so callers only need to set Location.
    /// </summary>
    static Label Label(string text, Font font, Color color)
    {
        return new Label { AutoSize = true, Text = text, Font = font, ForeColor = color };
    }

    /// <summary>
    /// A primary button swaps the background and text colours and uses a gold border. Fill docking
    /// makes the button fill its layout cell, and AddLink undoes this for link buttons.
    /// </summary>
    static Button ActionButton(string text, bool primary = false)
    {
        var button = new Button
        {
            Text = text,
            Dock = DockStyle.Fill,
            FlatStyle = FlatStyle.Flat,
            Cursor = Cursors.Hand,
            BackColor = primary ? Gold : Ink,
            ForeColor = primary ? Ink : Paper
        };
        button.FlatAppearance.BorderColor = primary ? Gold : Color.FromArgb(108, 91, 62);
        return button;
    }

    RichTextBox ReadPage(string file)
    {
        return new RichTextBox
        {
            Text = File.ReadAllText(Path.Combine(Launcher.Root, file)),
            Dock = DockStyle.Fill,
            BackColor = Card,
            ForeColor = Paper,
            ReadOnly = true,
            DetectUrls = false,
            BorderStyle = BorderStyle.None,
            Font = new Font("Segoe UI", 11F)
        };
    }

    /// <summary>
    /// The button is disabled when the address is null, empty or whitespace. A failure from
    /// Launcher.Open is shown in the note label rather than thrown.
    /// </summary>
    void AddLink(FlowLayoutPanel panel, string label, string address)
    {
        var button = ActionButton(label);
        button.Dock = DockStyle.None;
        button.AutoSize = true;
        button.Enabled = !string.IsNullOrWhiteSpace(address);
        button.Click += (_, __) =>
        {
            try { Launcher.Open(address); }
            catch (Exception error) { note.Text = error.Message; }
        };
        panel.Controls.Add(button);
    }

    /// <summary>
    /// The colour is reset first so that a previous green or red does not stay on the "not
    /// configured" text. A blank host returns before any network call. For example, a reachable
    /// host with LocalTest set shows the online text plus the local-test suffix in green.
    /// </summary>
    async Task CheckServer()
    {
        status.ForeColor = Paper;
        if (string.IsNullOrWhiteSpace(profile.Host))
        {
            status.Text = "Sunucu adresi yapılandırılmadı";
            return;
        }
        var online = await Launcher.Reachable(profile);
        status.Text = (online ? "Bağlantıya açık" : "Sunucuya ulaşılamıyor") + (profile.LocalTest ? " · Yerel test" : "");
        status.ForeColor = online ? Color.FromArgb(166, 209, 150) : Color.FromArgb(230, 155, 135);
    }

    /// <summary>
    /// Both dialogs must be confirmed before anything changes, so cancelling either one leaves the
    /// profile and the saved paths untouched. The folder dialog starts at the current data folder
    /// only when that folder exists.
    /// </summary>
    void ChoosePaths()
    {
        try
        {
            using var file = new OpenFileDialog { Title = "ClassicUO.exe seç", Filter = "ClassicUO|ClassicUO.exe", CheckFileExists = true };
            using var folder = new FolderBrowserDialog
            {
                Description = "Ultima Online oyun dosyalarının bulunduğu klasörü seç.",
                ShowNewFolderButton = false
            };
            if (file.ShowDialog(this) != DialogResult.OK) return;
            if (Directory.Exists(profile.UoData)) folder.SelectedPath = profile.UoData;
            if (folder.ShowDialog(this) != DialogResult.OK) return;
            profile.ClassicClient = file.FileName;
            profile.UoData = folder.SelectedPath;
            Launcher.SavePaths(profile);
            note.Text = "Oyun ve istemci yolları kaydedildi.";
        }
        catch (Exception error) { note.Text = error.Message; }
    }

    /// <summary>
    /// When the data folder exists, damaged files are found on a worker thread. After the user
    /// confirms and picks a source install, they are restored, and then CheckFiles runs again.
    /// Declining or cancelling returns early and skips the later checks.
    /// </summary>
    async Task Repair()
    {
        if (Directory.Exists(profile.UoData))
        {
            note.Text = "Temel oyun verilerinin dosya özetleri doğrulanıyor…";
            var damaged = await Task.Run(() => AssetRepair.FindDamaged(profile.UoData));
            if (damaged.Length > 0)
            {
                var answer = MessageBox.Show(this,
                    string.Join(Environment.NewLine, damaged) + Environment.NewLine + Environment.NewLine +
                    "Bu dosyaları ayrı ve doğrulanmış bir Ultima Online kurulumundan geri yüklemek ister misin?",
                    "Oyun verisini onar",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question);
                if (answer != DialogResult.Yes) return;
                using var folder = new FolderBrowserDialog
                {
                    Description = "Sağlam Ultima Online 7.0.20.0 kurulumunu seç.",
                    ShowNewFolderButton = false
                };
                if (folder.ShowDialog(this) != DialogResult.OK) return;
                await Task.Run(() => AssetRepair.Restore(profile.UoData, folder.SelectedPath, damaged));
            }
            // Unlike the play handler, this check runs on the UI thread.
            var mythicIssues = Launcher.CheckFiles(profile);
            if (mythicIssues.Length > 0)
            {
                ShowProblems(mythicIssues);
                return;
            }
            // Updates.Run is called only when Updates.Available is true, and the window closes
            // when the run reports true.
            if (Updates.Available(profile) && await Updates.Run(profile, true))
            {
                Close();
                return;
            }
            note.Text = "Temel oyun dosyaları ve Cliloc doğrulandı. Launcher'ı onarmak için kurulum paketini tekrar açabilirsin.";
        }
        else ShowProblems(Launcher.CheckFiles(profile));
    }

    /// <summary>
    /// Lists one issue per line, then a blank line and a fixed hint pointing at the link buttons.
    /// </summary>
    void ShowProblems(string[] issues)
    {
        MessageBox.Show(this,
            string.Join(Environment.NewLine, issues) + Environment.NewLine + Environment.NewLine +
            "Eksik kurulumlar için alttaki resmî indirme bağlantılarını kullanabilirsin.",
            "Dosya denetimi", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    async Task Busy(Func<Task> operation)
    {
        // All four buttons are locked before awaiting so that a second click cannot start another
        // operation at the same time.
        play.Enabled = repair.Enabled = refresh.Enabled = settings.Enabled = false;
        try { await operation(); }
        catch (Exception error) { note.Text = error.Message; }
        finally { if (!IsDisposed) { play.Enabled = !string.IsNullOrWhiteSpace(profile.Host); repair.Enabled = refresh.Enabled = settings.Enabled = true; } }
    }
}
