using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.Pos.Service.AdScreen;

namespace Garvora.Pos.App.Ui;

/// <summary>Выбор экрана: «все экраны» (индекс -1) или один из названных; выбор сразу отдаётся и отмечается.</summary>
internal sealed class ScopeControl : UserControl
{
    private readonly AdScreenTexts _t;
    private readonly IReadOnlyList<string> _names;
    private readonly Action<ScopeControl, int> _picked;

    public ScopeControl(AdScreenTexts t, IEnumerable<string> names, int selected, Action<ScopeControl, int> picked)
    {
        (_t, _names, _picked) = (t, names.ToList(), picked);
        IsTabStop = false;
        Focusable = false;
        Show(selected);
    }

    private void Show(int selected) =>
        Content = Ux.Segmented(Ux.Id("pos-ad-screen-exclude-scope"), _t.Scope, [
            (_t.AllScreens, selected < 0, () => Pick(-1)),
            .. _names.Select((name, i) => (name, selected == i, new Action(() => Pick(i)))),
        ]);

    private void Pick(int index)
    {
        _picked(this, index);
        Show(index);
    }
}

/// <summary>Значок рекламного слайда: картинка или видео и сколько секунд он показывается.</summary>
internal sealed class StoriesMediaPreview : Border
{
    public StoriesMediaPreview(AdMedia media)
    {
        Child = new TextBlock
        {
            Text = (media.Video ? "▶" : "🖼") + (media.DurationSec > 0 ? $" {media.DurationSec}s" : ""),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        if (media.Url is { } url) ToolTip.SetTip(this, url);
    }
}
