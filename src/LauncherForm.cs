/*
 * Chooses the game folder, then fetches the news file and the version manifest in parallel, and
 * turns the main button into Play, Install or Update. Pressing it either starts the game or
 * downloads the archive into temp. A worker task then verifies the archive with Hashes.Verify and
 * unpacks it with Unpack.Extract, and BeginInvoke hands the result back to Done on the UI thread.
 * remote must be parsed before Ready or Download can run. busy blocks re-entry while a download is
 * in flight, and ready decides whether OnMain plays or downloads.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

public class LauncherForm : Form
{
    /// <summary>
    /// Read once when the type initialises; the PIRATES_HOST environment variable overrides the
    /// default, and the news, version and download addresses are built by appending paths to it.
    /// </summary>
    private static readonly string Host = Environment.GetEnvironmentVariable("PIRATES_HOST") ?? "https://game-portal.example";

    // Какое имя имеет сам лаунчер — сюда же смотрит обновление себя
    // (App.SelfUpdate), чтобы не подменить запущенный лаунчер при распаковке.
    private const string SelfName = "PiratesLauncher.exe";

    /// <summary>
    /// Target folder for install and play; it changes only in the constructor or in PickFolder,
    /// which refuses while busy.
    /// </summary>
    private string gameDir;
    private string localBuild;
    /// <summary>
    /// Stays null until OnVersion parses a manifest that names pc.file; Ready, Download, OnProgress
    /// and Done all dereference it.
    /// </summary>
    private VersionFile remote;
    /// <summary>
    /// Set by Download, read when the download completes, and deleted in Done whether or not the
    /// install succeeded.
    /// </summary>
    private string zipPath;
    /// <summary>
    /// True from Download until Done or Failed; PickFolder, Ready and OnMain all return early while
    /// it is set.
    /// </summary>
    private bool busy;
    private bool ready; // true — можно играть (игра стоит и сборка свежая)

    private Label lblBuild;
    private Label lblStatus;
    private Label lblPath;
    private Button btnMain;
    private Button btnSite;
    private Button btnVk;
    private Button btnPath;
    private ProgressBar bar;
    private FlowLayoutPanel newsBox;

    /// <summary>
    /// Stays on Host unless news.json supplies links.site.
    /// </summary>
    private string siteUrl = Host;
    /// <summary>
    /// Empty keeps the VK button hidden, and Open ignores an empty link.
    /// </summary>
    private string vkUrl = "";

    /// <summary>
    /// Folder priority: a game beside the launcher or in its Pirates subfolder, then a remembered
    /// folder that holds Pirates.exe, then a remembered folder even without the game, and only then
    /// the suggested default.
    /// </summary>
    public LauncherForm(string launcherDir)
    {
        string inside = Game.Dir(launcherDir);
        string remembered = Game.Remembered();
        if (Game.Installed(inside))
        {
            gameDir = inside;
        }
        else if (remembered.Length > 0 && Game.Installed(remembered))
        {
            gameDir = remembered;
        }
        else if (remembered.Length > 0)
        {
            gameDir = remembered;
        }
        else
        {
            gameDir = Game.Suggest();
        }
        // Empty when build-id.txt is missing, which makes Ready offer a download instead of play.
        localBuild = Game.LocalBuild(gameDir);
        // Build must run before Check, because Check's completion handlers write into the labels
        // and buttons that Build creates.
        Build();
        Check();
    }

    private void Build()
    {
        this.Text = "Пираты: Кровь и золото";
        ClientSize = new Size(880, 520);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        // The palette fields are static readonly, so they are already set before this instance
        // code runs.
        this.BackColor = Ink;
        this.ForeColor = Pale;
        this.Font = new Font("Segoe UI", 9.75f);

        Label title = new Label();
        title.Text = "Пираты";
        title.ForeColor = Gold;
        title.Font = new Font("Segoe UI", 22, FontStyle.Bold);
        title.SetBounds(24, 16, 400, 40);
        this.Controls.Add(title);

        Label sub = new Label();
        sub.Text = "Кровь и золото";
        sub.ForeColor = Gold;
        sub.Font = new Font("Segoe UI", 12);
        sub.SetBounds(26, 58, 400, 24);
        this.Controls.Add(sub);

        Label newsTitle = new Label();
        newsTitle.Text = "Новости";
        newsTitle.ForeColor = Dim;
        newsTitle.SetBounds(26, 96, 200, 20);
        this.Controls.Add(newsTitle);

        newsBox = new FlowLayoutPanel();
        newsBox.SetBounds(24, 118, 540, 376);
        newsBox.BackColor = Panel;
        newsBox.AutoScroll = true;
        newsBox.FlowDirection = FlowDirection.TopDown;
        newsBox.WrapContents = false;
        newsBox.Padding = new Padding(12, 10, 12, 10);
        this.Controls.Add(newsBox);

        lblBuild = new Label();
        lblBuild.ForeColor = Dim;
        lblBuild.SetBounds(592, 118, 264, 60);
        this.Controls.Add(lblBuild);

        btnMain = new Button();
        btnMain.SetBounds(592, 190, 264, 52);
        btnMain.FlatStyle = FlatStyle.Flat;
        btnMain.BackColor = Panel;
        btnMain.ForeColor = Gold;
        btnMain.Font = new Font("Segoe UI", 13, FontStyle.Bold);
        btnMain.Text = "Проверяем…";
        // Stays disabled until Ready or OnVersionFailed decides what the button means.
        btnMain.Enabled = false;
        btnMain.Click += OnMain;
        this.Controls.Add(btnMain);

        bar = new ProgressBar();
        bar.SetBounds(592, 252, 264, 10);
        // A scale of 1000 gives tenth-of-a-percent steps; OnProgress multiplies a 0..1 fraction by
        // it.
        bar.Maximum = 1000;
        bar.Visible = false;
        this.Controls.Add(bar);

        lblStatus = new Label();
        lblStatus.ForeColor = Dim;
        lblStatus.SetBounds(592, 268, 264, 80);
        this.Controls.Add(lblStatus);

        lblPath = new Label();
        lblPath.ForeColor = Dim;
        lblPath.SetBounds(592, 352, 264, 34);
        this.Controls.Add(lblPath);

        btnPath = MakeLink("Выбрать папку…", 592, 386);
        btnPath.Click += delegate { PickFolder(); };
        this.Controls.Add(btnPath);

        btnSite = MakeLink("Сайт игры", 592, 434);
        btnSite.Click += delegate { Open(siteUrl); };
        this.Controls.Add(btnSite);

        btnVk = MakeLink("Группа ВК", 592, 466);
        btnVk.Click += delegate { Open(vkUrl); };
        // Shown only once news.json provides a VK link.
        btnVk.Visible = false;
        this.Controls.Add(btnVk);

        ShowPath();
        SetBuildLine("проверяем…");
    }

    private Button MakeLink(string text, int x, int y)
    {
        Button b = new Button();
        b.SetBounds(x, y, 264, 28);
        b.FlatStyle = FlatStyle.Flat;
        b.BackColor = Ink;
        b.ForeColor = Pale;
        b.Text = text;
        return b;
    }

    private void ShowPath()
    {
        bool installed = Game.Installed(gameDir);
        lblPath.Text = (installed ? "Игра стоит в:" : "Поставим в:") + Environment.NewLine + Short(gameDir);
        // The folder can be changed only while the game is not installed there.
        btnPath.Visible = !installed;
    }

    private static string Short(string path)
    {
        if (path == null)
        {
            return "";
        }
        // Paths longer than 40 characters keep the first 18 and the last 20 characters around an
        // ellipsis. For example, a 50-character path shows characters 0–17, then "…", then
        // characters 30–49.
        return path.Length <= 40 ? path : path.Substring(0, 18) + "…" + path.Substring(path.Length - 20);
    }

    // Куда ставить — игрок может выбрать сам, если диск или папка не те.
    // Человек всегда выбирает место установки; мы только предлагаем понятное.
    private void PickFolder()
    {
        // Extraction and Done read gameDir during a download, so the folder must not change then.
        if (busy)
        {
            return;
        }
        using (FolderBrowserDialog dlg = new FolderBrowserDialog())
        {
            dlg.Description = "Куда поставить игру";
            dlg.ShowNewFolderButton = true;
            string start = gameDir;
            try
            {
                if (!Directory.Exists(start))
                {
                    // A folder that does not exist yet, such as the suggested one, opens the
                    // dialog at its parent; a path that makes this throw leaves the dialog at its
                    // default.
                    start = Path.GetDirectoryName(start);
                }
            }
            catch
            {
                start = null;
            }
            if (!string.IsNullOrEmpty(start) && Directory.Exists(start))
            {
                dlg.SelectedPath = start;
            }
            if (dlg.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }
            string chosen = dlg.SelectedPath;
            bool empty = true;
            try
            {
                empty = Directory.GetFileSystemEntries(chosen).Length == 0;
            }
            catch
            {
                // A folder that cannot be listed counts as non-empty, so the game goes into a
                // Pirates subfolder rather than mixing with unknown files.
                empty = false;
            }
            if (!empty && !Game.Installed(chosen))
            {
                // Choosing a non-empty folder without the game, say D:\Games, installs into
                // D:\Games\Pirates; an empty folder or an existing install is used as is.
                chosen = Path.Combine(chosen, "Pirates");
            }
            gameDir = chosen;
            localBuild = Game.LocalBuild(gameDir);
            ShowPath();
            // Without a manifest yet the button stays as it is; OnVersion will call Ready later.
            SetBuildLine(remote != null ? remote.build : "проверяем…");
            if (remote != null)
            {
                Ready();
            }
        }
    }

    private void SetBuildLine(string remoteText)
    {
        // localBuild must be non-null here; Game.LocalBuild returns an empty string rather than
        // null.
        lblBuild.Text = "Ваша сборка: " +
            (localBuild.Length > 0 ? localBuild : "игра не установлена") + Environment.NewLine +
            "На сайте: " + remoteText;
    }

    private void Status(string s, Color c)
    {
        lblStatus.ForeColor = c;
        lblStatus.Text = s;
    }

    // Новости — текстом: вёрстки сайта нам бы всё равно не нарисовать.
    private void ShowNews(NewsItem[] items)
    {
        newsBox.Controls.Clear();
        if (items == null || items.Length == 0)
        {
            Label empty = new Label();
            empty.Text = "Новостей нет.";
            empty.ForeColor = Dim;
            empty.AutoSize = true;
            newsBox.Controls.Add(empty);
            return;
        }
        foreach (NewsItem it in items)
        {
            Label title = new Label();
            // The date prefix is dropped when it is empty or when the title already contains the
            // date text, so it never appears twice.
            string date = string.IsNullOrEmpty(it.date) || ((it.title ?? "").IndexOf(it.date, StringComparison.Ordinal) >= 0)
                ? "" : it.date + "  ";
            title.Text = date + (it.title ?? "");
            title.ForeColor = Gold;
            title.Font = new Font("Segoe UI", 10, FontStyle.Bold);
            title.AutoSize = true;
            // A height of 0 lets AutoSize grow downward while the width cap makes the text wrap
            // inside the panel.
            title.MaximumSize = new Size(490, 0);
            title.Margin = new Padding(0, 6, 0, 2);
            newsBox.Controls.Add(title);

            Label body = new Label();
            body.Text = it.text ?? "";
            body.ForeColor = Pale;
            body.AutoSize = true;
            body.MaximumSize = new Size(490, 0);
            body.Margin = new Padding(0, 0, 0, 10);
            newsBox.Controls.Add(body);
        }
    }

    private void Check()
    {
        // The two requests are independent: a failed news request only empties the news list,
        // while a failed version request goes to OnVersionFailed.
        Web nws = new Web();
        nws.Encoding = System.Text.Encoding.UTF8;
        nws.DownloadStringCompleted += OnNews;
        try
        {
            nws.DownloadStringAsync(new Uri(Host + "/news.json"));
        }
        catch
        {
            // Новости не вышли — лаунчер работает и без них.
        }

        Web v = new Web();
        v.Encoding = System.Text.Encoding.UTF8;
        v.DownloadStringCompleted += OnVersion;
        try
        {
            // t — против кэша: иначе прокси может отдать старый version.json, и
            // лаунчер скачает старую сборку.
            v.DownloadStringAsync(new Uri(Host + "/download/version.json?t=" + DateTime.UtcNow.Ticks));
        }
        catch
        {
            // Catches synchronous failures, such as a Host value that is not a valid URI;
            // asynchronous errors arrive in OnVersion instead.
            OnVersionFailed();
        }
    }

    private void OnNews(object sender, DownloadStringCompletedEventArgs e)
    {
        if (e.Error != null || e.Cancelled)
        {
            // No news in any form still leaves the panel with its "no news" line instead of blank
            // space.
            ShowNews(null);
            return;
        }
        NewsFile json = null;
        try
        {
            json = Json.Parse<NewsFile>(e.Result);
        }
        catch
        {
            json = null;
        }
        if (json != null && json.links != null)
        {
            if (!string.IsNullOrEmpty(json.links.site))
            {
                siteUrl = json.links.site;
            }
            if (!string.IsNullOrEmpty(json.links.vk))
            {
                vkUrl = json.links.vk;
                btnVk.Visible = true;
            }
        }
        ShowNews(json != null ? json.news : null);
    }

    private void OnVersion(object sender, DownloadStringCompletedEventArgs e)
    {
        if (e.Error != null || e.Cancelled)
        {
            OnVersionFailed();
            return;
        }
        // Сервер вернул мусор (страница ошибки, а не наш файл) — это та же
        // беда, что нет связи: играем на том, что есть.
        try
        {
            remote = Json.Parse<VersionFile>(e.Result);
        }
        catch
        {
            remote = null;
        }
        // A manifest without pc.file is treated like no connection, because Download needs that
        // name for both the temp file and the request.
        if (remote == null || remote.pc == null || string.IsNullOrEmpty(remote.pc.file))
        {
            OnVersionFailed();
            return;
        }
        SetBuildLine(remote.build + (string.IsNullOrEmpty(remote.date) ? "" : "  (" + remote.date + ")"));
        Ready();
    }

    private void Ready()
    {
        // Ignored while downloading so that a folder change cannot re-enable the button midway,
        // and ignored before the manifest arrives.
        if (remote == null || busy)
        {
            return;
        }
        bool installed = Game.Installed(gameDir);
        // Fresh needs the exe present and an exact, case-sensitive match of build ids; an empty
        // local id is never fresh. With local "105" and remote "106" the button reads "Обновить".
        bool fresh = installed && localBuild.Length > 0 && localBuild == remote.build;
        ready = fresh;
        btnMain.Enabled = true;
        btnMain.Text = fresh ? "Играть" : (installed ? "Обновить" : "Установить игру");
        Status(fresh
            ? "Установлена последняя версия."
            : "Загрузка игры: " + Mb(remote.pc.size) + " МБ.",
            Dim);
    }

    private void OnVersionFailed()
    {
        SetBuildLine("проверить не удалось");
        bool installed = Game.Installed(gameDir);
        // Without a manifest there is nothing to download, so an installed game can still be
        // played and a missing one leaves the button disabled.
        ready = installed;
        btnMain.Enabled = installed;
        btnMain.Text = installed ? "Играть" : "Нет связи";
        Status(installed
            ? "Не удалось проверить обновление — играем на том, что есть."
            : "Нет связи с сайтом, а игра ещё не установлена. Попробуйте позже.",
            Warn);
    }

    private void OnMain(object sender, EventArgs e)
    {
        if (busy)
        {
            return;
        }
        if (ready)
        {
            Play();
            return;
        }
        Download();
    }

    private void Play()
    {
        string exe = Path.Combine(gameDir, Game.ExeName);
        if (!File.Exists(exe))
        {
            Status("Не нашёл " + exe, Warn);
            return;
        }
        try
        {
            ProcessStartInfo psi = new ProcessStartInfo(exe);
            psi.WorkingDirectory = gameDir;
            Process.Start(psi);
            // The launcher closes only after the game process has started; on failure it stays
            // open with the error.
            this.Close();
        }
        catch (Exception ex)
        {
            Status("Игра не запустилась: " + ex.Message, Warn);
        }
    }

    private void Download()
    {
        // busy is set first so repeated clicks, folder changes and Ready calls are ignored during
        // the download.
        busy = true;
        btnMain.Enabled = false;
        bar.Visible = true;
        bar.Value = 0;
        Status("Загружаем…", Dim);

        // A fixed temp folder shared across runs; a stale archive of the same name is removed, and
        // a failed delete is ignored.
        string work = Path.Combine(Path.GetTempPath(), "pirates-update");
        Directory.CreateDirectory(work);
        zipPath = Path.Combine(work, remote.pc.file);
        try
        {
            if (File.Exists(zipPath))
            {
                File.Delete(zipPath);
            }
        }
        catch
        {
        }

        Web dl = new Web();
        dl.DownloadProgressChanged += OnProgress;
        dl.DownloadFileCompleted += OnDownloaded;
        try
        {
            // The file name is escaped for the URL but used unescaped as the local temp file name.
            dl.DownloadFileAsync(new Uri(Host + "/download/" + Uri.EscapeDataString(remote.pc.file)), zipPath);
        }
        catch (Exception ex)
        {
            Failed("не скачалось: " + ex.Message);
        }
    }

    private void OnProgress(object sender, DownloadProgressChangedEventArgs e)
    {
        // When the server sends no length, TotalBytesToReceive is not positive and the manifest
        // size is used instead; the fraction is clamped to 0..1. For example, 50 MB of 200 MB
        // gives 0.25, so the bar shows 250.
        long total = e.TotalBytesToReceive > 0 ? e.TotalBytesToReceive : remote.pc.size;
        double f = total > 0 ? (double)e.BytesReceived / total : 0;
        if (f < 0)
        {
            f = 0;
        }
        if (f > 1)
        {
            f = 1;
        }
        bar.Value = (int)(f * bar.Maximum);
        Status("Загружаем: " + Mb(e.BytesReceived) + " из " + Mb(total) + " МБ", Dim);
    }

    private void OnDownloaded(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
    {
        if (e.Cancelled)
        {
            Failed("загрузка отменена");
            return;
        }
        if (e.Error != null)
        {
            Failed("не скачалось: " + e.Error.Message);
            return;
        }
        bar.Value = bar.Maximum;
        Status("Проверяем загруженное…", Dim);

        // The archive path and the manifest values are copied into locals before the worker
        // starts; gameDir is still read from the field.
        string zip = zipPath;
        long size = remote.pc.size;
        string sha = remote.pc.sha256;

        // Hashing and extraction run off the UI thread so the window keeps responding; BeginInvoke
        // brings the result back because controls may only be touched on the UI thread.
        Task.Factory.StartNew(delegate
        {
            string check = Hashes.Verify(zip, size, sha);
            string err = null;
            int files = 0;
            if (check == null)
            {
                // SelfName makes a launcher inside the archive that lands on the running exe go to
                // .launcher-update instead.
                files = Unpack.Extract(zip, gameDir, SelfName, out err);
            }
            // A verification message wins; extraction was skipped in that case, so files stays 0.
            string problem = check != null ? check : err;
            this.BeginInvoke((MethodInvoker)delegate { Done(problem, files); });
        });
    }

    private void Done(string problem, int files)
    {
        try
        {
            File.Delete(zipPath);
        }
        catch
        {
        }
        if (problem != null)
        {
            Failed(problem);
            return;
        }
        busy = false;
        bar.Visible = false;
        ready = true;
        btnMain.Enabled = true;
        btnMain.Text = "Играть";
        // Re-read from the build-id.txt the archive just delivered; the build line shows the
        // manifest's build.
        localBuild = Game.LocalBuild(gameDir);
        SetBuildLine(remote.build);
        // The folder is remembered only after a successful install.
        Game.Remember(gameDir);
        ShowPath();
        Status("Готово: файлов " + files + ". Сборка " + localBuild + ".", Dim);

        // Нового себя — отдельно, и потом он сам перезапустится. Игру это не трогает.
        if (App.SelfUpdate(gameDir))
        {
            // SelfUpdate returns true only when gameDir is the running launcher's own folder and a
            // new launcher is waiting in .launcher-update; the form then closes so the helper
            // process can replace the exe.
            this.Close();
        }
    }

    private void Failed(string why)
    {
        busy = false;
        bar.Visible = false;
        btnMain.Enabled = true;
        // After a failed update an existing install can still be played; otherwise the button
        // reads "Повторить" and runs Download again.
        ready = Game.Installed(gameDir);
        btnMain.Text = ready ? "Играть" : "Повторить";
        Status("Обновление не удалось: " + why, Warn);
    }

    private static string Mb(long bytes)
    {
        // Divides by 1048576 and prints one decimal in the current culture; 157286400 bytes
        // becomes "150.0" or "150,0".
        return (bytes / 1048576.0).ToString("0.0", System.Globalization.CultureInfo.CurrentCulture);
    }

    private void Open(string url)
    {
        // An empty link, such as a VK link news.json never supplied, does nothing; failures to
        // open a link show in the status line.
        if (string.IsNullOrEmpty(url))
        {
            return;
        }
        try
        {
            Process.Start(url);
        }
        catch (Exception ex)
        {
            Status("Не вышло открыть ссылку: " + ex.Message, Warn);
        }
    }

    /// <summary>
    /// The palette is static, so Build and the handlers share one set of colours.
    /// </summary>
    private static readonly Color Ink = Color.FromArgb(16, 22, 31);
    private static readonly Color Panel = Color.FromArgb(24, 32, 44);
    private static readonly Color Gold = Color.FromArgb(216, 180, 90);
    private static readonly Color Pale = Color.FromArgb(196, 204, 214);
    private static readonly Color Dim = Color.FromArgb(138, 148, 162);
    private static readonly Color Warn = Color.FromArgb(214, 122, 96);
}
