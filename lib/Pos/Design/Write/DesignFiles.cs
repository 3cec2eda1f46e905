namespace Garvora.Pos.Design.Write;

/// Файл настройки в хранилище: текст и ключ его версии.
public sealed record PosDesignFileText(string Text, string Key);

public enum PosDesignPutResult { Written, Stale, Forbidden }

/// Итог записи: записан (с новым ключом), ключ устарел или запись запрещена.
public sealed record PosDesignPut(PosDesignPutResult Result, string? Key = null);

/// <summary>
/// Хранилище файлов настройки (корзина данных облака). Запись условная: с ключом версии
/// ifKey она проходит, только если файл с тех пор не менялся.
/// </summary>
public interface IPosDesignFiles
{
    Task<PosDesignFileText?> ReadAsync(string path, CancellationToken ct);
    Task<PosDesignPut> WriteAsync(string path, string text, string? ifKey, CancellationToken ct);
}
