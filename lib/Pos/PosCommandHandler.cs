using Garvora.Pos.Catalog;

namespace Garvora.Pos;

/// <summary>
/// Обработчик группы команд экрана: добавляет свои факты в контекст, называет свои команды, выполняет их и
/// подсказывает. Label и Hint отвечают null, Run — false на чужую команду.
/// </summary>
public sealed class PosCommandHandler
{
    public PosCommandHandler(Func<PosCommandContext, PosCommandContext> facts, Func<string, string?> label,
        Func<string, bool> run, Func<string, string?>? hint = null)
    {
        Facts = facts;
        Label = label;
        Run = run;
        Hint = hint;
    }

    public Func<PosCommandContext, PosCommandContext> Facts { get; }
    public Func<string, string?> Label { get; }
    public Func<string, bool> Run { get; }
    public Func<string, string?>? Hint { get; }
}
