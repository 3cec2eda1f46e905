namespace Garvora.Pos.App.Screens;
using System;
using System.Globalization;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Controller;
using Garvora.Pos.Taking;
using Garvora.UI.Controls;

public sealed partial class OrderTakingView : UserControl
{
  private enum AdAction
  {
    None = 0,
    PauseScreen = 1,
    PauseAll = 2,
    Exclude = 3,
  }

  /// Tells the cashier that the birthday gift was already used. When the owner is at the till and the
  /// customer, period and location are known, the owner may release the gift again.
  private async Task ShowBirthdayUsedAsync(BirthdayChipView view)
  {
    var tx = BdayTexts;
    // If `At` does not parse, the date placeholder is filled with an empty string.
    var date = DateTimeOffset.TryParse(view.At, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at)
      ? at.ToLocalTime().ToString("d", CultureInfo.GetCultureInfo(Session.Locale))
      : "";
    var who = view.ByName;
    var body = string.IsNullOrEmpty(who)
      ? PosBirthdayTexts.Fill(tx.UsedBodyNoWho, ("date", date))
      : PosBirthdayTexts.Fill(tx.UsedBody, ("date", date), ("who", who));
    // The owner may release only when the signed-in user is an owner and either no operator is set
    // or that operator is also an owner.
    bool ownerAtTill = Session.Me.Value?.Role == "owner"
      && (Session.Operator.Value.Operator is not { } op || op.Role == "owner");
    if (ownerAtTill && view.Period is { } period && _ui.Customer?.Phone is { } phone && BdayLocationId is { } locationId)
    {
      // Declining the confirmation leaves the gift used; nothing is released.
      if (!await GarvoraDialogs.ConfirmIrreversibleAsync(this, "🎂 " + tx.UsedTitle,
            body + "\n\n" + tx.UsedReleaseBody, tx.UsedRelease, "pos-birthday-used"))
        return;
      var outcome = await Bday.ReleaseAsync(locationId, phone, period, PosBirthdayGift.NewRedeemRef(null), true, null);
      // Any outcome other than `Ok` shows the failure text as a flash; the dialog has already
      // closed.
      if (outcome != BirthdayGiftOutcome.Ok) Session.ShowFlash(tx.Failed);
      return;
    }
    await GarvoraDialogs.AlertAsync(this, "🎂 " + tx.UsedTitle, body, "pos-birthday-used");
  }
}

/// Age-restriction modal. A body + result + footer sheet in the shared modal frame (`PosSheet.Frame`).
/// The sheet is a singleton shown on every age prompt and each new prompt refreshes it in place.
/// The birth-date confirm control appears only when the full years from the typed birthday meet the
/// item's minimum age; below it the ID confirmation is disabled.
public sealed class AgeCheckView : UserControl, IPosSheet
{
  private readonly PosOrderController _ctl;
  private readonly AgeCheckTexts _tx;
  private readonly Func<DateOnly> _today;
  /// The verified items and the birthday field live in one body (items above, birthday below)
  /// and are re-judged by `Update` on every prompt refresh; the result line and the footer are
  /// separate holders refreshed on their own field changes.
  private readonly ContentControl _items = new() { IsTabStop = false, Focusable = false };
  private readonly TextBox _dob;
  private readonly ContentControl _hint = new() { IsTabStop = false, Focusable = false };
  private readonly StackPanel _body = new();
  /// MinAge the sheet's title is rendered for (`Frame` re-frames on change).
  private int _titleAge;
  private readonly ContentControl _result = new() { IsTabStop = false, Focusable = false };
  private readonly ContentControl _footer = new() { IsTabStop = false, Focusable = false };
  private bool _answered;
  private Dispatcher Dispatcher => Dispatcher.UIThread;

  /// `today` is injectable so date math is testable without the wall clock; the default is the
  /// local date.
  internal AgeCheckView(PosOrderController ctl, AgeCheckPrompt prompt, string locale, Func<DateOnly>? today = null)
  {
    _ctl = ctl;
    _tx = AgeCheckTexts.For(locale);
    _today = today ?? (() => DateOnly.FromDateTime(DateTime.Now));
    Prompt = prompt;
    _body.Children.Add(Ux.Caption(_tx.Subtitle));
    _items.Margin = new Thickness(0d, 12d, 0d, 0d);
    _body.Children.Add(_items);
    _dob = Ux.Input(Ux.Id("pos-age-check-dob"), _tx.BirthDate, "", false, false, 10);
    _dob.PlaceholderText = _tx.BirthDatePlaceholder;
    ToolTip.SetTip(_dob, _tx.BirthDatePlaceholder);
    _dob.TextChanged += (_, _) => Refresh();
    var field = Ux.Labeled(_tx.BirthDate, Ux.Column(4d, _dob, _hint));
    field.Margin = new Thickness(0d, 12d, 0d, 0d);
    _body.Children.Add(field);
    _result.Margin = new Thickness(0d, 8d, 0d, 0d);
    _body.Children.Add(_result);
    // Focus the birthday field first; ID confirmation stays available.
    Loaded += (_, _) => _dob.Focus();
    Update(prompt);
  }

