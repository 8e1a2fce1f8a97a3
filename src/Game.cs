using System;
using System.IO;

// Где играем. Если Pirates.exe стоит прямо рядом с лаунчером — играем в него;
// иначе — в подпапку Pirates. Так один и тот же лаунчер работает и там, где
// игра уже разложена, и там, где её ещё нет.
public static class Game
{
    public const string ExeName = "Pirates.exe";
    public const string IdName = "build-id.txt";

    /// <summary>
    /// The choice depends only on whether Pirates.exe exists, so a folder holding just some game
    /// files still maps to the Pirates subfolder.
    /// </summary>
    public static string Dir(string launcherDir)
    {
        if (File.Exists(Path.Combine(launcherDir, ExeName)))
        {
            return launcherDir;
        }
        return Path.Combine(launcherDir, "Pirates");
    }

    public static bool Installed(string gameDir)
    {
        return File.Exists(Path.Combine(gameDir, ExeName));
    }

    // Куда игрок ставил игру — помним, чтобы не переспрашивать.
    internal static string MemoFile()
    {
        // The memo lives in the user's local application data, so each Windows user has their own
        // remembered path.
        string dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LandeRio");
        return Path.Combine(dir, "path.txt");
    }

    public static string Remembered()
    {
        try
        {
            string f = MemoFile();
            if (!File.Exists(f))
            {
                return "";
            }
            // Trim drops the trailing newline a hand-edited file may carry; any read error counts
            // as nothing remembered.
            return File.ReadAllText(f).Trim();
        }
        catch
        {
            return "";
        }
    }

    public static void Remember(string dir)
    {
        try
        {
            string f = MemoFile();
            string d = Path.GetDirectoryName(f);
            if (!string.IsNullOrEmpty(d))
            {
                Directory.CreateDirectory(d);
            }
            // A failed write is ignored: losing the memo only means asking again next time.
            File.WriteAllText(f, dir);
        }
        catch
        {
        }
    }

    // Куда предлагаем ставить по умолчанию — в локальные данные программ, не на
    // рабочий стол.
    public static string Suggest()
    {
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(local, "Pirates");
    }

    // Какая сборка стоит сейчас — по файлу сборки в папке игры.
    // Файла нет — игры нет, или это старая установка; для кнопки это одно и то
    // же: качать заново.
    public static string LocalBuild(string gameDir)
    {
        string f = Path.Combine(gameDir, IdName);
        if (!File.Exists(f))
        {
            return "";
        }
        try
        {
            // Trimmed so a trailing newline does not make an up-to-date build look different from
            // remote.build.
            return File.ReadAllText(f).Trim();
        }
        catch
        {
            return "";
        }
    }
}
