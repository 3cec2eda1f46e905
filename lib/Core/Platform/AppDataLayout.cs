namespace Garvora.Core.Platform;

/// <summary>Каталог данных приложения: всё, что переживает перезапуск, лежит под <see cref="Root"/>.</summary>
public sealed record AppDataLayout(string Root);
