using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia.Controls;
using Garvora.Core.Support;
using Garvora.Orders.Hall;
using Garvora.Orders.Taking;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Service.QuickMenu;
using Garvora.UI.Controls;
using QmEdit = System.Func<System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<string>>,
    System.Collections.Generic.IReadOnlyDictionary<string, Garvora.Pos.Catalog.PosQuickTile>, Garvora.Pos.Service.QuickMenu.QuickMenuEdit>;
using QmTexts = System.Func<(Garvora.Pos.Service.QuickMenu.PosQuickMenuEditTexts It, Garvora.Pos.Service.QuickMenu.PosQuickTileSaveTexts AfterSave,
    string? Error, string RefreshError)>;

namespace Garvora.Pos.App.Screens;

/// <summary>Шаг редактора быстрого меню: проверка прав, «сохраняем…», запись, итог.</summary>
public static class PosQuickMenuRun
{
    /// <summary>
    /// Делает шаг <paramref name="step"/> (шаг сам пишет меню, <paramref name="write"/> ему не нужен), пока в списке
    /// <paramref name="status"/> видно «сохраняем…». Без прав администратора зала (<paramref name="hall"/>,
    /// <paramref name="why"/>) или при отказе (Error) шаг не делается. После записи экран принимает меню
    /// (<paramref name="adopt"/>), список строится заново (<paramref name="refresh"/>), сбой показывается над ним.
    /// </summary>
    public static async Task Run(string saving, string[][] lines, IDictionary<string, (string Cat, CdnMenuItem Item)>[] index,
        Func<bool> hall, Func<QmEdit, Task<QuickMenuSave>> write, ICoreLog log, Controls status,
        Func<PosQuickMenuCommands.Why> why, Action adopt, Action refresh, Func<string, Task<string>> step, QmTexts texts)
    {
        var x = texts();
        var reason = why();
        var denied = x.Error ?? (reason == PosQuickMenuCommands.Why.Offline ? x.It.Offline
            : !hall() || reason != PosQuickMenuCommands.Why.None ? x.It.Denied : null);
        if (denied is not null)
        {
            Note(status, denied);
            return;
        }
        status.Clear();
        status.Add(Ux.Muted(saving));
        string kind;
        try { kind = await step(saving); }
        catch (Exception e) when (e is HttpRequestException or IOException or InvalidOperationException)
        {
            log.Warn("pos.quickmenu", "правка быстрого меню не записана", e);
            kind = nameof(QuickMenuSaveKind.Failed);
        }
        log.Info("pos.quickmenu", $"step {kind} tabs={lines.Length} rows={lines.Sum(l => l.Length)} items={index.FirstOrDefault()?.Count ?? 0}");
        if (kind == nameof(QuickMenuSaveKind.Written)) adopt();
        refresh();
        if (kind != "None" && x.It.Outcome(kind) is { } bad) Note(status, bad);
    }

    internal static void Note(Controls list, string text)
    {
        var note = Ux.Muted(text);
        note.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        list.Insert(0, note);
    }
}

/// <summary>Подпись над списком редактора.</summary>
public static class PosQmListCaption
{
    /// <summary>Что показывает список и по какому прайс-листу цены.</summary>
    public static string Of(PosQuickMenuEditTexts t, PosQmListModel m, string language)
    {
        var text = t.ListHint;
        return m.PriceList is { } list ? text + " " + PosQuickMenuEditTexts.Fill(t.PriceListNote, "list", list) : text;
    }

    /// <summary>Подпись видна, пока не идёт поиск и ей есть что сказать.</summary>
    public static bool Visible(string query, bool has) => has && string.IsNullOrWhiteSpace(query);
}

