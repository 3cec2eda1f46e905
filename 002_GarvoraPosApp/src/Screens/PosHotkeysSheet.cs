/*
 * Builds a closable sheet that lists keyboard shortcuts as two-column tables of action text and
 * key pill, with an optional second keypad table under its own section heading. The constructor
 * stacks the tables and wraps them in the shared sheet frame. The frame's close callback and the
 * Enter handler both ask the shell to close this sheet.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Host;
namespace Garvora.Pos.App.Screens;

public sealed class PosHotkeysSheet : UserControl, IPosSheet
{
	private readonly PosShell _shell;

	public PosHotkeysSheet(PosShell shell, PosHotkeysTexts t, IReadOnlyList<(string Key, string Action)> rows, IReadOnlyList<(string Key, string Action)> keypad, string keypadTitle)
	{
		_shell = shell;
		var body = new StackPanel();
		body.Children.Add(Table(t, rows));
		// The keypad section and its heading are added only when there are keypad rows, so an
		// empty keypad list leaves just the main table.
		if (keypad.Count > 0) {
			var section = Ux.Section(keypadTitle);
			section.Margin = new Thickness(0, 16, 0, 4);
			body.Children.Add(section);
			body.Children.Add(Table(t, keypad));
		}
		Content = PosSheet.Frame(t.Title, body, () => shell.Close(this), "pos-hotkeys-sheet");
		AutomationProperties.SetName(this, t.Title);
	}

	/// <summary>
	/// Enter dismisses the sheet and returns true, so the key counts as handled.
	/// </summary>
	public bool OnEnter()
	{
		_shell.Close(this);
		return true;
	}

	private static Grid Table(PosHotkeysTexts t, IReadOnlyList<(string Key, string Action)> rows)
	{
		var g = new Grid();
		void Cell(Control el, int row, int col)
		{
			Grid.SetRow(el, row);
			Grid.SetColumn(el, col);
			g.Children.Add(el);
		}

		// The action column stretches to fill the remaining width while the key column sizes to
		// its pill, so the keys line up against the right edge.
		g.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
		g.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
		g.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
		Cell(Ux.Caption(t.Action), 0, 0);
		var keyHeader = Ux.Caption(t.Key);
		keyHeader.Margin = new Thickness(16, 0, 0, 0);
		Cell(keyHeader, 0, 1);
		// Row 0 holds the headers, so entry i goes in grid row i + 1; an empty list leaves only
		// the header row.
		for (var i = 0; i < rows.Count; i++) {
			var (key, action) = rows[i];
			g.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
			var act = Ux.Text(action, "Garvora.Text.Body", null, false, true);
			act.Margin = new Thickness(0, 6, 0, 6);
			act.VerticalAlignment = VerticalAlignment.Center;
			// Screen readers hear the key and the action together, for example "F2 — Void line",
			// instead of the action text alone.
			AutomationProperties.SetName(act, key + " — " + action);
			Cell(act, i + 1, 0);
			var pill = Ux.Pill(key, BannerTone.Info, null);
			pill.Margin = new Thickness(16, 4, 0, 4);
			pill.HorizontalAlignment = HorizontalAlignment.Right;
			pill.VerticalAlignment = VerticalAlignment.Center;
			Cell(pill, i + 1, 1);
		}
		return g;
	}
}
