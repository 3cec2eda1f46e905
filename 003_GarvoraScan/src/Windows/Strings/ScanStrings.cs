/*
 * Exposes the scan pages' localized texts as static properties that each look their key up in one
 * shared GarvoraStringTable, built from this assembly's resources under the "scan" name. Plain
 * texts go through Table.Get; texts with placeholders go through Table.Format, which receives each
 * argument paired with its placeholder name. Keys holds the same IDs as constants, and AllKeys
 * gathers them into one array. A module initializer registers the table with GarvoraStrings when
 * the assembly's module initializes, so the table is known there before any of these properties is
 * read. CS1591 is switched off because the properties here carry no XML docs.
 */
#pragma warning disable CS1591

using System.Runtime.CompilerServices;
using Garvora.UI.Localization;

namespace Garvora.Scan.Windows.Strings;

/// <summary>
/// Localizable strings for the scan account — the test page's toolbar and
/// reader-check routine.
/// </summary>
public static class ScanStrings
{
    /// <summary>The shared table for the scan account.</summary>
    public static readonly GarvoraStringTable Table = new(typeof(ScanStrings).Assembly, ResourceBaseName, "scan");

    /// <summary>
    /// Each property performs a fresh table lookup on every read instead of holding a value, so a
    /// text read later follows whatever culture the table resolves at that time.
    /// </summary>
    public static string Camera => Table.Get("Camera");
    public static string Scanner => Table.Get("Scanner");
    public static string Printer => Table.Get("Printer");

    public static string AimHint => Table.Get("AimHint");
    public static string TorchOn => Table.Get("TorchOn");
    public static string TorchOff => Table.Get("TorchOff");
    public static string Zoom => Table.Get("Zoom");
    public static string ModeSingle => Table.Get("ModeSingle");
    public static string ModeContinuous => Table.Get("ModeContinuous");
    public static string ModeMulti => Table.Get("ModeMulti");
    /// <summary>
    /// The argument is typed object so that callers can pass counts of any numeric type, and it is
    /// paired with the placeholder name "n", which the resource text must use.
    /// </summary>
    public static string MultiFound(object n) => Table.Format("MultiFound", ("n", n));
    public static string MultiConfirm(object n) => Table.Format("MultiConfirm", ("n", n));
    public static string MultiClear => Table.Get("MultiClear");
    public static string ManualEntry => Table.Get("ManualEntry");

    /// <summary>
    /// Texts for the reader-check routine, covering its source labels, its group-separator and
    /// speed results, and its how-to hints.
    /// </summary>
    public static string CheckTitle => Table.Get("CheckTitle");
    public static string CheckIntro => Table.Get("CheckIntro");
    public static string CheckWaiting => Table.Get("CheckWaiting");
    /// <summary>
    /// The resource text for CheckSource must contain a "name" placeholder; a placeholder that is
    /// spelled differently there is not matched to this argument.
    /// </summary>
    public static string CheckSource(object name) => Table.Format("CheckSource", ("name", name));
    public static string SourceCamera => Table.Get("SourceCamera");
    public static string SourceBroadcast => Table.Get("SourceBroadcast");
    public static string SourceHid => Table.Get("SourceHid");
    public static string SourceManual => Table.Get("SourceManual");
    public static string CheckGsOk => Table.Get("CheckGsOk");
    public static string CheckGsRestored => Table.Get("CheckGsRestored");
    public static string CheckGsMissing => Table.Get("CheckGsMissing");
    public static string CheckNotMarking => Table.Get("CheckNotMarking");
    public static string CheckSpeedOk(object ms) => Table.Format("CheckSpeedOk", ("ms", ms));
    public static string CheckSpeedSlow(object ms) => Table.Format("CheckSpeedSlow", ("ms", ms));
    public static string CheckLayoutFixed => Table.Get("CheckLayoutFixed");
    public static string CheckPassed => Table.Get("CheckPassed");
    public static string CheckFailed => Table.Get("CheckFailed");
    /// <summary>
    /// This one text takes two placeholders, "action" and "extra", and both are passed by name so
    /// their order in the translated text can change.
    /// </summary>
    public static string CheckHowTo(object action, object extra) => Table.Format("CheckHowTo", ("action", action), ("extra", extra));
    public static string CheckGsHowTo => Table.Get("CheckGsHowTo");
    public static string Retry => Table.Get("Retry");
    public static string Done => Table.Get("Done");

    public static string CameraUnavailable => Table.Get("CameraUnavailable");
    public static string CameraNoAccess => Table.Get("CameraNoAccess");

