using Avalonia.Controls;
using Avalonia.Input;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Scan;
using Garvora.Core.Support;
using Garvora.Scan;
using Garvora.Scan.Classify;
using Garvora.UI.Localization;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// ОКНО СКАНИРОВАНИЯ. Код со сканера или вписанный в поле уходит в обработчик
/// чека, его ответ ложится в лог окна сверху.
/// Пока окно открыто, сканы забирает оно; на закрытии захват снимается.
/// </summary>
public sealed class ScanView : UserControl, IPosSheet
{
	/// <summary>
	/// Comments go above the line numbers shown in the document.
	/// </summary>
	private readonly PosShell _shell;
	private readonly Func<string, Task<ScanFeedback>> _onScan;

	private readonly TextBox _manual = Ux.Input(null, S.WinScanManual);

	private readonly StackPanel _log = new();

	/// <summary>
	/// Заглушка пустого лога. Снимается с панели перед первым вставленным рядом.
	/// </summary>
	private readonly TextBlock _empty = Ux.Muted(S.PosScanNothingYet);

	/// <summary>
	/// Захват сканов: пока окно открыто, они идут сюда. Снимается на закрытии.
	/// </summary>
	private IDisposable? _claim;

	public ScanView(PosShell shell, Func<string, Task<ScanFeedback>> onScan)
	{
		_shell = shell;
		_onScan = onScan;

		// Вписанный код идёт той же дорогой, что и поток со сканера.

		// Обычное поле и кнопка «Добавить» справа от него.
		var add = Ux.Button(S.WinScanAdd, null, SubmitManual);
		add.Margin = new(8, 0, 0, 0);
		DockPanel.SetDock(add, Dock.Right);
		DockPanel manual = new() { Margin = new(0, 8, 0, 0) };
		manual.Children.Add(add);
		manual.Children.Add(_manual);

		// Подсказка серым очерком.
		TextBlock hint = Ux.Caption(S.WinScanHidHint);
		hint.Margin = new(0, 8, 0, 0);

		_empty.Margin = new(0, 12, 0, 12);
		_log.Children.Add(_empty);
		ScrollViewer scroll = new() { Content = _log, MaxHeight = 200, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto };

		StackPanel panel = Ux.Column(0, hint, Ux.Labeled(S.WinScanManual, manual), Ux.Divider(), scroll);

		Button done = Ux.Button(S.PosScanDone, Ux.Id("scan-done"), Close, ButtonKind.Primary);
		Content = PosSheet.Frame($"⌁ {S.PosScanTitle}", panel, Close, null, PosSheet.Actions(done), Ux.Id("scan-close"));

		// Захват здесь, не в конструкторе: иначе Claim без снятия остаётся
		// навсегда, если окно создали и не открыли.
		Loaded += (_, _) => _claim ??= shell.Scans.Claim(e => Avalonia.Threading.Dispatcher.UIThread.Post(() => _ = HandleAsync(PosScanInput.CodeOf(e))));
	}

	/// <summary>
	/// У поля «Enter» — Добавить, а не Готово: вписанный код без этого ждал
	/// отдельного нажатия. Пустое поле выходит, как Готово.
	/// </summary>
	public bool OnEnter()
	{
		// Uses the same trimmed-empty test as SubmitManual, so Enter on blanks closes the view
		// instead of submitting nothing.
		if ((_manual.Text ?? "").Trim().Length > 0) SubmitManual();
		else Close();
		return true;
	}

	/// <summary>Снимает захват сканов.</summary>
	public void OnClosed() { _claim?.Dispose(); _claim = null; }

	private void Close() => _shell.Close(this);

	private void SubmitManual()
	{
		string raw = _manual.Text ?? "";
		if (raw.Trim().Length == 0) return;
		// The field is cleared before the await, so the next code can be typed while this one is
		// still being handled.
		_manual.Text = "";

		_ = HandleAsync(PosScanInput.CodeOfManual(raw));

		_manual.Focus();
	}

	private async Task HandleAsync(string code)
	{
		// A code that normalizes to empty adds no row and is never sent to the handler.
		if (code.Length == 0) return;

		ScanFeedback fb;
		// A failing handler still produces a warning row, so every non-cancelled scan leaves one
		// line in the log. A cancellation adds no row.
		try { fb = await _onScan(code); }
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			_shell.Session.Log.Error("scan", "скан в чек", ex);
			fb = new(S.PosSaveError, ScanTone.Warn, false);
		}

		// Remove does nothing once the placeholder is gone, so it leaves the panel only on the
		// first result. New rows go in at index 0, so the newest result is always on top.
		_log.Children.Remove(_empty);
		Control row = fb.Tone == ScanTone.Warn
			? Ux.Text(fb.Text, textKey: "Garvora.Text.Body", color: Ux.Rgb(0xB91C1C, 1))
			: Ux.Text(fb.Text, textKey: "Garvora.Text.Body");
		row.Margin = new(0, 6, 0, 6);
		_log.Children.Insert(0, row);
	}
}
