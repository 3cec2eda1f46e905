using System.Text.Json;

namespace Garvora.Core.Update;

/// <summary>Запись о попытке установки (<c>update-attempt.json</c>): с какой версии на какую, чтобы
/// после перезапуска понять, применилось ли обновление.</summary>
public sealed class UpdateAttemptNote(string path)
{
    public sealed record Attempt(string From, string To, DateTimeOffset At);

    public Attempt? Read()
    {
        try
        {
            return JsonSerializer.Deserialize<Attempt>(File.ReadAllText(path));
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void Write(Attempt attempt)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, JsonSerializer.Serialize(attempt));
    }

    public void Clear() => File.Delete(path);
}
