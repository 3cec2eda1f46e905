namespace Garvora.Platform.Linux.Desktop;

/// <summary>Кто такое приложение для рабочего стола: продукт (каталоги и сокет единственного
/// экземпляра), класс окна, имя исполняемого файла, подпись и схемы адресов, которые оно принимает.</summary>
public sealed record LinuxAppIdentity(
    string ProductId,
    string WindowClass,
    string Binary,
    string DisplayName,
    IReadOnlyList<string> Schemes);
