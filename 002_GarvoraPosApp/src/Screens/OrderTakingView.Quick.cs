using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Orders.Hall;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Design.Look;
using Garvora.Pos.Design.Model;
using Garvora.Pos.Design.Texts;
using Garvora.Pos.Service.QuickMenu;

namespace Garvora.Pos.App.Screens;

/// <summary>Быстрое меню на экране продажи: то, что нужно окнам плитки и редактора, и свои кнопки настройки.</summary>
public sealed partial class OrderTakingView
{
    /// <summary>Язык кассы для текстов окна плитки.</summary>
    private string t => Session.Locale;

    /// <summary>Ключ текста отказа, если быстрое меню этому кассиру не менять; null — можно.</summary>
    private string? SaveDenied => PosQuickTileSave.Denied(Session.CanHallAdmin);

    /// <summary>Категории меню точки чека.</summary>
    private IReadOnlyList<CdnCategory> _categories => _ui.Categories;

    private CdnMenuItem? ItemById(string id) => MenuItemById(id) ?? Ctl.MenuItem(id);

    /// <summary>Записанное меню стало видом точки: меню экрана строится заново.</summary>
    private void AdoptAfterSave()
    {
        _menuKey = null;
        QueueRender();
    }

    /// <summary>Запускает обновление экрана после редактора, не дожидаясь его; сбой только пишется в журнал.</summary>
    private void AttachSync(string label, Func<Task> sync)
    {
        _ = Run();

        async Task Run()
        {
            try { await sync(); }
            catch (Exception e) when (e is HttpRequestException or IOException or InvalidOperationException)
            {
                Session.Log.Warn("pos.quickmenu", $"{label}: экран не обновлён", e);
            }
        }
    }

    /// <summary>
    /// Перечитывает файл точки и делает его видом экрана (<paramref name="adopt"/>); не прочитался — сообщение
    /// RefreshError. Без прав (Error) меню не менялось, и перечитывать нечего.
    /// </summary>
    private async Task RefreshAsync(Action adopt, Func<(PosQuickTileSaveTexts AfterSave, string? Error, string RefreshError)> texts)
    {
        var (_, error, refreshError) = texts();
        if (error is not null || _ui.Location?.Id is not { } loc) return;
        if (await Session.ReadDesignFileAsync(loc, Session.Life) is { } read)
        {
            await Session.ApplyWrittenDesignAsync(loc, read.File.ToJsonString());
            adopt();
        }
        else Session.ShowFlash(refreshError);
    }

    /// <summary>Мост известен: сопряжён по сети или найден на этой машине.</summary>
    private bool BridgeKnown => Session.Bridge.Terminal is not null || Session.Bridge.LocalPort.Value is not null;

    private PosCommandContext SchoolFacts(PosCommandContext c) =>
        c.With("schoolPay.on", true).With("schoolPay.busy", _schoolPay?.CardBusy == true);

    /// <summary>Подпись своей кнопки настройки; null — это не своя кнопка или её нет в настройке.</summary>
    private string? CustomButtonTag(string id) =>
        PosCustomButtons.IsId(id) ? DesignNow?.Actions.GetValueOrDefault(id)?.Label : null;

    /// <summary>Почему своя кнопка недоступна: её цели (блюда, категории, плитки, ссылки) нет.</summary>
    private string? VisitCountTag(string id)
    {
        if (!PosCustomButtons.IsId(id) || DesignNow?.Actions.GetValueOrDefault(id) is not { Enabled: false } action) return null;
        var names = new PosDesignModeNamesTexts(Session.Text);
        return action.Kind switch
        {
            PosButtonActionKind.Dish => names.FlagRefMissingDish,
            PosButtonActionKind.QuickSet => names.FlagRefMissingQuickSet,
            PosButtonActionKind.CustomLink => names.FlagRefMissingLink,
            _ => null,
        };
    }


    /// <summary>Подпись внутри поля ввода, слева.</summary>
    private static Control IconCaption(string text)
    {
        var caption = Ux.Caption(text);
        caption.VerticalAlignment = VerticalAlignment.Center;
        caption.Margin = new Thickness(8, 0, 4, 0);
        return caption;
    }
}
