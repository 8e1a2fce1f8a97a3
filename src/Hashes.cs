using System;
using System.IO;
using System.Security.Cryptography;

// Проверки скачанного: сверяем размер и SHA-256 с тем, что объявил сервер.
// Ловит битую или оборванную загрузку.
public static class Hashes
{
    public static string Sha256(string path)
    {
        using (var fs = File.OpenRead(path))
        using (var sha = SHA256.Create())
        {
            byte[] h = sha.ComputeHash(fs);
            var sb = new System.Text.StringBuilder(h.Length * 2);
            foreach (byte b in h)
            {
                // Lower-case hex, 64 characters for a 32-byte digest; Verify compares ignoring
                // case anyway.
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }
    }

    // null — всё сошлось; иначе — по-человечески, почему: её увидит игрок.
    public static string Verify(string path, long size, string sha)
    {
        if (!File.Exists(path))
        {
            return "файл не скачался";
        }
        long got = new FileInfo(path).Length;
        // The size is checked first because it is cheap; a short file fails here before the whole
        // file is hashed.
        if (size > 0 && got != size)
        {
            return "размер не тот: " + got + " байт вместо " + size;
        }
        if (!string.IsNullOrEmpty(sha))
        {
            string h = Sha256(path);
            // The server value is trimmed, so stray spaces or a newline in version.json do not
            // cause a false failure.
            if (!string.Equals(h, sha.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return "контрольная сумма не сошлась — файл испорчен при скачивании";
            }
        }
        return null;
    }
}
