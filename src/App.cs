using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

// Точка входа и порядок работ: сначала перестановка себя через
// вспомогательный процесс, потом открытие окна.
public static class App
{
    private const string SelfName = "PiratesLauncher.exe";

    [STAThread]
    public static int Main(string[] args)
    {
        // Both service modes are checked before anything else, so the helper never opens a window
        // or starts another update.
        if (args.Length > 0 && args[0] == "-selftest")
        {
            return SelfTest.Run();
        }
        if (args.Length == 3 && args[0] == "--apply-launcher")
        {
            return ApplyLauncher(args[1], args[2]);
        }

        // Включаем TLS 1.2 и TLS 1.3 — иначе загрузка по HTTPS может не
        // работать; где TLS 1.3 нет — хотя бы TLS 1.2.
        try
        {
            System.Net.ServicePointManager.SecurityProtocol =
                System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13;
        }
        catch
        {
            try
            {
                System.Net.ServicePointManager.SecurityProtocol =
                    System.Net.SecurityProtocolType.Tls12;
            }
            catch
            {
            }
        }

        string dir = Path.GetDirectoryName(Application.ExecutablePath);
        // The update check runs before the window is created; if the helper was started, this
        // process exits so the helper can replace the file.
        if (SelfUpdate(dir))
        {
            return 0;
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new LauncherForm(dir));
        return 0;
    }

    // true — лаунчер перезапустится сам: новый лаунчер уже лежит в
    // .launcher-update и вспомогательный процесс запущен.
    // Только если запущен именно файл dir\PiratesLauncher.exe — иначе
    // вспомогательный процесс подменил бы не тот файл.
    public static bool SelfUpdate(string dir)
    {
        string named = Path.Combine(dir, SelfName);
        // Compared by full path ignoring case; a launcher started under another name or from
        // another folder never updates itself.
        if (!string.Equals(Path.GetFullPath(named),
                Path.GetFullPath(Application.ExecutablePath), StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        string path = Path.Combine(dir, ".launcher-update", SelfName);
        // Новый лаунчер может лежать рядом как .new — переносим его туда же.
        string fresh = named + ".new";

        // Вспомогательный процесс запускается из копии в temp: так он не держит
        // заменяемый файл лаунчера.
        try
        {
            if (File.Exists(fresh))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // A .new file is moved into .launcher-update, so the helper only ever needs to
                // look in one place.
                File.Copy(fresh, path, true);
                File.Delete(fresh);
            }
            if (!File.Exists(path))
            {
                return false;
            }

            string copy = Path.Combine(Path.GetTempPath(),
                "pirates-launcher-" + Guid.NewGuid().ToString("N") + ".exe");
            File.Copy(Application.ExecutablePath, copy);
            string enc = Convert.ToBase64String(Encoding.UTF8.GetBytes(Path.GetFullPath(dir)));
            var psi = new System.Diagnostics.ProcessStartInfo(copy,
                "--apply-launcher " + enc + " " + System.Diagnostics.Process.GetCurrentProcess().Id);
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            System.Diagnostics.Process.Start(psi);
            return true;
        }
        catch
        {
            return false;
        }
    }

    // Вспомогательный процесс: дожидается конца лаунчера, кладёт новый лаунчер
    // на его место, затем запускает его. Путь идёт в кодировке Base64 — в
    // аргументах нельзя доверять пробелам или кавычкам в пути.
    private static int ApplyLauncher(string encoded, string parent)
    {
        try
        {
            string dir = Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
            string named = Path.Combine(dir, SelfName);
            string path = Path.Combine(dir, ".launcher-update", SelfName);

            int parentId;
            // A bad pid or a missing update file ends with code 1 and touches nothing.
            if (!int.TryParse(parent, out parentId) || !File.Exists(path))
            {
                return 1;
            }
            try
            {
                using (var p = System.Diagnostics.Process.GetProcessById(parentId))
                {
                    // Лучше честный отказ, чем копирование, обречённое на сбой.
                    if (!p.WaitForExit(30000))
                    {
                        return 2;
                    }
                }
            }
            catch (ArgumentException)
            {
                // Родителя уже нет — ждать некого.
            }
            // Файл освобождается не сразу: короткие повторы вместо одного
            // копирования.
            bool copied = false;
            // 40 tries 250 ms apart, about 10 s in all; only IOException is retried, and any other
            // error ends with code 1.
            for (int i = 0; i < 40; i++)
            {
                try
                {
                    File.Copy(path, named, true);
                    copied = true;
                    break;
                }
                catch (IOException)
                {
                    System.Threading.Thread.Sleep(250);
                }
            }
            if (!copied)
            {
                return 3;
            }
            // The update file is removed only after a successful copy, so a failed run can be
            // tried again next time.
            File.Delete(path);
            try
            {
                // The non-recursive delete only removes the folder when it is empty.
                Directory.Delete(Path.GetDirectoryName(path), false);
            }
            catch (IOException)
            {
                // В .launcher-update ещё что-то есть — и пускай остаётся.
            }
            var psi = new System.Diagnostics.ProcessStartInfo(named);
            psi.WorkingDirectory = dir;
            psi.UseShellExecute = false;
            System.Diagnostics.Process.Start(psi);
            return 0;
        }
        catch
        {
            return 1;
        }
    }
}
