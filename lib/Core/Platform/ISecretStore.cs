namespace Garvora.Core.Platform;

/// <summary>Хранилище секретов платформы: строка по имени.</summary>
public interface ISecretStore
{
    /// <summary>Null, когда записи нет.</summary>
    string? Read(string name);

    void Write(string name, string value);

    /// <summary>Удаление отсутствующей записи — не ошибка.</summary>
    void Delete(string name);
}
