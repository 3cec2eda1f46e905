using System.Text.Json.Nodes;

namespace Garvora.Pos.Design.Model;

/// Вид списка после настройки: вид, плотность, поля по порядку, сортировка.
public sealed record PosResolvedListView(string View, string Density, IReadOnlyList<string> Fields, string Sort);

/// Поле списка в листе настройки: включено ли, обязательно ли, и правки вкл/выкл и сдвига.
public sealed record PosDesignListField(string Id, bool On, bool Required, JsonObject? Toggle, JsonObject? Up, JsonObject? Down);
