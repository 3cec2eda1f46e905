namespace Garvora.Platform.Linux.Resources;

/// <summary>Чтение /proc и /sys; корень задаётся, чтобы читать снимок этих деревьев из каталога.</summary>
public sealed class LinuxProcSource(string root)
{
    public static readonly LinuxProcSource Instance = new("/");

    private string Full(string path) => Path.Combine(root, path.TrimStart('/'));

    /// <summary>Текст файла без концевых пробелов; null — нет файла или не читается.</summary>
    public string? Read(string path)
    {
        try
        {
            return File.ReadAllText(Full(path)).TrimEnd();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public bool Exists(string path) => File.Exists(Full(path)) || Directory.Exists(Full(path));

    /// <summary>Имена в каталоге; пусто, если его нет.</summary>
    public IReadOnlyList<string> List(string path)
    {
        try
        {
            return Directory.GetFileSystemEntries(Full(path)).Select(Path.GetFileName).ToList()!;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }
}
