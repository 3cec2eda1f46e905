using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Money.GiftReceipt;
using Garvora.UI.Layout;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// Местные помощники окон .Hotel (пополнение карты, подарочный чек, начисление на номер): UI-поток, карточка, раздел,
/// строка, подпись поля, необязательный текст, ошибка, выбор количества.
/// </summary>
public sealed partial class OrderTakingView
{
    private Avalonia.Threading.Dispatcher Dispatcher => Avalonia.Threading.Dispatcher.UIThread;

    /// <summary>Экран закрыт (выгружен): поздний ответ его уже не трогает.</summary>
    private bool IsDisposed => !IsLoaded;

    /// <summary>Сканера с телефона у этой кассы нет: ряд обходится без кнопки.</summary>
    private Control? remoteScanButton => null;

    /// <summary>Сделать на UI-потоке; с него — сразу.</summary>
    private static void Av(Action a)
    {
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess()) a();
        else Avalonia.Threading.Dispatcher.UIThread.Post(a);
    }

    /// <summary>Значение, посчитанное на UI-потоке.</summary>
    private static T Av<T>(Func<T> f) =>
        Avalonia.Threading.Dispatcher.UIThread.CheckAccess() ? f() : Avalonia.Threading.Dispatcher.UIThread.Invoke(f);

    private static string? Maybe(bool on, string? text) => on ? text : null;

    private static Control Text(string text) => Ux.Text(text, "Garvora.Text.Body");

    private static Control Field(string label) => Ux.Label(label);

    private static Control? UiError(string? text) =>
        string.IsNullOrEmpty(text) ? null : Toned(Ux.Text(text, "Garvora.Text.Body"), "Pos.DangerText");

    private Control Hint(Func<PosGiftReceiptTexts, string> pick) => Ux.Caption(pick(GrTexts));

    private string Lang(Func<PosGiftReceiptTexts, string> key, Func<PosGiftReceiptTexts, string> text) =>
        key(GrTexts).Length > 0 ? text(GrTexts) : "";

    /// <summary>Карточка окна: строки — заголовок и подписи, элементы — как есть; пустое пропускается.</summary>
    private static Control Card(params object?[] parts)
    {
        var stack = new GarvoraStack { Gap = 10 };
        var first = true;
        foreach (var p in parts)
        {
            if (p is string s) stack.Children.Add(first ? Ux.Text(s, "Garvora.Text.Title", bold: true) : Ux.Caption(s));
            else if (p is Control c) stack.Children.Add(Detached(c));
            if (p is not null) first = false;
        }
        return stack;
    }

    /// <summary>Раздел формы: подзаголовок (null — без него) и его элементы.</summary>
    private static Control Section(string? title, params object?[] parts)
    {
        var stack = new GarvoraStack { Gap = 6 };
        if (!string.IsNullOrEmpty(title)) stack.Children.Add(Ux.Text(title, "Garvora.Text.Body", bold: true));
        foreach (var p in parts)
        {
            if (p is string s) stack.Children.Add(Ux.Caption(s));
            else if (p is Control c) stack.Children.Add(Detached(c));
        }
        return stack;
    }

    private static Control Row(GarvoraStackOrientation orientation, double spacing, IEnumerable<Control?> children)
    {
        var stack = new GarvoraStack { Orientation = orientation, Gap = spacing };
        foreach (var c in children)
            if (c is not null) stack.Children.Add(Detached(c));
        return stack;
    }

    /// <summary>Готово: заголовок и «ОК»; обработчик получает, чем закрыть окно (с его <see cref="GarvoraDialog.Result"/>).</summary>
    private static Control Ok(string title, Action<Action> onOk)
    {
        Button ok = null!;
        ok = Ux.Button("OK", Ux.Id("pos-dialog-ok"), () => onOk(() =>
        {
            for (var v = ok.Parent; v is not null; v = v.Parent)
                if (v is Garvora.UI.Controls.GarvoraDialog d) { d.RequestClose(d.Result is { IsCompleted: true } r ? r.Result : true); return; }
        }), ButtonKind.Primary);
        return Ux.Column(8, Ux.Banner("✓ " + title, BannerTone.Success), ok);
    }

    /// <summary>Количество позиции: подпись, «−», сколько отмечено из скольких, «+».</summary>
    private static Control QuantityPicker(string name, double qty, double cap, double step, IEnumerable<System.Windows.Input.ICommand?> parts)
    {
        var commands = parts.ToList();
        string Q(double v) => v.ToString(step < 1 ? "0.###" : "0", System.Globalization.CultureInfo.CurrentCulture);
        var row = new DockPanel { LastChildFill = true };
        var right = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        right.Children.Add(new Button { Content = "−", Command = commands.ElementAtOrDefault(0), MinWidth = 44 });
        right.Children.Add(Ux.Text($"{Q(qty)} / {Q(cap)}", "Garvora.Text.Body"));
        right.Children.Add(new Button { Content = "+", Command = commands.ElementAtOrDefault(1), MinWidth = 44 });
        DockPanel.SetDock(right, Dock.Right);
        row.Children.Add(right);
        row.Children.Add(Ux.Text(name, "Garvora.Text.Body"));
        return row;
    }

    /// <summary>Элемент уже стоял в прошлой раскладке окна: его снимают оттуда, чтобы поставить в новую.</summary>
    private static Control Detached(Control c)
    {
        switch (c.Parent)
        {
            case Panel p: p.Children.Remove(c); break;
            case ContentControl cc when ReferenceEquals(cc.Content, c): cc.Content = null; break;
            case Decorator d when ReferenceEquals(d.Child, c): d.Child = null; break;
        }
        return c;
    }
}