    /// <summary>
    /// CheckHowToPc is a plain lookup without arguments, unlike CheckHowTo.
    /// </summary>
    public static string CheckHowToPc => Table.Get("CheckHowToPc");
    public static string FeedbackSound => Table.Get("FeedbackSound");

    /// <summary>Stable string IDs, one constant per key — spell these, never literals.</summary>
    public static class Keys
    {
        /// <summary>
        /// Each constant's value equals its own name and the matching property's key, so renaming
        /// one of the three alone breaks the link to the resource entry.
        /// </summary>
        public const string Camera = "Camera";
        public const string Scanner = "Scanner";
        public const string Printer = "Printer";

        public const string AimHint = "AimHint";
        public const string TorchOn = "TorchOn";
        public const string TorchOff = "TorchOff";
        public const string Zoom = "Zoom";
        public const string ModeSingle = "ModeSingle";
        public const string ModeContinuous = "ModeContinuous";
        public const string ModeMulti = "ModeMulti";
        public const string MultiFound = "MultiFound";
        public const string MultiConfirm = "MultiConfirm";
        public const string MultiClear = "MultiClear";
        public const string ManualEntry = "ManualEntry";

        public const string CheckTitle = "CheckTitle";
        public const string CheckIntro = "CheckIntro";
        public const string CheckWaiting = "CheckWaiting";
        public const string CheckSource = "CheckSource";
        public const string SourceCamera = "SourceCamera";
        public const string SourceBroadcast = "SourceBroadcast";
        public const string SourceHid = "SourceHid";
        public const string SourceManual = "SourceManual";
        public const string CheckGsOk = "CheckGsOk";
        public const string CheckGsRestored = "CheckGsRestored";
        public const string CheckGsMissing = "CheckGsMissing";
        public const string CheckNotMarking = "CheckNotMarking";
        public const string CheckSpeedOk = "CheckSpeedOk";
        public const string CheckSpeedSlow = "CheckSpeedSlow";
        public const string CheckLayoutFixed = "CheckLayoutFixed";
        public const string CheckPassed = "CheckPassed";
        public const string CheckFailed = "CheckFailed";
        public const string CheckHowTo = "CheckHowTo";
        public const string CheckGsHowTo = "CheckGsHowTo";
        public const string Retry = "Retry";
        public const string Done = "Done";

        public const string CameraUnavailable = "CameraUnavailable";
        public const string CameraNoAccess = "CameraNoAccess";

        public const string CheckHowToPc = "CheckHowToPc";
        public const string FeedbackSound = "FeedbackSound";
    }

    /// <summary>
    /// Holds each of the 39 Keys constants once, in the same order as Keys; a key added to Keys but
    /// left out of this array is missed by any code that walks it.
    /// </summary>
    public static readonly string[] AllKeys =
    [
        Keys.Camera, Keys.Scanner, Keys.Printer,
        Keys.AimHint, Keys.TorchOn, Keys.TorchOff, Keys.Zoom,
        Keys.ModeSingle, Keys.ModeContinuous, Keys.ModeMulti,
        Keys.MultiFound, Keys.MultiConfirm, Keys.MultiClear, Keys.ManualEntry,
        Keys.CheckTitle, Keys.CheckIntro, Keys.CheckWaiting, Keys.CheckSource,
        Keys.SourceCamera, Keys.SourceBroadcast, Keys.SourceHid, Keys.SourceManual,
        Keys.CheckGsOk, Keys.CheckGsRestored, Keys.CheckGsMissing, Keys.CheckNotMarking,
        Keys.CheckSpeedOk, Keys.CheckSpeedSlow, Keys.CheckLayoutFixed,
        Keys.CheckPassed, Keys.CheckFailed, Keys.CheckHowTo, Keys.CheckGsHowTo,
        Keys.Retry, Keys.Done,
        Keys.CameraUnavailable, Keys.CameraNoAccess,
        Keys.CheckHowToPc, Keys.FeedbackSound,
    ];

    /// <summary>
    /// Being a const, this value is inlined at compile time, so Table's initializer above can use
    /// it even though it is declared later in the file.
    /// </summary>
    private const string ResourceBaseName = "Garvora.Scan.Windows.Strings.ScanStrings";

    /// <summary>
    /// Registration reads Table, which runs ScanStrings' static initializers first, so the table is
    /// registered already built.
    /// </summary>
    [ModuleInitializer]
    internal static void RegisterTable() => GarvoraStrings.Register(Table);
}
