/*
 * Loads, caches and shows menu photos. A disk cache fetches images over HTTP, a decoded-image
 * memory layer reads them from that cache, and Frame builds a placeholder tile that the memory
 * layer fills. Decoding is capped in width and, under a pixel limit, shrunk to fit, while
 * estimates read only the image header. A resource profile, subscribed lazily by Follow when a
 * frame or prefetch first needs it, drives the memory budget, disk refresh and whether prefetching
 * is held.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Garvora.Core;
using Garvora.Core.Resources;
using Garvora.Core.SupportDiag;
using Garvora.Platform.Linux;
using Garvora.Platform.Linux.Desktop;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Data;
using SkiaSharp;
using System.Net.Http;
namespace Garvora.Pos.App.Screens;

internal static class TakingPictures
{
	/// <summary>
	/// Target decode width in pixels; PlanWidth never returns more than this.
	/// </summary>
	private const int DecodeWidth = 360;

	private static readonly HttpClient Http = new HttpClient {Timeout = TimeSpan.FromSeconds(30)};

	/// <summary>
	/// Static fields initialize in textual order: Http must come before Disk, and Disk before
	/// Memory, whose loader reads Disk. The Changed handler touches Memory only when it fires
	/// later.
	/// </summary>
	private static readonly MenuPhotoCache Disk = CreateDisk();

	internal static readonly PhotoMemory Memory = CreateMemory();

	private static MenuPhotoCache CreateDisk()
	{
		var disk = new MenuPhotoCache(() => Path.Combine(LinuxAppPaths.For("pos").Cache, "menu-photos"), MenuPhotoCache.Http(Http), null, null, () => PosResources.Profile?.Current, null);
		// Each disk-cache change for a URL makes Memory forget that URL, with the call posted to
		// the UI thread.
		disk.Changed += delegate(string url) {
			Dispatcher.UIThread.Post(delegate {
				Memory.Forget(url);
			});
		};
		return disk;
	}

	private static PhotoMemory CreateMemory()
	{
		PhotoMemory memory = new PhotoMemory(url => Disk.GetAsync(url), DecodeFile, EstimateFile, 2305843009213693951L, null, long.MaxValue, 400, null);
		// The budget gauge reports null unless the budget is below the large constant given to the
		// memory layer. Owned bytes are resident bytes minus pinned bytes.
		DiagJournal.Gauge("photo.budgetMiB", () => (memory.Ledger.BudgetBytes < 2305843009213693951L) ? new double?(MiB(memory.Ledger.BudgetBytes)) : null);
		DiagJournal.Gauge("photo.ownedMiB", delegate {
			DecodedBudgetUsage usage = memory.Ledger.Usage();
			return new double?(MiB(usage.ResidentBytes - usage.PinnedBytes));
		});
		DiagJournal.Gauge("photo.pinnedMiB", () => new double?(MiB(memory.Ledger.PinnedBytes)));
		DiagJournal.Gauge("photo.inflightMiB", () => new double?(MiB(memory.Ledger.InflightBytes)));
		return memory;
	}

	private static IResourceProfile? _profile;

	private static void Follow()
	{
		IResourceProfile? profile = PosResources.Profile;
		// Only a new, non-null profile is subscribed and applied at once; repeated calls with the
		// same profile do nothing.
		if (!(profile == null) && profile != _profile) {
			_profile = profile;
			profile.Changed += delegate(object? s, ResourceProfileChangedEventArgs e) {
				Dispatcher.UIThread.Post(delegate {
					// Handlers from replaced profiles stay attached, so this check makes their
					// events do nothing.
					if (ReferenceEquals(s, _profile)) {
						Apply(e.Current);
					}
				});
			};
			Apply(profile.Current);
		}
	}

	private static bool _prefetchHeld;

	internal static void Apply(ResourceBudget budget)
	{
		Memory.Apply(budget);
		Disk.Refresh();
		// Prefetch is held when the budget forbids it or pressure is critical. The disk cache
		// hears only when that state flips: an empty list stops it, and the saved list resumes it.
		bool flag = !budget.PrefetchAllowed || budget.PressureMode == MemoryPressure.Critical;
		if (flag != _prefetchHeld) {
			_prefetchHeld = flag;
			Disk.Prefetch(flag ? Array.Empty<string>() : _prefetch);
		}
	}

	private static IReadOnlyList<string> _prefetch = Array.Empty<string>();

	public static void Prefetch(IEnumerable<string> urls)
	{
		// Follow runs first so the held flag matches the current profile. The list is copied so a
		// later resume can send it again.
		Follow();
		_prefetch = urls.ToList();
		if (!_prefetchHeld) {
			Disk.Prefetch(_prefetch);
		}
	}

	public static Control Frame(string? url, double? width, double height, string? monogram, uint placeholderArgb, double corner = 0.0, TileFrameLook? look = null)
	{
		Border frame = new Border {
			Height = height,
			ClipToBounds = true,
			Background = Ux.Argb(placeholderArgb, PlaceholderTint)
		};
		// The corner comes from the look's corner minus 4, floored at 0 (10 gives 6, 2 gives 0).
		// Without one, a positive explicit corner is used, and otherwise the shared medium radius
		// resource.
		if (look?.Corner != null) {
			frame.CornerRadius = new CornerRadius(Math.Max(0.0, look.Corner.GetValueOrDefault() - 4.0));
		}
		else if (corner > 0.0) {
			frame.CornerRadius = new CornerRadius(corner);
		}
		else {
			Ux.Res(frame, Border.CornerRadiusProperty, "Pos.RadiusMd");
		}
		if (width.HasValue) {
			frame.Width = width.Value;
		}
		// The monogram font is 0.36 of the smaller side, with a missing width treated as the
		// height: height 100 and width 80 give 28.8.
		TextBlock element = new TextBlock {
			Text = monogram,
			FontSize = Math.Min(height, width ?? height) * 0.36,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center
		};
		Ux.Res(element, TextBlock.FontWeightProperty, "Pos.Weight.Bold");
		Ux.Res(element, TextBlock.FontFamilyProperty, "Pos.Font.Ui");
		element.Foreground = Ux.Argb(placeholderArgb, 1.0);
		// A neutral look wins over an explicit look background. Any look also replaces the
		// monogram colour.
		if (look is {Neutral: true}) {
			Ux.Res(frame, Border.BackgroundProperty, "Pos.BgSurfaceAlt");
		}
		else if (look?.Background != null) {
			frame.Background = Ux.Argb(look.Background.GetValueOrDefault(), 1.0);
		}
		if (look != null) {
			element.Foreground = Ux.Argb(look.Foreground, 1.0);
		}
		if (look is {Contain: true}) {
			frame.Tag = ContainTag;
		}
		frame.Child = element;
		// A photo is requested only when there is a URL; otherwise the tile stays a monogram
		// placeholder.
		if (url != null) {
			Follow();
			Memory.Show(frame, url, look is {Contain: true});
		}
		return frame;
	}

	private const double PlaceholderTint = 0.22;

	private const string ContainTag = "pos-photo-contain";

	public static int LiveImages => Memory.LiveImages;

	internal static Bitmap? DecodeFile(string path)
	{
		return DecodeFile(path, long.MaxValue);
	}

	internal static Bitmap? DecodeFile(string path, long maxPixels)
	{
		try {
			int decode = DecodeWidth;
			// Without a pixel limit the header is skipped and decoding goes straight to 360 wide.
			// An unreadable header also keeps that width.
			if (maxPixels < long.MaxValue) {
				(int W, int H)? header = Header(path);
				if (header.HasValue) {
					(int w, int h) = header.GetValueOrDefault();
					decode = PlanWidth(w, h, DecodeWidth, maxPixels);
				}
			}
			using FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
			// The stream allows concurrent writes and deletes while it is read. Any of the listed
			// exceptions yields null instead of propagating.
			return Bitmap.DecodeToWidth(stream, decode, BitmapInterpolationMode.HighQuality);
		}
		catch (Exception ex) when (ex is IOException || ex is NotSupportedException || ex is ArgumentException || ex is InvalidOperationException || ex is InvalidDataException || ex is UnauthorizedAccessException || ex is NullReferenceException) {
			return null;
		}
	}

	internal static long EstimateFile(string path, long maxPixels)
	{
		(int W, int H)? header = Header(path);
		if (!header.HasValue) {
			// An unreadable header gets a fixed fallback estimate.
			return 518400L;
		}

		(int srcW, int srcH) = header.GetValueOrDefault();
		int planned = PlanWidth(srcW, srcH, DecodeWidth, maxPixels);
		// The estimate is planned width × scaled height × 4 bytes. A 1000×2000 source with no
		// limit plans 360×720, or 1,036,800 bytes.
		return planned * HeightAt(srcW, srcH, planned) * 4L;
	}

	internal static int PlanWidth(int srcW, int srcH, int width, long maxPixels)
	{
		// Invalid dimensions, or a width that already fits, return the requested width unchanged.
		if (srcW <= 0 || srcH <= 0 || width * HeightAt(srcW, srcH, width) <= maxPixels) {
			return width;
		}
		// Start near the aspect-correct root, then step down until the image fits. For 1000×2000
		// at 100,000 pixels: floor(sqrt(50,000)) = 223, whose height is 446, giving 99,458 pixels,
		// which fits.
		int fit = (int)Math.Floor(Math.Sqrt((double)maxPixels * srcW / srcH));
		while (fit > 1 && fit * HeightAt(srcW, srcH, fit) > maxPixels) {
			fit--;
		}
		return Math.Clamp(fit, 1, width);
	}

	private static long HeightAt(int srcW, int srcH, int w)
	{
		// Height scales with width, is rounded, and is at least 1.
		return Math.Max(1L, (long)Math.Round((double)srcH * w / srcW));
	}

	private static (int W, int H)? Header(string path)
	{
		try {
			using FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
			using SKCodec? codec = SKCodec.Create(stream);
			// Only the codec's size is read. Null is returned if no codec can be created, if
			// either side is not positive, or if a listed I/O error occurs.
			SKImageInfo? info = codec?.Info;
			return (info.HasValue && info.GetValueOrDefault().Width > 0 && info.GetValueOrDefault().Height > 0) ? new ValueTuple<int, int>?(new ValueTuple<int, int>(info.GetValueOrDefault().Width, info.GetValueOrDefault().Height)) : default;
		}
		catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is NotSupportedException) {
			return default;
		}
	}

	internal static double MiB(long bytes)
	{
		// For example, 5,242,880 bytes gives 5.0.
		return bytes / 1048576.0;
	}
}

internal sealed record TileFrameLook(double? Corner, bool Contain, uint? Background, bool Neutral, uint Foreground);