public sealed partial class OrderTakingView
{
    /// <summary>Чек расчёта по счёту для экрана гостя: оплаты способами, сдача, итог (строки «подпись\tсумма»).</summary>
    private static IReadOnlyList<string> CustomerDeclineReceipt(Garvora.Pos.Hotel.FolioSettleReceipt pl, Garvora.Pos.Hotel.FolioSettleTexts t,
        Garvora.Core.Models.LocationInfo loc, string currency)
    {
        var lines = new List<string> { loc.DisplayName + "\t" };
        foreach (var p in pl.Payments)
        {
            var method = (string?)p["method"] == "card" ? t.PayCard : t.PayCash;
            lines.Add(method + "\t" + Ux.Price((double?)p["amount"] ?? 0, currency));
        }
        if (pl.Plan.Change > 0) lines.Add(t.Change + "\t" + Ux.Price(pl.Plan.Change, currency));
        lines.Add(t.Total + "\t" + Ux.Price(System.Math.Abs(pl.Plan.BalanceMinor / 100d), currency));
        return lines;
    }
}

public sealed partial class OrderTakingView
{
    /// <summary>«Назад к заказу»: лист, которым он открыт (<see cref="PosShell.PostSheet"/>), закрывается, фокус — экрану заказа.</summary>
    private Control BackButton()
    {
        Button back = null!;
        back = Ux.Button("← " + Garvora.Pos.Service.Parcels.PosPaymentCommandsTexts.ForLocale(Session.Locale).Back, Ux.Id("pos-back-to-order"), () =>
        {
            _shell.Close(back);
            Focus();
        }, ButtonKind.Primary);
        return back;
    }

    /// <summary>Полоса меню свернулась: открытый в ней выбор закрывается; <paramref name="render"/> — перерисовать, <paramref name="focus"/> — фокус экрану.</summary>
    private void ToolbarClosed(bool render, bool focus)
    {
        Ux.TryCloseOpenFocusedPicker(this);
        if (render) QueueRender();
        if (focus) Focus();
    }

    /// <summary>Действие с чека: сбой не роняет окно — он в журнале и во всплывающей строке; итог — null.</summary>
    private TicketActions OnTicketAction => new(this);

    private sealed class TicketActions(OrderTakingView v)
    {
        public async Task<T?> Run<T>(Func<Task<T>> action, PosGiftReceiptTexts? t = null)
        {
            try { return await action(); }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                v.Session.Log.Warn("ticket-action", t?.Title ?? "действие с чека", e);
                v.Session.ShowFlash(e.Message);
                return default;
            }
        }

        public async Task Run(Func<Task> action, PosGiftReceiptTexts? t = null) => await Run<bool>(async () => { await action(); return true; }, t);
    }
}