/// <summary>Список редактора: строки вкладки по порядку или, при поиске, товары меню.</summary>
public static class PosQmList
{
    /// <summary>
    /// Без поиска — строки вкладки <paramref name="active"/> с кнопкой «выше» (<paramref name="move"/>); при поиске —
    /// товары меню, в названии которых есть запрос, с кнопками «на вкладку» (<paramref name="add"/>) и «плиткой»
    /// (<paramref name="addToQuick"/>). После каждого действия список строится заново (<paramref name="onChanged"/>).
    /// Строк чека в редакторе нет, так что <paramref name="needMark"/> ему не нужен.
    /// </summary>
    public static void Build(Controls list, string query, IReadOnlyList<PosQuickMenuTab> tabs, int active, string[][] lines,
        IDictionary<string, (string Cat, CdnMenuItem Item)>[] index, PosQuickMenuEditTexts t, PosQuickTileSaveTexts qt,
        Func<string, Task> move, Func<string, Task> add, Func<string, Task> addToQuick,
        Func<TicketLine, IReadOnlyList<TicketLine>, bool> needMark, Action onChanged)
    {
        if (active < 0 || active >= lines.Length || active >= index.Length) return;
        var items = index[active];
        var q = query.Trim();
        if (q.Length == 0)
        {
            var rows = lines[active];
            if (rows.Length == 0) list.Add(Ux.Muted(t.EmptyTab));
            for (var i = 0; i < rows.Length; i++)
            {
                var row = rows[i];
                var name = PosQuickTiles.IdOf(row) is { } tile ? PosQuickMenuEditTexts.Fill(t.TileRow, "id", tile)
                    : items.TryGetValue(row, out var hit) ? hit.Item.Name : row + " — " + t.Missing;
                var up = Ux.Button(t.MoveUp, Ux.Id($"pos-qm-row-up-{active}-{i}"), () => _ = Then(move, row, onChanged),
                    ButtonKind.Normal, i > 0);
                list.Add(Ux.Split(Ux.Text($"{i + 1}. {name}", "Garvora.Text.Body", null, false, true), up));
            }
            return;
        }
        var found = items.Values.Where(x => x.Item.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase))
            .GroupBy(x => x.Item.Id).Select(g => g.First().Item).ToList();
        if (found.Count == 0)
        {
            list.Add(Ux.Muted(t.NothingFound));
            return;
        }
        list.Add(Ux.Caption(PosQuickMenuEditTexts.Fill(t.Found, "n", found.Count.ToString(CultureInfo.CurrentCulture))));
        var inTab = lines[active].ToHashSet(StringComparer.Ordinal);
        foreach (var item in found)
        {
            var toTab = Ux.Button(t.AddToTab, Ux.Id($"pos-qm-add-{item.Id}"), () => _ = Then(add, item.Id, onChanged),
                ButtonKind.Normal, !inTab.Contains(item.Id));
            var toQuick = Ux.Button("★", Ux.Id($"pos-qm-add-quick-{item.Id}"), () => _ = Then(addToQuick, item.Id, onChanged),
                ButtonKind.Tonal);
            Avalonia.Controls.ToolTip.SetTip(toQuick, t.AddToQuick);
            list.Add(Ux.Split(Ux.Text(item.Name + (inTab.Contains(item.Id) ? " ✓" : ""), "Garvora.Text.Body", null, false, true),
                Ux.Row(toTab, toQuick)));
        }
    }

    private static async Task Then(Func<string, Task> action, string id, Action changed)
    {
        await action(id);
        changed();
    }
}

