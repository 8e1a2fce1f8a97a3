using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

// Файлы с сайта разбираем встроенным .NET-разбором (DataContractJsonSerializer),
// а не своим парсером.
//
// Схема — контракт: известные поля берём, поля, которые добавят потом, тихо
// пропускаются.

[DataContract]
public class Links
{
    [DataMember] public string site;
    [DataMember] public string vk;
}

[DataContract]
public class NewsItem
{
    /// <summary>
    /// Dates and titles are kept as plain strings from the file; ShowNews drops the date when the
    /// title already contains it.
    /// </summary>
    [DataMember] public string date;
    [DataMember] public string title;
    [DataMember] public string text;
}

[DataContract]
public class NewsFile
{
    [DataMember] public Links links;
    [DataMember] public NewsItem[] news;
}

[DataContract]
public class RemoteFile
{
    [DataMember] public string file;
    /// <summary>
    /// Declared size in bytes; zero or less turns the size check in Hashes.Verify off.
    /// </summary>
    [DataMember] public long size;
    /// <summary>
    /// Hex digest in any letter case; empty skips the hash check.
    /// </summary>
    [DataMember] public string sha256;
}

[DataContract]
public class VersionFile
{
    [DataMember] public string build;
    [DataMember] public string date;
    /// <summary>
    /// Only pc is ever used to download; without it or its file name the version file counts as
    /// failed.
    /// </summary>
    [DataMember] public RemoteFile pc;
    [DataMember] public RemoteFile apk;
}

public static class Json
{
    // Разбирает текст в объект схемы. На пустом тексте — null; кривой файл
    // бросает исключение, его ловит вызывающий.
    public static T Parse<T>(string text) where T : class
    {
        // Null and empty text both give null, so callers check for null and do not get an
        // exception here.
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }
        using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(text)))
        {
            var js = new DataContractJsonSerializer(typeof(T));
            // The "as T" cast gives null instead of throwing if the result is not a T.
            return js.ReadObject(ms) as T;
        }
    }
}
