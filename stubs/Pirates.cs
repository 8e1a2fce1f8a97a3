// Заглушка игры: настоящей игры здесь нет. Вместо неё — консольная программа,
// которая говорит, что игра запущена, в какой папке и какая там сборка.
// Собирается mcs (Mono) в stubs/portal.sh.
using System;
using System.IO;

public static class Pirates
{
    public static int Main()
    {
        string dir = Environment.CurrentDirectory;
        string id = Path.Combine(dir, "build-id.txt");
        string build = File.Exists(id) ? File.ReadAllText(id).Trim() : "неизвестна";
        Console.WriteLine("Игра запущена: папка " + dir + ", сборка " + build + ".");
        return 0;
    }
}