/// <summary>Правки строк вкладок из списка редактора. Каждая — одна запись файла точки поверх увиденной версии.</summary>
public static class PosQmRowActions
{
    /// <summary>
    /// Переносит строку <paramref name="row"/> (в первой вкладке, где она есть) на <paramref name="step"/> мест;
    /// после записи так же меняется вкладка редактора. Версия списка растёт: он строится заново.
    /// </summary>
    public static Task MoveRowAsync(Control anchor, string row, int step, IReadOnlyList<PosQuickMenuTab> tabs, PosQuickMenuEditTexts t,
        Func<QmEdit, Task<string>> write, QmTexts texts, ref int version)
    {
        version++;
        return Move();

        async Task Move()
        {
            var x = texts();
            if (x.Error is { } denied)
            {
                await PosQmQuickEdit.Alert(anchor, t, denied);
                return;
            }
            var k = tabs.ToList().FindIndex(tab => tab.Rows.Contains(row));
            if (k < 0 || PosQuickMenuMove.Move(PosQmListItems.Items, tabs[k].Count, tabs[k].Rows.IndexOf(row), step) is not { } m) return;
            var kind = await write((file, _) =>
            {
                var at = k < file.Count ? file[k].ToList().IndexOf(row) : -1;
                if (PosQuickMenuMove.Move(PosQmListItems.Items, at < 0 ? 0 : file[k].Count, at, step) is not { } fm)
                    return new QuickMenuEdit(file, null);
                var next = file.ToList();
                next[k] = PosQuickMenuMove.Apply(file[k], fm);
                return new QuickMenuEdit(next, null);
            });
            if (kind == nameof(QuickMenuSaveKind.Written))
            {
                var moved = PosQuickMenuMove.Apply(tabs[k].Rows, m);
                tabs[k].Rows.Clear();
                tabs[k].Rows.AddRange(moved);
            }
            else if (t.Outcome(kind) is { } bad) await PosQmQuickEdit.Alert(anchor, t, bad);
        }
    }

    /// <summary>Добавляет товар на вкладку, которую выбирает <paramref name="plan"/> по вкладкам файла.</summary>
    public static async Task AddRowAsync(Control anchor, string itemId, Func<IReadOnlyList<IReadOnlyList<string>>, string, int?> plan,
        IReadOnlyList<PosQuickMenuTab> tabs, PosQuickMenuEditTexts t, PosQuickTileSaveTexts qt, Func<QmEdit, Task<QuickMenuSave>> write)
    {
        int? at = null;
        var saved = await write((file, _) =>
        {
            at = plan(file, itemId);
            if (at is not { } k) return new QuickMenuEdit(file, null, PosQuickTileSaveResult.Full);
            var next = file.Select(r => r.ToList()).ToList();
            while (next.Count <= k) next.Add([]);
            next[k].Add(itemId);
            return new QuickMenuEdit(next, null);
        });
        if (saved.Kind == QuickMenuSaveKind.Written && at is { } tab)
        {
            if (tab < tabs.Count) tabs[tab].Rows.Add(itemId);
            return;
        }
        await PosQmQuickEdit.Alert(anchor, t, t.Outcome(saved.Kind.ToString()) ?? qt.SaveFailed);
    }

    /// <summary>Делает товар плиткой (без выбранных опций, 1 шт.) на первой вкладке, где есть место.</summary>
    public static async Task AddToQuickAsync(Control anchor, string itemId, int tilesCount, IReadOnlyList<PosQuickMenuTab> tabs,
        Func<QmEdit, Task<string>> write, QmTexts texts)
    {
        var x = texts();
        if (x.Error is { } denied)
        {
            await PosQmQuickEdit.Alert(anchor, x.It, denied);
            return;
        }
        if (tilesCount >= PosQuickTiles.Size)
        {
            await PosQmQuickEdit.Alert(anchor, x.It, x.AfterSave.Limit);
            return;
        }
        var k = Math.Max(0, tabs.ToList().FindIndex(tab => tab.Count < PosQuickTileSave.TabMax));
        var tile = new PosQuickTile { ItemId = itemId, SavedAt = DateTimeOffset.UtcNow };
        PosQuickTilePlacement? placed = null;
        var kind = await write((file, all) =>
        {
            placed = PosQuickTileSave.Place(file, all, k, tile, PosQuickTileSave.TabMax);
            return placed.Ok ? new QuickMenuEdit(placed.Tabs, placed.Tiles, null, placed) : new QuickMenuEdit(file, null, placed.Reason, placed);
        });
        if (kind == nameof(QuickMenuSaveKind.Written))
        {
            if (placed is { Replaced: false, Id: { } id } && k < tabs.Count) tabs[k].Rows.Add(PosQuickTiles.RowOf(id));
            return;
        }
        var n = (k + 1).ToString(CultureInfo.CurrentCulture);
        await PosQmQuickEdit.Alert(anchor, x.It, placed?.Reason switch
        {
            PosQuickTileSaveResult.Full => PosQuickTileSaveTexts.Fill(x.AfterSave.Full, "n", n),
            PosQuickTileSaveResult.Limit => x.AfterSave.Limit,
            _ => x.It.Outcome(kind) ?? x.AfterSave.SaveFailed,
        });
    }
}

