using System;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;

// Распаковка игры из скачанного архива поверх выбранной папки.
public static class Unpack
{
    // skipName — имя файла лаунчера. Если в архиве он попадает ровно на
    // запущенный лаунчер, кладём его в .launcher-update: запущенный файл не
    // перезаписать, его ставит вспомогательный процесс после закрытия лаунчера.
    //
    // runningExe — от какого файла реально запустили лаунчер (по умолчанию —
    // текущий). Сравнение то же, что в App.SelfUpdate.
    public static int Extract(string zipPath, string gameDir, string skipName, out string error,
        string runningExe = null)
    {
        error = null;
        // Архив бывает с папкой Pirates внутри или без неё.
        string tmp = Path.Combine(Path.GetTempPath(), "pirates-unpack-" + Guid.NewGuid().ToString("N"));
        int files = 0;
        try
        {
            Directory.CreateDirectory(tmp);
            // Extracting into a fresh temp folder first means a broken archive never leaves half
            // its files in the game folder.
            ZipFile.ExtractToDirectory(zipPath, tmp);

            string root = Path.Combine(tmp, "Pirates");
            if (!Directory.Exists(root))
            {
                root = tmp;
            }
            // An archive without Pirates.exe is refused before anything is copied.
            if (!File.Exists(Path.Combine(root, Game.ExeName)))
            {
                error = "в архиве нет Pirates.exe";
                return 0;
            }

            Directory.CreateDirectory(gameDir);
            // Все файлы с подпапками: игра разложена по папкам.
            string prefix = root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (string src in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
            {
                // prefix ends with a separator, so rel has none at the front and Path.Combine
                // keeps it under gameDir.
                string rel = src.Substring(prefix.Length);
                string dest = Path.Combine(gameDir, rel);
                // A redirect needs both the same file name and the same full path as the running
                // exe; a launcher file that lands anywhere else is copied normally.
                if (!string.IsNullOrEmpty(skipName) &&
                    string.Equals(Path.GetFileName(rel), skipName, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(Path.GetFullPath(dest), Path.GetFullPath(runningExe ?? Application.ExecutablePath), StringComparison.OrdinalIgnoreCase))
                {
                    dest = Path.Combine(gameDir, ".launcher-update", skipName);
                }
                string dir = Path.GetDirectoryName(dest);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                // Existing files are overwritten; files that are no longer in the archive stay in
                // the game folder.
                File.Copy(src, dest, true);
                files++;
            }
            return files;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            // On any failure the count is 0 and error is set, but files copied before the failure
            // stay in place.
            return 0;
        }
        finally
        {
            try
            {
                // The temp folder is removed on every path; a failed delete is ignored so it
                // cannot hide the real result.
                Directory.Delete(tmp, true);
            }
            catch
            {
            }
        }
    }
}
