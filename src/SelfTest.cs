/*
 * Runs the launcher's self-test and returns 0 only when no check failed, otherwise 1. It creates a
 * unique temp root, saves the user's remembered-folder file, and points PIRATES_HOST at a free
 * loopback port before any launcher form exists. It then compiles a tiny probe program and runs
 * the checks in a fixed order. The first check runs before the stub HTTP server starts, and
 * VersionButton relies on the game that InstallAndPlay left in root/game. The checks share the
 * static root, the probe path and the site dictionary, which the listener callback serves by
 * request path. The finally block closes the server, restores the memo file and deletes the temp
 * root.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

// Самопроверка (-selftest): классы лаунчера в той же связке, что и в игре.
// Окон не показывает, в сеть ходит только на 127.0.0.1, за собой убирает.
public static class SelfTest
{
    /// <summary>
    /// Only Check changes these counters, and Run turns failed into the process exit code.
    /// </summary>
    private static int passed;
    private static int failed;
    /// <summary>
    /// Unique temp folder that every Dir() path and archive lives under; Run deletes it recursively
    /// at the end.
    /// </summary>
    private static string root;
    /// <summary>
    /// Path of the compiled probe, used as Pirates.exe inside test archives and as the new launcher
    /// in ApplyOk. Each launch writes started.txt into the probe's working directory, which is how
    /// checks detect that it ran.
    /// </summary>
    private static string tinyExe;
    // Что отдаёт сайт-заглушка: путь — содержимое.
    private static readonly ConcurrentDictionary<string, byte[]> site = new ConcurrentDictionary<string, byte[]>();

    public static int Run()
    {
        // The "N" format gives 32 hex digits without dashes, so each run gets its own folder.
        root = Path.Combine(Path.GetTempPath(), "pirates-selftest-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        string memo = Game.MemoFile();
        // A null here means the memo file did not exist, and the finally block then deletes the
        // file instead of rewriting it.
        byte[] memoWas = File.Exists(memo) ? File.ReadAllBytes(memo) : null;
        int port = FreePort();
        // Host читается один раз: до первой формы.
        Environment.SetEnvironmentVariable("PIRATES_HOST", "http://127.0.0.1:" + port);
        HttpListener http = null;
        try
        {
            // Tiny throws if compilation fails; the exception leaves Run after the finally block
            // has cleaned up, so no summary line is printed.
            tinyExe = Tiny();
            // Сначала — пока на порту никто не слушает.
            Check("версия без ответа сайта", NoAnswer);
            // Starting the server only after NoAnswer lets that check see a refused connection.
            http = Serve(port);
            Check("старт: папка игры", StartFolder);
            Check("битая загрузка", BadDownload);
            Check("установка, новости, игра", InstallAndPlay);
            // Expects game 1.2.3 already installed in root/game by InstallAndPlay.
            Check("кнопка по version.json", VersionButton);
            Check("Hashes.Verify", Verify);
            Check("Json.Parse", JsonParse);
            Check("Unpack.Extract", Extract);
            Check("Game.Dir и Game.LocalBuild", GameFiles);
            Check("--apply-launcher: ошибки", ApplyErrors);
            Check("--apply-launcher: замена", ApplyOk);
        }
        finally
        {
            // Still null when an exception was thrown before Serve ran.
            if (http != null)
            {
                http.Close();
            }
            if (memoWas != null)
            {
                File.WriteAllBytes(memo, memoWas);
            }
            else
            {
                File.Delete(memo);
                // A non-recursive delete throws on a non-empty folder, so existing contents keep
                // the folder; the exception is swallowed.
                try
                {
                    // Пустую папку памяти, если её не было, тоже убираем.
                    Directory.Delete(Path.GetDirectoryName(memo), false);
                }
                catch
                {
                }
            }
            try
            {
                // Failure here, for example while a file is still in use, is ignored so the
                // summary is still printed.
                Directory.Delete(root, true);
            }
            catch
            {
            }
        }
        Console.WriteLine(passed + " passed, " + failed + " failed");
        return failed == 0 ? 0 : 1;
    }

    /// <summary>
    /// Any exception from the action counts as a failure. Its message is flattened to one line, and
    /// the remaining checks still run.
    /// </summary>
    private static void Check(string name, Action a)
    {
        try
        {
            a();
            passed++;
            Console.WriteLine("ok   " + name);
        }
        catch (Exception ex)
        {
            failed++;
            Console.WriteLine("FAIL " + name + ": " + ex.Message.Replace(Environment.NewLine, " / "));
        }
    }

    private static void Expect(bool ok, string why)
    {
        if (!ok)
        {
            throw new Exception(why);
        }
    }

    /// <summary>
    /// Uses object.Equals on boxed values, so the types must match as well: Same(5L, size) passes
    /// for a long 5, while Same(5, size) would fail.
    /// </summary>
    private static void Same(object want, object got, string what)
    {
        Expect(Equals(want, got), what + ": ждали «" + want + "», вышло «" + got + "»");
    }

    // ---- окно лаунчера

    private static void NoAnswer()
    {
        // A remembered folder that does not exist, together with no server, leaves no game and no
        // connection.
        Game.Remember(Path.Combine(root, "none"));
        using (LauncherForm f = Open(Dir("launcher-none")))
        {
            Button main = Get<Button>(f, "btnMain");
            Same("Нет связи", main.Text, "кнопка");
            Expect(!main.Enabled, "кнопка без игры и без связи нажимается");
            Expect(Texts(f).Contains("Новостей нет."), "нет «Новостей нет.»");
        }
    }

    private static void StartFolder()
    {
        string beside = Dir("beside");
        string remembered = Path.Combine(root, "remembered");
        Game.Remember(remembered);
        // No game exe sits beside the launcher yet, so the form falls back to the remembered
        // folder.
        Same(remembered, GameDir(beside), "без игры рядом — запомненная");
        File.WriteAllText(Path.Combine(beside, Game.ExeName), "");
        Same(beside, GameDir(beside), "игра рядом с лаунчером");
        // With no memo file and an empty launcher folder, the form must use Game.Suggest().
        File.Delete(Game.MemoFile());
        Same(Game.Suggest(), GameDir(Dir("empty")), "ничего не запомнено");
    }

    private static void InstallAndPlay()
    {
        string game = Path.Combine(root, "game");
        Game.Remember(game);
        // The archive is also written to disk only so Hashes.Sha256 can hash it.
        byte[] zip = Zip(true, "1.2.3");
        File.WriteAllBytes(Path.Combine(root, "game.zip"), zip);
        site["/download/game.zip"] = zip;
        site["/download/version.json"] = Encoding.UTF8.GetBytes(
            Version("1.2.3", zip.Length, Hashes.Sha256(Path.Combine(root, "game.zip")).ToUpperInvariant(), "game.zip"));
        // The news JSON carries an unknown "extra" field. The first item is expected to render as
        // "01.05  Штиль" (date, two spaces, title). The second title already starts with its date
        // and is expected to appear unchanged.
        site["/news.json"] = Encoding.UTF8.GetBytes("{\"links\":{\"site\":\"http://127.0.0.1/s\",\"vk\":\"http://127.0.0.1/vk\"}," +
            "\"news\":[{\"date\":\"01.05\",\"title\":\"Штиль\",\"text\":\"Тихо.\"}," +
            "{\"date\":\"02.05\",\"title\":\"02.05: Шторм\",\"text\":\"Качает.\"}],\"extra\":1}");
        LauncherForm f = Open(Dir("launcher-install"));
        // Removing the memo after the form opened means the later Remembered check only passes if
        // installation stores the folder again.
        File.Delete(Game.MemoFile());
        try
        {
            Button main = Get<Button>(f, "btnMain");
            Same("Установить игру", main.Text, "кнопка");
            List<string> texts = Texts(f);
            Expect(texts.Contains("01.05  Штиль") && texts.Contains("02.05: Шторм") && texts.Contains("Качает."), "новости: " + string.Join(" | ", texts.ToArray()));
            Same("http://127.0.0.1/s", Get<string>(f, "siteUrl"), "ссылка на сайт");
            Same("http://127.0.0.1/vk", Get<string>(f, "vkUrl"), "ссылка на ВК");

            // Installs from the stub site; the button turns into «Играть» when done.
            Click(main);
            Pump("«Играть»", () => main.Text == "Играть");
            Expect(File.Exists(Path.Combine(game, "data", "sea.txt")), "файлы игры не разложены");
            Same("1.2.3", Game.LocalBuild(game), "сборка");
            Expect(Get<Label>(f, "lblBuild").Text.StartsWith("Ваша сборка: 1.2.3"), "строка сборки: " + Get<Label>(f, "lblBuild").Text);
            Same(game, Game.Remembered(), "запомненная папка");

            // The second click runs the installed probe, which writes started.txt in the game
            // folder, and the form is then expected to dispose itself.
            Click(main);
            Pump("запуска игры", () => File.Exists(Path.Combine(game, "started.txt")));
            Pump("закрытия окна", () => f.IsDisposed);
        }
        finally
        {
            f.Dispose();
        }
    }

    // Битая или не скачавшаяся загрузка ничего не ставит и предлагает повторить.
    private static void BadDownload()
    {
        string game = Path.Combine(root, "bad");
        Game.Remember(game);
        byte[] zip = Zip(true, "1");
        site["/download/bad.zip"] = zip;
        // Each row holds the version.json text and a fragment expected in the status label. The
        // second row names a file the site does not have, so the download gets a 404.
        string[][] cases =
        {
            new[] { Version("1", zip.Length, new string('0', 64), "bad.zip"), "контрольная сумма" },
            new[] { Version("1", zip.Length, "", "missing.zip"), "не скачалось" },
        };
        foreach (string[] c in cases)
        {
            site["/download/version.json"] = Encoding.UTF8.GetBytes(c[0]);
            using (LauncherForm f = Open(Dir("launcher-bad")))
            {
                Button main = Get<Button>(f, "btnMain");
                Same("Установить игру", main.Text, "кнопка");
                Click(main);
                Pump("«Повторить»", () => main.Text == "Повторить");
                Expect(Get<Label>(f, "lblStatus").Text.Contains(c[1]), "причина: " + Get<Label>(f, "lblStatus").Text);
                // The target folder must not even be created when the download or the hash fails.
                Expect(!Directory.Exists(game), "ничего не должно было встать");
            }
        }
    }

    private static void VersionButton()
    {
        // Игра 1.2.3 уже стоит (после прошлой проверки).
        string[][] cases =
        {
            new[] { Version("1.2.3", 1, "", "game.zip"), "Играть", "Установлена" },
            new[] { Version("1.2.4", 1, "", "game.zip"), "Обновить", "Загрузка игры" },
            new[] { "<html>ошибка</html>", "Играть", "Не удалось проверить" },
            new[] { Version("1.2.4", 1, "", ""), "Играть", "Не удалось проверить" },
        };
        string started = Path.Combine(root, "game", "started.txt");
        Game.Remember(Path.Combine(root, "game"));
        foreach (string[] c in cases)
        {
            site["/download/version.json"] = Encoding.UTF8.GetBytes(c[0]);
            using (LauncherForm f = Open(Dir("launcher-version")))
            {
                Button main = Get<Button>(f, "btnMain");
                Same(c[1], main.Text, c[0]);
                Expect(main.Enabled, c[0] + ": кнопка не нажимается");
                Expect(Get<Label>(f, "lblStatus").Text.StartsWith(c[2]), c[0] + ": " + Get<Label>(f, "lblStatus").Text);
                if (c[1] == "Играть")
                {
                    // Deleting the marker first makes the wait below detect a new launch.
                    File.Delete(started);
                    Click(main);
                    Pump("запуска игры", () => File.Exists(started));
                }
            }
        }
    }

    // Окно не показываем, но дескриптор нужен для BeginInvoke; ждём оба ответа сайта.
    private static LauncherForm Open(string launcherDir)
    {
        LauncherForm f = new LauncherForm(launcherDir);
        // Reading Handle forces the window handle to be created without showing the form.
        IntPtr h = f.Handle;
        Button main = Get<Button>(f, "btnMain");
        FlowLayoutPanel news = Get<FlowLayoutPanel>(f, "newsBox");
        // Waits until the button has left its checking state and the news panel holds at least one
        // control, meaning both site answers were handled.
        Pump("ответа сайта", () => main.Text != "Проверяем…" && news.Controls.Count > 0);
        return f;
    }

    // PerformClick у непоказанного окна ничего не делает (CanSelect), поэтому — OnClick, как у настоящего щелчка.
    private static void Click(Button b)
    {
        try
        {
            // OnClick is protected, so it is reached through reflection; unwrapping
            // TargetInvocationException lets Check report the real error.
            typeof(Button).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(b, new object[] { EventArgs.Empty });
        }
        catch (TargetInvocationException ex)
        {
            throw ex.InnerException;
        }
    }

    /// <summary>
    /// Opens a form for the given launcher folder and returns the folder it chose, read from its
    /// private gameDir field.
    /// </summary>
    private static string GameDir(string launcherDir)
    {
        using (LauncherForm f = Open(launcherDir))
        {
            return Get<string>(f, "gameDir");
        }
    }

    private static T Get<T>(object o, string field)
    {
        // Reads a private instance field by name. If no field has that name, GetField returns null
        // and this throws NullReferenceException, which Check records as a failure.
        return (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
    }

    /// <summary>
    /// Collects the texts of all descendant controls depth-first, without the text of c itself.
    /// </summary>
    private static List<string> Texts(Control c)
    {
        List<string> all = new List<string>();
        foreach (Control x in c.Controls)
        {
            all.Add(x.Text);
            all.AddRange(Texts(x));
        }
        return all;
    }

    // Крутим очередь сообщений, пока не сбудется; не дольше 20 секунд.
    private static void Pump(string what, Func<bool> done)
    {
        // DoEvents lets callbacks queued through BeginInvoke run on this thread; the 20 ms sleep
        // keeps the loop from spinning.
        DateTime end = DateTime.UtcNow.AddSeconds(20);
        while (!done())
        {
            Expect(DateTime.UtcNow < end, "не дождались: " + what);
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    // ---- сайт-заглушка на 127.0.0.1

    private static int FreePort()
    {
        // Port 0 lets the OS choose a free loopback port, and stopping the listener releases it
        // for HttpListener.
        TcpListener t = new TcpListener(IPAddress.Loopback, 0);
        t.Start();
        int port = ((IPEndPoint)t.LocalEndpoint).Port;
        t.Stop();
        return port;
    }

    // Запросы принимаются асинхронно: поток, висящий в GetContext, Mono при выходе обрывает с аварией.
    private static HttpListener Serve(int port)
    {
        HttpListener l = new HttpListener();
        l.Prefixes.Add("http://127.0.0.1:" + port + "/");
        l.Start();
        l.BeginGetContext(Answer, l);
        return l;
    }

    private static void Answer(IAsyncResult ar)
    {
        // The next BeginGetContext is queued before this request is answered, so later requests
        // are accepted meanwhile. After Close, EndGetContext throws and the catch ends the chain.
        HttpListener l = (HttpListener)ar.AsyncState;
        try
        {
            HttpListenerContext c = l.EndGetContext(ar);
            l.BeginGetContext(Answer, l);
            byte[] body;
            // Lookup uses only the path without the query; an unknown path gets a 404 with an
            // empty body.
            site.TryGetValue(c.Request.Url.AbsolutePath, out body);
            if (body == null)
            {
                c.Response.StatusCode = 404;
            }
            else
            {
                c.Response.ContentLength64 = body.Length;
                c.Response.OutputStream.Write(body, 0, body.Length);
            }
            c.Response.Close();
        }
        catch
        {
            // Сайт закрыт — запросов больше нет.
        }
    }

    /// <summary>
    /// Builds version.json by plain concatenation with no escaping, so the arguments must not
    /// contain quotes.
    /// </summary>
    private static string Version(string build, long size, string sha, string file)
    {
        return "{\"build\":\"" + build + "\",\"date\":\"2026-05-01\",\"pc\":{\"file\":\"" + file +
            "\",\"size\":" + size + ",\"sha256\":\"" + sha + "\"}}";
    }

    // ---- правила, на которых стоят задачи

    private static void Verify()
    {
        string f = Path.Combine(root, "v.bin");
        // A missing file is reported before size or hash, so a size of 0 and an empty hash are
        // enough here.
        Same("файл не скачался", Hashes.Verify(f, 0, ""), "нет файла");
        File.WriteAllText(f, "abc");
        string sha = "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad";
        // A null result means success, so Verify must trim the expected hash and compare it
        // case-insensitively.
        Same(null, Hashes.Verify(f, 3, " " + sha.ToUpperInvariant() + "\n"), "сумма в другом регистре");
        Same(null, Hashes.Verify(f, 0, sha), "размер 0 не проверяется");
        // The message gives the actual size first, then the expected one.
        Same("размер не тот: 3 байт вместо 4", Hashes.Verify(f, 4, sha), "размер");
        Expect(Hashes.Verify(f, 3, sha.Replace('b', 'c')) != null, "чужая сумма прошла");
    }

    private static void JsonParse()
    {
        // Empty text gives null, and the unknown "new" field is ignored. The absent apk stays
        // null, and truncated JSON must throw.
        Same(null, Json.Parse<VersionFile>(""), "пустой текст");
        VersionFile v = Json.Parse<VersionFile>("{\"build\":\"7\",\"new\":[1],\"pc\":{\"file\":\"a.zip\",\"size\":5}}");
        Same("7", v.build, "build");
        Same("a.zip", v.pc.file, "pc.file");
        Same(5L, v.pc.size, "pc.size");
        Same(null, v.apk, "apk");
        bool threw = false;
        try
        {
            Json.Parse<NewsFile>("{\"news\":[");
        }
        catch
        {
            threw = true;
        }
        Expect(threw, "кривой файл не бросил");
    }

    private static void Extract()
    {
        string err;
        string running = Path.Combine(root, "x1", "PiratesLauncher.exe");
        string zip = Path.Combine(root, "x.zip");

        File.WriteAllBytes(zip, Zip(true, "1"));
        // Returns the number of files written, 4 here, with the Pirates/ prefix stripped. The
        // launcher entry matches the running path, so it goes to .launcher-update instead of
        // replacing that file.
        Same(4, Unpack.Extract(zip, Path.Combine(root, "x1"), "PiratesLauncher.exe", out err, running), "с папкой Pirates");
        Expect(File.Exists(Path.Combine(root, "x1", ".launcher-update", "PiratesLauncher.exe")) &&
            !File.Exists(running), "лаунчер не ушёл в .launcher-update");

        File.WriteAllBytes(zip, Zip(false, "1"));
        // The running path is in x1, not x2, so here the launcher is written straight into the
        // target.
        Same(4, Unpack.Extract(zip, Path.Combine(root, "x2"), "PiratesLauncher.exe", out err, running), "без папки Pirates");
        Expect(File.Exists(Path.Combine(root, "x2", "PiratesLauncher.exe")) &&
            File.Exists(Path.Combine(root, "x2", "data", "sea.txt")), "без папки Pirates: файлы не там");

        // Update mode edits the flat archive in place to drop the game exe.
        using (ZipArchive a = ZipFile.Open(zip, ZipArchiveMode.Update))
        {
            a.GetEntry("Pirates.exe").Delete();
        }
        // Expects 0 files, a specific error and no target folder at all.
        Same(0, Unpack.Extract(zip, Path.Combine(root, "x3"), "PiratesLauncher.exe", out err, running), "без Pirates.exe");
        Same("в архиве нет Pirates.exe", err, "ошибка");
        Expect(!Directory.Exists(Path.Combine(root, "x3")), "без Pirates.exe что-то разложено");

        File.WriteAllText(zip, "не архив");
        Same(0, Unpack.Extract(zip, Path.Combine(root, "x4"), "PiratesLauncher.exe", out err, running), "не архив");
        Expect(err != null, "не архив без ошибки");
    }

    private static void GameFiles()
    {
        string d = Dir("gf");
        // build-id.txt alone makes Game.Dir choose the Pirates subfolder; once the exe exists, the
        // folder itself is chosen.
        File.WriteAllText(Path.Combine(d, "build-id.txt"), "");
        Same(Path.Combine(d, "Pirates"), Game.Dir(d), "без Pirates.exe, с файлами игры");
        File.WriteAllText(Path.Combine(d, Game.ExeName), "");
        Same(d, Game.Dir(d), "с Pirates.exe");
        // A missing build file gives an empty string, and file contents are trimmed.
        Same("", Game.LocalBuild(Path.Combine(d, "none")), "нет файла сборки");
        File.WriteAllText(Path.Combine(d, "build-id.txt"), " 2.0\r\n");
        Same("2.0", Game.LocalBuild(d), "сборка с переводом строки");
    }

    // ---- вспомогательный процесс обновления себя

    private static void ApplyErrors()
    {
        string d = Dir("apply-bad");
        File.WriteAllText(Path.Combine(d, "PiratesLauncher.exe"), "old");
        // The helper receives the folder as Base64 of its UTF-8 bytes, followed by a pid.
        string enc = Convert.ToBase64String(Encoding.UTF8.GetBytes(d));
        // The first call runs before any update file exists.
        Same(1, Helper(enc + " " + int.MaxValue), "нет файла обновления");
        Directory.CreateDirectory(Path.Combine(d, ".launcher-update"));
        File.WriteAllText(Path.Combine(d, ".launcher-update", "PiratesLauncher.exe"), "new");
        Same(1, Helper(enc + " pid"), "кривой pid");
        Same(1, Helper("@@@ " + int.MaxValue), "кривой путь");
        // The running launcher is not in d, so SelfUpdate must refuse, and both files stay as they
        // were.
        Expect(!App.SelfUpdate(d), "обновился лаунчер, запущенный не из своей папки");
        Same("old", File.ReadAllText(Path.Combine(d, "PiratesLauncher.exe")), "лаунчер тронут");
        Same("new", File.ReadAllText(Path.Combine(d, ".launcher-update", "PiratesLauncher.exe")), "обновление тронуто");
    }

    private static void ApplyOk()
    {
        // The space in the folder name checks that the path survives argument passing.
        string d = Dir("apply ok");
        File.WriteAllText(Path.Combine(d, "PiratesLauncher.exe"), "old");
        Directory.CreateDirectory(Path.Combine(d, ".launcher-update"));
        File.Copy(tinyExe, Path.Combine(d, ".launcher-update", "PiratesLauncher.exe"));
        string enc = Convert.ToBase64String(Encoding.UTF8.GetBytes(d));
        // Success means exit code 0, the update folder removed, the launcher replaced by the
        // probe, and the probe started with d as its working directory.
        Same(0, Helper(enc + " " + int.MaxValue), "код выхода");
        Expect(!Directory.Exists(Path.Combine(d, ".launcher-update")), ".launcher-update остался");
        Same(new FileInfo(tinyExe).Length, new FileInfo(Path.Combine(d, "PiratesLauncher.exe")).Length, "лаунчер не заменён");
        Pump("запуска нового лаунчера", () => File.Exists(Path.Combine(d, "started.txt")));
    }

    private static int Helper(string args)
    {
        // Starts this same executable in --apply-launcher mode and allows 30 seconds before
        // failing.
        ProcessStartInfo psi = new ProcessStartInfo(Application.ExecutablePath, "--apply-launcher " + args);
        psi.UseShellExecute = false;
        using (Process p = Process.Start(psi))
        {
            Expect(p.WaitForExit(30000), "помощник не закончил");
            return p.ExitCode;
        }
    }

    // ---- данные

    private static string Dir(string name)
    {
        string d = Path.Combine(root, name);
        Directory.CreateDirectory(d);
        return d;
    }

    // Архив игры: Pirates.exe (пишет started.txt там, где запущен), сборка, данные, лаунчер.
    private static byte[] Zip(bool inFolder, string build)
    {
        string top = inFolder ? "Pirates/" : "";
        using (MemoryStream ms = new MemoryStream())
        {
            // leaveOpen is true so the stream can still be read after disposing the archive writes
            // its central directory.
            using (ZipArchive a = new ZipArchive(ms, ZipArchiveMode.Create, true))
            {
                a.CreateEntryFromFile(tinyExe, top + "Pirates.exe");
                Entry(a, top + "build-id.txt", build + "\n");
                Entry(a, top + "data/sea.txt", "море");
                Entry(a, top + "PiratesLauncher.exe", "launcher");
            }
            return ms.ToArray();
        }
    }

    private static void Entry(ZipArchive a, string name, string text)
    {
        using (StreamWriter w = new StreamWriter(a.CreateEntry(name).Open()))
        {
            w.Write(text);
        }
    }

    /// <summary>
    /// Compiles the probe at run time into root/tiny.exe. The probe writes an empty started.txt in
    /// its current directory and ignores any error while doing so.
    /// </summary>
    private static string Tiny()
    {
        CompilerParameters cp = new CompilerParameters();
        cp.GenerateExecutable = true;
        cp.OutputAssembly = Path.Combine(root, "tiny.exe");
        CompilerResults r = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(cp,
            "class P { static void Main() { try { System.IO.File.WriteAllText(\"started.txt\", \"\"); } catch { } } }");
        Expect(r.Errors.Count == 0, "не собралась проба игры");
        return cp.OutputAssembly;
    }
}