/// <summary>Правки плиток точки из редактора: подпись и удаление.</summary>
public static class PosQmQuickEdit
{
    /// <summary>Новая подпись плитки <paramref name="idx"/> ("" — по товару); после записи она же в редакторе.</summary>
    public static async Task RenameQuickTileAsync(Control anchor, List<PosQuickTile> tiles, int idx, Action changed,
        PosQuickMenuEditTexts t, Func<QmEdit, Task<string>> write, QmTexts texts)
    {
        var x = texts();
        if (x.Error is { } denied)
        {
            await Alert(anchor, t, denied);
            return;
        }
        if (idx < 0 || idx >= tiles.Count) return;
        var tile = tiles[idx];
        var box = Ux.Input(Ux.Id("pos-qm-rename-input"), t.Rename, tile.Label, false, false, 40);
        var typed = await GarvoraDialogs.AskTextAsync(anchor, Ux.Column(8, Ux.Caption(t.RenameHint), box), box, x.AfterSave.Save, t.Cancel);
        if (typed is null) return;
        var label = typed.Trim();
        var kind = await write((file, all) => all.ContainsKey(tile.Id)
            ? new QuickMenuEdit(file, With(all, tile.Id, all[tile.Id] with { Label = label, Labels = new Dictionary<string, string>() }))
            : new QuickMenuEdit(file, null));
        if (kind == nameof(QuickMenuSaveKind.Written))
        {
            tiles[idx] = tile with { Label = label, Labels = new Dictionary<string, string>() };
            changed();
        }
        else if (t.Outcome(kind) is { } bad) await Alert(anchor, t, bad);
    }

    /// <summary>Убирает плитку <paramref name="idx"/> и её строки со всех вкладок; после записи — и из редактора.</summary>
    public static async Task RemoveQuickTileAsync(Control anchor, List<PosQuickTile> tiles, int idx, IReadOnlyList<PosQuickMenuTab> tabs,
        Action changed, PosQuickMenuEditTexts t, Func<QmEdit, Task<string>> write, QmTexts texts)
    {
        var x = texts();
        if (x.Error is { } denied)
        {
            await Alert(anchor, t, denied);
            return;
        }
        if (idx < 0 || idx >= tiles.Count) return;
        var id = tiles[idx].Id;
        var row = PosQuickTiles.RowOf(id);
        var kind = await write((file, all) => new QuickMenuEdit(
            file.Select(r => (IReadOnlyList<string>)r.Where(other => other != row).ToList()).ToList(),
            all.Where(p => p.Key != id).ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal)));
        if (kind == nameof(QuickMenuSaveKind.Written))
        {
            tiles.RemoveAt(idx);
            foreach (var tab in tabs) tab.Rows.RemoveAll(r => r == row);
            changed();
        }
        else if (t.Outcome(kind) is { } bad) await Alert(anchor, t, bad);
    }

    internal static Task Alert(Control anchor, PosQuickMenuEditTexts t, string text) =>
        GarvoraDialogs.AlertAsync(anchor, t.QmEditTitle, text, "pos-qm-alert");

    private static Dictionary<string, PosQuickTile> With(IReadOnlyDictionary<string, PosQuickTile> all, string id, PosQuickTile tile)
    {
        var next = all.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        next[id] = tile;
        return next;
    }
}

/// <summary>Что делает экран, когда редактор закрыт.</summary>
public static class PosQmAttach
{
    /// <summary>Список закрытого окна больше не нужен; экран перечитывает меню точки (<paramref name="refresh"/>).</summary>
    public static Task Do(Controls list, Func<bool> hasHint, Action clear, Action mark, Func<Task> refresh)
    {
        if (list.Count > 0) clear();
        // Подписи нет — список так и не построился: поиск сбрасывается, чтобы следующее открытие начало с вкладки.
        if (!hasHint()) mark();
        return refresh();
    }
}