  /// The framed modal is built once per title (`MinAge`) — the backing `Border.Child` can be
  /// parented only once, so the body and footer are detached from their old frame before re-framing.
  /// Every later `Update` refreshes the existing body/result/footer holders in place, so the cashier
  /// keeps editing the birthday uninterrupted.
  private void Frame(int minAge)
  {
    // Same minimum age and an existing frame means nothing to rebuild, so typing in the birthday
    // field is not interrupted.
    if (_titleAge == minAge && Content != null) return;
    _titleAge = minAge;
    // A control can have only one parent, so the body and footer are detached from the old frame
    // before `PosSheet.Frame` re-parents them.
    if (_body.Parent is Border first) first.Child = null;
    if (_footer.Parent is Border bar) bar.Child = null;
    // Read before `Content` is replaced; a null `Content` means the first build, which `Loaded`
    // focuses instead.
    bool reframe = Content != null;
    Content = PosSheet.Frame(
      $"🔞 {AgeCheckTexts.Fill(_tx.Title, ("n", minAge))}", _body, Later, "pos-age-check-modal",
      _footer, null, null, loadFocus: true);
    // Only an in-place rebuild re-focuses the birthday field; the initial build relies on `Loaded`.
    if (reframe) DispatcherCompat.BeginInvoke(Dispatcher, () => _dob.Focus());
  }

  /// The live prompt the sheet binds; refreshed in place, never recreated, on every prompt change.
  internal AgeCheckPrompt Prompt { get; private set; }

  /// Binds the order's age prompt into the framed sheet host.
  public static void Attach(PosShell shell, PosTaking taking)
  {
    var ctl = taking.Controller;
    var s = taking.Session;
    ctl.AgeCheckSettingsOf = s.TakingSettings.AgeCheckOf;
    ctl.EgaisSettingsOf = s.TakingSettings.EgaisOf;
    ctl.AgeCheck.AttachHost();
    // The single open view for this shell. It is read and replaced only inside dispatcher
    // callbacks, so prompt changes are applied one at a time.
    AgeCheckView? open = null;
    Action<AgeCheckPrompt?> prompt = p => DispatcherCompat.BeginInvoke(shell.Dispatcher, () =>
    {
      if (open != null)
      {
        var o = open;
        // A different token means a new prompt, so the old sheet is closed and a fresh view is
        // opened below. The same token is refreshed in place so the typed birthday survives.
        if (p is null || o.Prompt.Token != p.Token)
        {
          open = null;
          // Mark the superseded view answered before closing it, because closing runs `OnClosed`,
          // which calls `Later` and would otherwise defer the prompt that replaced it.
          o._answered = true;
          shell.Close(o);
        }
      }
      if (p is null) return;
      if (open != null) open.Update(p);
      else
      {
        open = new AgeCheckView(ctl, p, s.Locale);
        shell.Open(open, "pos-age-check", SheetPlacement.Center, 520d);
      }
    });
    Action<string> noticed = text => DispatcherCompat.BeginInvoke(shell.Dispatcher, () => s.ShowFlash(text));
    ctl.AgeCheck.Prompt.Changed += prompt;
    ctl.AgeCheck.Noticed += noticed;
    // A shell discarded for a new one (a language switch) takes its hooks off the controller, which outlives it.
    shell.Unloaded += (_, _) => { ctl.AgeCheck.Prompt.Changed -= prompt; ctl.AgeCheck.Noticed -= noticed; };
  }

