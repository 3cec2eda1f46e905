using Garvora.Pos.App.Strings;

namespace Garvora.Pos.App.Ui;

public static partial class Ux
{
    /// <summary>Текст таблицы строк кассы по ключу (на языке кассы); ключа нет — сам ключ.</summary>
    public static string Tr(string key) => PosAppStrings.Table.Get(key);
}
