/*
 * Drives the picker of today's appointments. `Load` resets the body to a loading caption, then
 * fetches staff and the location's reservations. `Render` draws one of four states from the shared
 * `Failed` and `List` fields: error with retry, loading, empty, or the filtered rows. Search edits
 * only re-render, reusing the loaded list. Tapping a row stores the matching reservation in
 * `Picked` and closes the dialog with true.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Garvora.Core.Support;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Data;
using Garvora.Pos.Service.Appointments;
using Garvora.UI.Controls;

namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView
{
    /// <summary>Выбор записи на сегодня: список из облака, поиск, выбранная запись закрывает окно.</summary>
    private sealed partial class AppointmentPick
    {
        /// <summary>Услуга записи в меню точки; null — нет в меню.</summary>
        public Func<string, VisitCatalogHit> Catalog => id =>
            Categories.SelectMany(c => c.Items).FirstOrDefault(i => i.Id == id) is { } item
                ? new VisitCatalogHit(item.Id, item.Name, item.Price)
                : null!;

        public void OnSearchChanged(object? sender, TextChangedEventArgs e) => Render();

        /// <summary>Сотрудники и записи точки; ошибка чтения записей показывается с кнопкой «Повторить».</summary>
        public async void Load()
        {
            // Resetting before rendering lets Retry show the loading caption instead of the old
            // error.
            Failed = false;
            List = null;
            Render();
            // Окно открывается раньше, чем придут данные.
            await Task.Yield();
            // Staff is assigned before the fetch so `Render` can name providers once the list
            // arrives.
            Staff = await Owner.PickAppointmentAssigneeAsync();
            try
            {
                List = await new ReservationsRepository(Owner.Session.Storage, Owner.Session.Auth.Sessions)
                    .FetchReservationsAsync(Location!.Id, Owner.Session.Life);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                Owner.Session.Log.Warn("appointment-picker", "записи точки", e);
                Failed = true;
            }
            catch (OperationCanceledException) { return; }
            Render();
        }

        public void Render()
        {
            if (Failed)
            {
                Body.Content = Ux.Group("pos-appointment-error", Ux.Column(8, new Control[]
                {
                    Ux.Caption(Texts.VisitError),
                    Ux.Button(Texts.Retry, "pos-appointment-retry", Load, ButtonKind.Normal, true),
                }), null);
                return;
            }
            if (List is null)
            {
                Body.Content = Ux.Caption(Texts.Loading);
                return;
            }
            // Rows are cut to today in `Zone`, with service and staff names resolved through
            // `Catalog` and `Staff`, and then filtered by the search text.
            var rows = PosAppointmentCheckout.Filter(
                PosAppointmentCheckout.TodaysRows(List, DateTimeOffset.Now, Zone,
                    id => Catalog(id)?.Name, sub => Staff.FirstOrDefault(e => e.Sub == sub)?.Name),
                Search.Text);
            if (rows.Count == 0)
            {
                Body.Content = Ux.Caption(Texts.VisitEmpty);
                return;
            }
            var col = new StackPanel();
            foreach (var row in rows)
            {
                // Blank parts are dropped: service "Cut" with no provider gives "Cut" alone, with
                // no separator.
                var meta = string.Join(" · ", new[] { row.Service, row.Provider }.Where(s => !string.IsNullOrWhiteSpace(s)));
                var text = PosAppointmentCheckout.Time(row.Start, Zone) + "   " + (row.Name.Length > 0 ? row.Name : "—")
                    + (meta.Length > 0 ? "\n" + meta : "") + (row.Done ? "   ✓ " + Texts.VisitDone : "");
                var id = row.Id;
                var item = Ux.Wide(Ux.ListItem(text, Ux.Id("pos-appointment-" + id), () =>
                {
                    // The full reservation is looked up by id in `List` rather than taken from the
                    // display row.
                    Picked = List.FirstOrDefault(r => r.Id == id);
                    Dialog?.RequestClose(true);
                }, false), 2);
                item.HorizontalContentAlignment = HorizontalAlignment.Left;
                col.Children.Add(item);
            }
            // Rows scroll once they exceed a height of 460.
            Body.Content = new ScrollViewer { Content = col, MaxHeight = 460, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        }
    }
}
