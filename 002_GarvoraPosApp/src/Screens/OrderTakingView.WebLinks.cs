/*
 * Adds extra features to the order-taking screen: a training-mode banner, command handlers for
 * appointments, the waitlist and design-defined custom buttons, and a viewer and editor for
 * per-location web links. Web links are read from a repository keyed by location id. The viewer
 * runs in a loop, so that after a manager saves edits the set is read again and the list is
 * reopened. Custom buttons look up their actions in a design state that is cached against the
 * current `_ui` object, then dispatch to a dish tap, a category, a quick tile or a web link. Both
 * ways of opening a link go through `OpenWebLink`, which checks the URL against the set's allowed
 * domains first.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

using Garvora.Auth.UI;
using Garvora.Core.Support;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Device;
using Garvora.Pos.OrderLifecycle;
using Garvora.Pos.Controller;
using Garvora.Pos.Design.Model;
using Garvora.Pos.Design.Texts;
using Garvora.Pos.Hall.Waitlist;
using Garvora.Pos.Host;
using Garvora.Pos.Service.Appointments;
using Garvora.Pos.Service.Parcels;
using Garvora.Pos.Service.Training;
using Garvora.Pos.Service.WebLinks;
using Garvora.Pos.App.Session;

using Garvora.Orders.Hall;
using Garvora.Pos;
using Garvora.Pos.Catalog;
using Garvora.UI.Controls;
using Garvora.Pos.Design.Look;
using Garvora.UI.Theme;

namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView : UserControl
{
    /// <summary>
    /// Returns null when there is no training state, so no banner is shown; otherwise builds a
    /// warning-toned panel with a title, a hint, a sales summary line and an exit button.
    /// </summary>
    private Control? TrainingBanner()
    {
        BindTraining();
        var state = Training.State;
        if (state is null)
        {
            return null;
        }

        var texts = TrainingTexts;
        var summary = PosTrainingRules.Summary(state);
        var panel = new StackPanel();
        panel.Children.Add(Toned(Ux.Text("🎓 " + texts.Banner, "Garvora.Text.Body", null, true, true),
            "Pos.WarningText"));
        panel.Children.Add(Ux.Caption(texts.BannerHint));
        string body = PosTrainingRules.FillSales(texts.BannerSales, summary,
            v => Ux.Price(v, _ui.Currency));
        string? by = state.By?.Name;
        // The trainer clause is added only when the name is non-empty, giving body + " · " +
        // BannerBy with {who} replaced by that name; a null or empty name leaves the body alone.
        string line = body + (by is { Length: > 0 } ? " · " + texts.BannerBy
              .Replace("{who}", by, StringComparison.Ordinal) : "");
        panel.Children.Add(Ux.Group(Ux.Id("pos-training-banner-sales"), Ux.Caption(line), line));
        // The exit button is disabled while `_trainingBusy` is set, so a second toggle can't start
        // during one that is running; the toggle task is discarded.
        var exit = Ux.Button(texts.Exit, Ux.Id("pos-training-exit"),
            () => _ = ToggleTrainingAsync(), ButtonKind.Normal, !_trainingBusy);
        exit.Margin = new Thickness(0, 6, 0, 0);
        exit.HorizontalAlignment = HorizontalAlignment.Left;
        panel.Children.Add(exit);
        var border = new Border { Child = panel, Margin = new Thickness(4, 4, 4, 2) };
        border.Pos("Pos.Banner.Warning");
        return Ux.Group("pos-training-banner", border, texts.Banner);
    }

    /// <summary>
    /// The label delegate returns null and the run delegate returns false for ids this handler does
    /// not own, so other handlers can take them. The last delegate returns a message for bookVisit
    /// only when there is no appointment visit.
    /// </summary>
    private PosCommandHandler VisitCommands() => new(
        WithAppointment,
        id => id switch
        {
            "appointmentCheckout" => "🕑 " + PosPaymentCommandsTexts.ForLocale(Session.Locale).AppointmentCheckout,
            "bookVisit" => "🗓️ " + ApptTexts.BookVisit,
            _ => null,
        },
        id =>
        {
            switch (id)
            {
                // The ticket sheet is closed before the async work starts; the task is discarded,
                // and returning true marks the id as handled.
                case "appointmentCheckout":
                    CloseTicketSheet();
                    _ = AppointmentPickAsync();
                    return true;
                case "bookVisit":
                    CloseTicketSheet();
                    _ = OpenBookVisitAsync();
                    return true;
            }
            return false;
        },
        id => id != "bookVisit" || Ctl.AppointmentVisit is not null ? null : ApptTexts.BookVisitNone);

    private async Task OpenBookVisitAsync()
    {
        // A null URL ends silently; if the system browser can't open the URL, a flash message that
        // includes it is shown instead.
        string? url = await Ctl.BookVisitUrlAsync(Session.Auth.Sessions.Brand.AdminWebBase,
            Session.Locale, Session.Life);
        if (url is null)
        {
            return;
        }
        if (!new SystemBrowser(_shell.Window.Log).Open(url))
        {
            Session.ShowFlash(PosAppStrings.WinDesignBrowserFailed(url));
        }
    }

    /// <summary>
    /// Sets the "waitlist.window" flag on the context and handles only the "waitlistOpen" id.
    /// </summary>
    private PosCommandHandler WaitlistHandler() => new(
        c => c.With("waitlist.window", true),
        id => id == "waitlistOpen" ? WaitlistLabel() : null,
        id =>
        {
            if (id != "waitlistOpen")
            {
                return false;
            }
            CloseTicketSheet();
            WaitlistView.Open(_shell);
            return true;
        },
        null);

    /// <summary>
    /// Subscribes to waitlist state changes once per view, guarded by `_waitlistSubscribed`. On
    /// each change a render is queued through the dispatcher, but only when the new summary differs
    /// from `_waitlistShown`.
    /// </summary>
    private string WaitlistLabel()
    {
        WaitlistController wl = WaitlistView.ControllerFor(Session);
        if (!_waitlistSubscribed)
        {
            _waitlistSubscribed = true;
            wl.State.Changed += _ =>
            {
                WaitlistSummary? latest = wl.Summary();
                if (latest == _waitlistShown)
                {
                    return;
                }
                _waitlistShown = latest;
                DispatcherCompat.BeginInvoke(Dispatcher, QueueRender);
            };
        }
        string? loc = Session.CurrentLocation?.Id;
        // A refresh runs only when there is a location, the controller is online and it reports
        // that location as needing a refresh; the task is not awaited, and the label uses the
        // summary already held.
        if (loc is not null && wl.Online && wl.NeedsRefresh(loc))
        {
            _ = wl.OpenAsync(loc, Session.Life);
        }
        WaitlistTexts t = WaitlistTexts.ForLocale(Session.Locale);
        // Stores the summary as shown, so the change handler compares against what this label
        // used. The count is appended only when above zero: 3 gives "📋 " + Command + " · 3", while
        // 0 adds nothing.
        WaitlistSummary? summary = _waitlistShown = wl.Summary();
        return "📋 " + t.Command + (summary is { Count: > 0 } ? $" · {summary.Count}" : "");
    }

    private async Task OpenWebLinksAsync()
    {
        // The location comes from `_ui` first and the session second; with neither, no dialog
        // opens.
        string? loc = _ui.Location?.Id ?? Session.CurrentLocation?.Id;
        if (loc is null)
        {
            return;
        }
        WebLinksTexts t = WebLinksTexts.ForLocale(Session.Locale);
        PosWebLinksRepository repo = new(Session.Storage, Session.Auth.Sessions);
        // Each pass reads the set, shows the list and returns unless Configure was chosen; after
        // the editor closes, the loop reads and shows the list again.
        while (true)
        {
            PosWebLinkSet set;
            string? readError = null;
            try
            {
                set = await repo.ReadAsync(loc, Session.Life);
            }
            catch (OperationCanceledException)
            {
                // Cancellation ends the viewer quietly. Network, IO and core errors give an empty
                // set and a message chosen by whether the device is online.
                break;
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or GarvoraCoreException)
            {
                set = PosWebLinkSet.Empty;
                readError = Session.Network.IsOnline() ? t.ReadFailed : t.Offline;
            }

            // Editing is offered only to hall admins who are online and whose read succeeded, so
            // the editor never starts from the empty fallback set.
            bool manager = Session.CanHallAdmin && Session.Network.IsOnline() && readError is null;
            bool configure = false;
            GarvoraDialog dialog = new()
            {
                Title = t.Title,
                PrimaryText = t.Cancel,
                ShowSecondary = false,
                PrimaryTestId = Ux.Id("pos-web-links-close"),
            };
            var list = Ux.Column(6);
            if (readError is not null)
            {
                list.Children.Add(Ux.Banner(readError, BannerTone.Warning, Ux.Id("pos-web-links-error")));
            }
            // The empty message appears only after a successful read; managers also get a hint
            // about editing.
            if (set.Links.Count == 0 && readError is null)
            {
                var empty = Ux.Muted(manager ? t.Empty + " " + t.EmptyEditHint : t.Empty);
                empty.TextWrapping = TextWrapping.Wrap;
                list.Children.Add(Ux.Group("pos-web-links-empty", empty, null));
            }
            foreach (PosWebLink link in set.Links)
            {
                string host = Uri.TryCreate(link.Url, UriKind.Absolute, out Uri? uri) ? uri.Host : link.Url;
                StackPanel row = Ux.Column(0, Ux.Text(link.Label, "Garvora.Text.Body", null, true, true), Ux.Caption(host));
                list.Children.Add(Ux.CardButton(row, Ux.Id("pos-web-links-item-" + link.Id),
                    link.Label, () =>
                    {
                        // The dialog is closed before the link opens; the set's domain list is
                        // passed along for the allow check.
                        dialog.RequestClose(false);
                        OpenWebLink(link, set.Domains, t);
                    }));
            }
            var hint = Ux.Caption(t.CmdHint);
            hint.TextWrapping = TextWrapping.Wrap;
            var body = Ux.Column(8,
                hint,
                Ux.Group("pos-web-links-list", list, null));
            if (manager)
            {
                // Configure sets a flag and then closes the dialog; the flag is read after
                // ShowAsync returns.
                body.Children.Add(Ux.Button(t.Configure, Ux.Id("pos-web-links-configure"),
                    () => { configure = true; dialog.RequestClose(false); }, ButtonKind.Tonal));
            }
            dialog.Content = Scrolled(body, 520);
            await GarvoraDialogs.ShowAsync(this, dialog.TestId("pos-web-links-sheet"));
            if (!configure)
            {
                return;
            }
            await EditWebLinksAsync(repo, loc, set, t);
            readError = null;
        }
    }

    /// <summary>
    /// A link that fails the domain check shows the Blocked flash and is never handed to the
    /// browser. A successful open flashes Opened; a failed one shows an alert that contains the
    /// URL.
    /// </summary>
    private void OpenWebLink(PosWebLink link, IReadOnlyList<string> domains, WebLinksTexts t)
    {
        if (!PosWebLinks.IsAllowed(link.Url, domains))
        {
            Session.ShowFlash(t.Blocked);
            return;
        }
        if (OpenInBrowser(link.Url))
        {
            Session.ShowFlash(t.Opened);
        }
        else
        {
            _ = GarvoraDialogs.AlertAsync(this, t.Title,
                WebLinksTexts.Fill(t.OpenFailed, "url", link.Url), "pos-web-links-open-failed");
        }
    }

    /// <summary>
    /// Maps a rejection reason to its message; any reason not listed falls back to ErrInvalid.
    /// </summary>
    private string RejectText(PosLinkReject r, WebLinksTexts t) => r switch
    {
        PosLinkReject.NotHttps => t.ErrNotHttps,
        PosLinkReject.UserInfo => t.ErrCredentials,
        PosLinkReject.Domain => t.ErrDomain,
        _ => t.ErrInvalid,
    };

    private async Task EditWebLinksAsync(
        PosWebLinksRepository repo, string loc, PosWebLinkSet current, WebLinksTexts t)
    {
        // `rows` holds (id, label, url) tuples as the editor's data, while `fields` holds the text
        // boxes for the rows currently rendered.
        var rows = current.Links.Select(l => (l.Id, Label: l.Label, Url: l.Url)).ToList();
        TextBox domains = Ux.Input(Ux.Id("pos-web-links-domains"), t.DomainsLabel,
            string.Join("\n", current.Domains));
        domains.AcceptsReturn = true;
        domains.TextWrapping = TextWrapping.Wrap;
        domains.MinHeight = 72;
        StackPanel linksBox = Ux.Column(6);
        var error = new ContentControl { IsTabStop = false, Focusable = false };
        var fields = new List<(string Id, TextBox Label, TextBox Url)>();
        // Test ids are numbered by position in `fields`, so the third row gets label-2 and url-2.
        void AddRow(string id, string label, string url)
        {
            TextBox nameBox = Ux.Input(Ux.Id("pos-web-links-label-" + fields.Count), t.LabelPlaceholder, label, false, false, 0);
            TextBox urlBox = Ux.Input(Ux.Id("pos-web-links-url-" + fields.Count), t.UrlPlaceholder, url, false, false, 0);
            fields.Add((id, nameBox, urlBox));
            linksBox.Children.Add(Ux.Column(4, nameBox, urlBox));
        }
        void RenderRows()
        {
            linksBox.Children.Clear();
            fields.Clear();
            foreach (var (id, label, url) in rows)
            {
                AddRow(id, label, url);
            }
            // Before adding a row, typed text is synced into `rows` so the re-render doesn't lose
            // it. A new row has an empty id and label, and the URL placeholder text as its value.
            Button addRow = Ux.Button(t.AddRow, Ux.Id("pos-web-links-add-row"), () =>
            {
                SyncRows();
                rows.Add(("", "", t.UrlPlaceholder));
                RenderRows();
            }, ButtonKind.Tonal);
            linksBox.Children.Add(addRow);
        }
        // Copies only up to the shorter of the two lists, writing empty strings for null box text.
        void SyncRows()
        {
            for (int i = 0; i < fields.Count && i < rows.Count; i++)
            {
                rows[i] = (fields[i].Id, fields[i].Label.Text ?? "", fields[i].Url.Text ?? "");
            }
        }
        RenderRows();
        var images = Ux.Caption(t.DomainsHint);
        images.TextWrapping = TextWrapping.Wrap;
        var body = Ux.Column(8,
            Ux.Section(t.DomainsLabel), images, domains,
            Ux.Section(t.LinksLabel), linksBox, error);
        // The same scrolled body is reused each time the editor opens, so inputs and the error
        // banner persist between attempts.
        Control scrolled = Scrolled(body, 520);
        while (true)
        {
            GarvoraDialog editor = new()
            {
                Title = t.EditTitle,
                Content = scrolled,
                PrimaryText = t.Save,
                SecondaryText = t.Cancel,
                PrimaryTestId = Ux.Id("pos-web-links-save"),
                SecondaryTestId = Ux.Id("pos-web-links-cancel"),
            };
            bool saved = await GarvoraDialogs.ShowAsync(this, editor.TestId("pos-web-links-editor"));
            // Detaches the body from the closed dialog so it can be placed in the next one.
            editor.Content = null;
            if (!saved)
            {
                return;
            }
            // The domains input is parsed first; if any entry is bad, the first bad one becomes
            // the error and no rows are checked.
            SyncRows();
            (IReadOnlyList<string> Domains, IReadOnlyList<string> Bad) domainParse =
                PosWebLinks.ParseDomainsInput(domains.Text ?? "");
            IReadOnlyList<string> newDomains = domainParse.Domains;
            string? invalid = domainParse.Bad.Count > 0
                ? WebLinksTexts.Fill(t.ErrDomainBad, "domain", domainParse.Bad[0])
                : null;
            var built = new List<PosWebLink>();
            foreach ((string Id, string Label, string Url) f in rows)
            {
                if (invalid is not null)
                {
                    break;
                }
                string label = f.Label.Trim();
                string url = f.Url.Trim();
                if (label.Length == 0 && (url.Length == 0 || url == "https://"))
                {
                    continue;
                }
                if (label.Length == 0)
                {
                    invalid = t.ErrLabel;
                    break;
                }
                // Each URL is checked against the newly typed domains, not the stored ones. The
                // first failure stops validation and is prefixed with the row's label.
                if (PosWebLinks.Reject(url, newDomains) is { } reject)
                {
                    invalid = label + ": " + RejectText(reject, t);
                    break;
                }
                built.Add(new PosWebLink(f.Id, label, url));
            }
            // On any validation error the banner is set and the loop reopens the editor with
            // everything the user typed.
            if (invalid is not null)
            {
                error.Content = Ux.Banner(invalid, BannerTone.Error, Ux.Id("pos-web-links-error"));
                continue;
            }
            try
            {
                // Links are saved together with the new domain list; only the rows that passed
                // validation are saved, in their original order, each keeping its id.
                await repo.SaveAsync(loc, new PosWebLinkSet(newDomains, built), Session.Life);
            }
            catch (OperationCanceledException)
            {
                // Cancellation closes the editor without a message. Listed save failures show a
                // banner and reopen the editor; success flashes Saved and returns to the viewer
                // loop, which reads the set again.
                return;
            }
            catch (Exception ex)
                when (ex is HttpRequestException or IOException or GarvoraCoreException or InvalidOperationException)
            {
                error.Content = Ux.Banner(t.SaveFailed, BannerTone.Error, Ux.Id("pos-web-links-error"));
                continue;
            }
            Session.ShowFlash(t.Saved);
            return;
        }
    }

    private PosDesignHostState? DesignNow
    {
        get
        {
            // The cache key is the `_ui` reference itself: the same object reuses the cached
            // result, and a new object forces a rebuild. A null result is cached as well, so a
            // missing design isn't recomputed on every access.
            object stamp = _ui;
            if (_designCache is { } c && ReferenceEquals(c.Key, stamp))
            {
                return c.State;
            }
            PosDesignHostState? state = null;
            PosWorkspace? stored = _ui.View.Workspace.Workspace;
            if (stored?.Design is JsonObject design)
            {
                PosDesignHostState? computed = PosDesignHostState.Of(design, stored.Layout,
                    _ui.View.Screen.FormFactor, DesignTargets(), _ui.Location?.BusinessType, DesignListViews,
                    DesignPlatform);
                // A computed state is kept only when its Any flag is true; otherwise null is
                // cached.
                state = computed is { Any: true } ? computed : null;
            }
            _designCache = (stamp, state);
            return state;
        }
    }

    /// <summary>
    /// Builds name and enabled lookups for the "dish", "category" and "quickSet" kinds. With no
    /// categories, no kinds are added at all.
    /// </summary>
    private PosButtonTargets DesignTargets()
    {
        var byKind = new Dictionary<string, IReadOnlyDictionary<string, PosButtonTarget>>(StringComparer.Ordinal);
        if (_ui.Categories.Count > 0)
        {
            var dishes = new Dictionary<string, PosButtonTarget>(StringComparer.Ordinal);
            var categories = new Dictionary<string, PosButtonTarget>(StringComparer.Ordinal);
            foreach (CdnCategory category in _ui.Categories)
            {
                // TryAdd keeps the first entry when the same id appears more than once; categories
                // are always enabled.
                categories.TryAdd(category.Id, new(category.Name, true));
                foreach (CdnMenuItem item in category.Items)
                {
                    dishes.TryAdd(item.Id, new(item.Name, !TakingScreen.IsDisabled(item, _ui)));
                }
            }
            byKind["dish"] = dishes;
            byKind["category"] = categories;
            var quickTargets = new Dictionary<string, PosButtonTarget>(StringComparer.Ordinal);
            foreach ((string id, PosQuickTile tile) in _ui.View.QuickTiles)
            {
                CdnMenuItem? item = MenuItemById(tile.ItemId);
                string viewName = PosQuickTiles.Title(tile, item?.Name ?? "", Ctl.QuickTileNames);
                // A quick tile with an empty title uses its id as the name, and it is disabled
                // when its menu item can't be found or is disabled.
                quickTargets[id] = new(string.IsNullOrEmpty(viewName) ? id : viewName,
                    item is not null && !TakingScreen.IsDisabled(item, _ui));
            }
            byKind["quickSet"] = quickTargets;
        }
        return new(byKind);
    }

    private CdnMenuItem? MenuItemById(string id)
        => _ui.Categories.SelectMany(c => c.Items).FirstOrDefault(i => i.Id == id);

    /// <summary>
    /// The context passes through unchanged; only ids that PosCustomButtons.IsId accepts are
    /// handled here.
    /// </summary>
    private PosCommandHandler CustomButtonCommands() => new(
        ctx => ctx,
        CustomButtonTag,
        id =>
        {
            if (!PosCustomButtons.IsId(id))
            {
                return false;
            }
            RunCustomButton(id);
            return true;
        },
        VisitCountTag);

    private void RunCustomButton(string id)
    {
        // With no design state, or no action for this id, the press does nothing.
        PosCustomButtonAction? action = DesignNow?.Actions.GetValueOrDefault(id);
        if (action is null)
        {
            return;
        }
        PosDesignModeNamesTexts names = new(Session.Text);
        switch (action.Kind)
        {
            case PosButtonActionKind.Dish:
            {
                CdnMenuItem? item = MenuItemById(action.Ref);
                if (item is not null)
                {
                    TapItem(item);
                }
                else
                {
                    Session.ShowFlash(names.FlagRefMissingDish);
                }
                return;
            }
            case PosButtonActionKind.Category:
                CloseTicketSheet();
                SelectCategory(action.Ref, false);
                return;
            case PosButtonActionKind.QuickSet:
                // A quick-set action needs both the tile and its menu item; if either is missing,
                // the missing-reference flash is shown.
                if (_ui.View.QuickTiles.TryGetValue(action.Ref, out PosQuickTile tile)
                    && MenuItemById(tile.ItemId) is { } quick)
                {
                    TapQuickTile(quick, action.Ref);
                }
                else
                {
                    Session.ShowFlash(names.FlagRefMissingQuickSet);
                }
                return;
            // Action kinds not listed in this switch do nothing.
            case PosButtonActionKind.CustomLink:
                CloseTicketSheet();
                _ = OpenCustomLinkAsync(action.Ref, names);
                return;
        }
    }

    /// <summary>
    /// Reads the link set again on every press and finds the link by id. Read errors flash a
    /// message chosen by whether the device is online; an unknown id flashes the missing-link
    /// message.
    /// </summary>
    private async Task OpenCustomLinkAsync(string linkId, PosDesignModeNamesTexts names)
    {
        string? loc = _ui.Location?.Id ?? Session.CurrentLocation?.Id;
        if (loc is null)
        {
            return;
        }
        WebLinksTexts t = WebLinksTexts.ForLocale(Session.Locale);
        PosWebLinkSet set;
        try
        {
            set = await new PosWebLinksRepository(Session.Storage, Session.Auth.Sessions)
                .ReadAsync(loc, Session.Life);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or GarvoraCoreException)
        {
            Session.ShowFlash(Session.Network.IsOnline() ? t.ReadFailed : t.Offline);
            return;
        }
        // A found link still goes through OpenWebLink, so the domain check applies to custom
        // buttons too.
        if (set.Links.FirstOrDefault(l => l.Id == linkId) is { } link)
        {
            OpenWebLink(link, set.Domains, t);
        }
        else
        {
            Session.ShowFlash(names.FlagRefMissingLink);
        }
    }
}
