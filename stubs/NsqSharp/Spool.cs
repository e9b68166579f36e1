// Stand-in for the NsqSharp client library and an nsqd server: a folder per topic on this machine.
// Each message is one file named <id>.a<attempts>.t<not-before, Unix ms>.msg under <root>/<topic>/;
// it is written under a hidden name and then renamed, so a reader never sees it half-written.
namespace NsqSharp;

internal static class Spool
{
    public static string TopicFolder(string root, string topic)
    {
        var folder = Path.Combine(Path.GetFullPath(root), topic);
        Directory.CreateDirectory(folder);
        return folder;
    }

    public static string FileName(string id, int attempts, long notBeforeMs) =>
        $"{id}.a{attempts}.t{notBeforeMs}.msg";

    public static bool TryParse(string fileName, out string id, out int attempts, out long notBeforeMs)
    {
        id = string.Empty;
        attempts = 0;
        notBeforeMs = 0;
        var parts = fileName.Split('.');
        return parts.Length == 4 && parts[3] == "msg"
            && int.TryParse(parts[1].TrimStart('a'), out attempts)
            && long.TryParse(parts[2].TrimStart('t'), out notBeforeMs)
            && (id = parts[0]).Length > 0;
    }

    public static void Write(string folder, string id, int attempts, long notBeforeMs, byte[] body)
    {
        var temp = Path.Combine(folder, "." + id + ".tmp");
        File.WriteAllBytes(temp, body);
        File.Move(temp, Path.Combine(folder, FileName(id, attempts, notBeforeMs)));
    }
}