  internal void Update(AgeCheckPrompt p)
  {
    Prompt = p;
    Frame(p.MinAge);
    var items = new StackPanel();
    if (p.Lines.Count > 0)
    {
      items.Children.Add(Ux.Text(_tx.ItemsLabel, "Garvora.Text.Body", null, true, true));
      foreach (var line in p.Lines)
        items.Children.Add(Ux.Text($"• {line.Label}", "Garvora.Text.Body", null, false, true));
    }
    // Hidden when there are no lines — the birthday field then sits directly under the subtitle.
    _items.Content = p.Lines.Count > 0 ? Ux.Group("pos-age-check-items", items, _tx.ItemsLabel) : null;
    Refresh();
  }

  /// The birthday parsed from the typed text with today's anchor; an empty entry has none.
  private DateOnly? Birth => string.IsNullOrWhiteSpace(_dob.Text)
    ? null
    : AgeCheckRules.ParseBirthDate(_dob.Text, _today());
  private int? Years => Birth is { } b ? AgeCheckRules.FullYears(b, _today()) : null;

  private void Refresh()
  {
    // The hint stays visible; an entry that does not parse is called out in the error tone.
    bool invalid = !string.IsNullOrWhiteSpace(_dob.Text) && Birth is null;
    _hint.Content = invalid ? MoneyUx.Toned(Ux.Caption(_tx.BirthDateInvalid), BannerTone.Error)
      : Ux.Caption(_tx.BirthDateHint);
    int? years = Years;
    // Unknown years never count as under, so the ID button stays enabled until a parsed birthday
    // falls short.
    bool under = years is { } y && y < Prompt.MinAge;
    var tone = under ? BannerTone.Error : BannerTone.Success;
    _result.Content = years is { } yy
      ? Ux.Group("pos-age-check-result", MoneyUx.ToneBox(MoneyUx.ToneLine(AgeCheckTexts.Fill(
          under ? _tx.AgeUnder : _tx.AgeOk, ("age", yy)),
        tone, "Pos.Text.Body", true), tone), null)
      : null;
    // With a birthday that meets the minimum the primary action confirms by birth date; otherwise it
    // confirms by ID, disabled while the typed birthday is below the minimum.
    _footer.Content = PosSheet.Actions(
      Ux.Button(_tx.Refuse, Ux.Id("pos-age-check-refuse"), Refuse, ButtonKind.Danger),
      Ux.Button(_tx.Later, Ux.Id("pos-age-check-later"), Later, ButtonKind.Quiet),
      years is { } ok && !under
        ? Ux.Button(AgeCheckTexts.Fill(_tx.ConfirmBirthDate, ("age", ok)), Ux.Id("pos-age-check-confirm-dob"),
            ConfirmDob, ButtonKind.Primary)
        : Ux.Button(AgeCheckTexts.Fill(_tx.ConfirmId, ("n", Prompt.MinAge)), Ux.Id("pos-age-check-confirm-id"),
            ConfirmId, ButtonKind.Primary, !under));
  }

  /// Confirm from the typed birthday; refused below the minimum so a shortcut cannot confirm through it.
  private void ConfirmDob()
  {
    // Re-checked here, not only in the footer, because `OnEnter` and the button both reach this
    // path and `_answered` makes the first answer the only one.
    if (_answered || Years is not { } y || y < Prompt.MinAge) return;
    _answered = true;
    _ctl.ConfirmAge("birth_date", y);
  }

  /// Confirmation from a checked ID — no years are passed. Refused while the typed birthday is below
  /// the minimum.
  private void ConfirmId()
  {
    // `&&` binds tighter than `||`. An empty or unparsable birthday leaves `Years` null and still
    // allows ID confirmation; only a resolved age below the minimum blocks it.
    if (_answered || Years is { } y && y < Prompt.MinAge) return;
    _answered = true;
    _ctl.ConfirmAge("id_checked", null);
  }

  /// Refuses the age-restricted sale.
  private void Refuse()
  {
    if (_answered) return;
    _answered = true;
    _ctl.RefuseAgeSale();
  }

  /// "Later" defers the whole prompt.
  private void Later()
  {
    if (_answered) return;
    _answered = true;
    _ctl.AgeCheckLater();
  }

  /// Enter confirms from the typed birthday only when the years resolve and meet the minimum;
  /// otherwise it returns `false`.
  public bool OnEnter()
  {
    // Returns `false` without answering when the birthday is missing, unparsable or below the
    // minimum.
    if (Years is not { } y || y < Prompt.MinAge) return false;
    ConfirmDob();
    return true;
  }

  /// <summary>
  /// Closing the sheet any other way counts as "Later", unless an answer was already given.
  /// </summary>
  public void OnClosed() => Later();
}
