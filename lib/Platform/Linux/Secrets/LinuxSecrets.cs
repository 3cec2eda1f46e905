using System.Text.Json;
using Garvora.Core.Platform;
using Garvora.Core.Support;

namespace Garvora.Platform.Linux.Secrets;

/// <summary>
/// Хранилище секретов приложения: JSON-файл пользователя с правами 0600 в каталоге данных
/// (<c>secrets/&lt;app&gt;.json</c>, каталог 0700). Каждое приложение из раскладки — свой файл.
/// </summary>
public static class LinuxSecrets
{
    /// <summary>Имя способа хранения для журнала запуска.</summary>
    public const string FileBackend = "file-0600";

    /// <summary>Открывает хранилище приложения <see cref="LinuxAppLayout.App"/>; второй элемент — способ хранения.</summary>
    public static (ISecretStore Store, string Backend) Open(LinuxAppLayout layout, ICoreLog log)
    {
        var path = Path.Combine(layout.Data.Root, "secrets", layout.App + ".json");
        return (new FileSecretStore(path, log), FileBackend);
    }
}

/// <summary>Секреты в одном файле: запись целиком через временный файл и переименование,
/// права 0600 выставляются до того, как в файл попадёт содержимое.</summary>
public sealed class FileSecretStore(string path, ICoreLog log) : ISecretStore
{
    private readonly Lock _lock = new();

    public string? Read(string name)
    {
        using (_lock.EnterScope())
        {
            return Load().GetValueOrDefault(name);
        }
    }

    public void Write(string name, string value)
    {
        using (_lock.EnterScope())
        {
            var all = Load();
            all[name] = value;
            Save(all);
        }
    }

    public void Delete(string name)
    {
        using (_lock.EnterScope())
        {
            var all = Load();
            if (all.Remove(name))
            {
                Save(all);
            }
        }
    }

    private Dictionary<string, string> Load()
    {
        try
        {
            using var stream = File.OpenRead(path);
            return JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new();
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
            return new();
        }
        catch (JsonException e)
        {
            // Испорченный файл читается как пустой; следующая запись его заменит.
            log.Warn("secrets", "файл секретов не читается: " + Path.GetFileName(path), e);
            return new();
        }
    }

    private void Save(Dictionary<string, string> all)
    {
        var dir = Path.GetDirectoryName(path)!;
        if (!Directory.Exists(dir))
        {
            Directory.CreateDirectory(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        var tmp = path + ".tmp";
        using (var stream = new FileStream(tmp, new FileStreamOptions
               {
                   Mode = FileMode.Create,
                   Access = FileAccess.Write,
                   UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
               }))
        {
            JsonSerializer.Serialize(stream, all);
        }

        File.SetUnixFileMode(tmp, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        File.Move(tmp, path, overwrite: true);
    }
}
