/*
 * The program's own plain-English text tables: Lang for the canvas, Tip for the port finder, Fonts
 * for the window font, and Loc for the self-test's report lines and test data. Loc entries that
 * must match a licence field name or the licence entropy are built from the same string table
 * accessors License.cs reads, so they are never spelled out here.
 */
using System.Globalization;
using ka;

namespace SimpleSignman;

/// <summary>
/// Lang supplies the canvas text; its number format and font come from here too.
/// </summary>
public static class Lang
{
    /// <summary>
    /// A listed key gives its English text, and any other key comes back unchanged. For example,
    /// T("layer") gives "Layer", while an unlisted key such as "grid" returns "grid". A key with no
    /// entry therefore shows on screen as its own name and never throws, unlike Loc.s below.
    /// </summary>
    public static string T(string key) => key switch
    {
        "hintEmpty" => "Draw with the tools above, or import a picture or a file to start.",
        "img" => "Picture",
        "layer" => "Layer",
        "marqueeEnclose" => "Select what lies wholly inside",
        "marqueeTouch" => "Select everything touched",
        "mm" => "mm",
        _ => key,
    };

    /// <summary>
    /// This returns the same comma-separated family list as Fonts.Ui, so both places name the same
    /// fonts in the same order.
    /// </summary>
    public static string Font() => Fonts.Ui;

    /// <summary>The number format of ruler labels.</summary>
    public static string N() => "0";
}

/// <summary>Shadows System.Windows.Media.Fonts for the program's own windows.</summary>
public static class Fonts
{
    /// <summary>
    /// The string holds two family names, the preferred one first. Because it is a const, code that
    /// uses it gets the value when it is compiled.
    /// </summary>
    public const string Ui = "Segoe UI Variable Text, Segoe UI";
}

/// <summary>
/// These are the port finder's labels, hints and status messages, kept as constants so that other
/// code can build text from them.
/// </summary>
public static class Tip
{
    public const string Intro = "Connect the cutter with its cable and switch it on. Find tries every port and shows what answered.";
    public const string Port = "The serial port the cutter is on, such as COM4. You can type one that is not listed.";
    /// <summary>
    /// Dialogs.PortSetupGuide puts this label inside its fourth step. Renaming the option here also
    /// changes that guide's wording.
    /// </summary>
    public const string DeepScanShort = "Try all speeds";
    public const string Use = "Use this port";
    public const string Ready = "Ready to search.";
    public const string Stop = "Stop";
    // Names of System.IO.Ports.Handshake, which Serial reads back from the settings.
    public const string Handshake1 = "XOnXOff", Handshake2 = "RequestToSend", Handshake3 = "RequestToSendXOnXOff";
    public const string Unavailable = "A port could not be opened. Close other programs that use it and try again.";
    public const string Unanswered = "No cutter answered. Check the cable and the power, then try all speeds.";
    public const string Chosen = "Found. Choose Use this port to keep these settings.";
    public const string IconProblem = "!";
    /// <summary>
    /// The text starts with a space, so whatever is placed before it needs no space of its own.
    /// </summary>
    public const string InUseWarn = " is held by another program";
    public const string InUseDetail = "Close the program that has the port open, then choose Find again.";
    /// <summary>
    /// This and the two messages after it end with a colon and a space, so text appended straight
    /// after them reads on naturally, as in "It answered: " followed by the reply.
    /// </summary>
    public const string HitNote = "It answered: ";
    public const string CheckFailed = "The check failed: ";
    public const string ScanFailed = "The search failed: ";
}

/// <summary>The self-test's report lines, file names and data.</summary>
public static class Loc
{
    /// <summary>
    /// The format uses the invariant culture, so decimals come out with a point on every machine.
    /// For example, f("T2", 12.34) gives "T2 background removed: 12.3% transparent". An unknown key
    /// fails in s before any formatting takes place.
    /// </summary>
    public static string f(string key, params object?[] args) => string.Format(CultureInfo.InvariantCulture, s(key), args);

    /// <summary>
    /// An unknown key throws KeyNotFoundException instead of echoing the key back. Several entries
    /// go through string.Format, so LicPayload and LicSeen double their literal braces; LicSeen
    /// writes its time with "O", the round-trip format. VersionJsonPre stops just where the sha256
    /// value begins and VersionJsonPost closes it, so a hex checksum placed between them completes
    /// the JSON. VersionJsonSame always names Updater.Current, the running version.
    /// </summary>
    public static string s(string key) => key switch
    {
        "SelfTestText" => "Arial",
        "Fmt1" => "0.0",
        "T9sep" => ", ",
        "Out1" => "selftest.{0}",
        "PreviewPng" => "selftest-preview.png",
        "Cut" => "Cut",
        "CutLayerName" => "Text",
        "KnifeLayerName" => "Knife",
        "J1" => "rotated 270",
        "J2" => "rotated 90, mirrored, boxed, blade, overcut",
        "J3" => "rotated 180, flipped, from the pen, boxed",
        "T1" => "T1 picture {0} x {1} px",
        "T2" => "T2 background removed: {0:0.0}% transparent",
        "T3" => "T3 layer {0} {1}: {2} shapes, {3} points, {4} holes",
        "T4" => "T4 quantize and trace: {0} ms",
        "T5" => "T5 text: {0} shapes, {1} holes",
        "T6" => "T6 outline 0 mm: {0} shapes",
        "T7" => "T7 outline 2 mm: {0} shapes, bounds {1} -> {2}",
        "T8" => "T8 joined outline 3 mm: {0} shapes, {1} holes",
        "T9" => "T9 cut by a drawn line: {0} shapes, widths {1}",
        "T10" => "T10 HPGL {0} chars:\n{1}",
        "T11" => "T11 PLT import: {0} layers, {1} shapes, {2:0.#} x {3:0.#} mm",
        "T12" => "T12 SVG import: {0} layers, {1} shapes, {2:0.#} x {3:0.#} mm",
        "T13" => "T13 project reloaded: {0} layers, {1} shapes, picture {2}",
        "T15" => "T15 blade: {0} points, pre-move {1:0.##},{2:0.##}, start {3:0.##},{4:0.##}, bounds {5:0.##},{6:0.##} - {7:0.##},{8:0.##}",
        "T16" => "T16 no blade: {0} points{1}",
        "T17" => "T17 ellipse: {0} points",
        "T18" => "T18 circle polygon {0} points, error {1:0.###}, longest {2:0.##}; curves {3} points, error {4:0.###}, longest {5:0.##}",
        "T20" => "T20 rotate {0}: {1:0.#},{2:0.#} - {3:0.#},{4:0.#} = {5:0.#} x {6:0.#}",
        "T26" => "T26 HPGL extent {0:0.##} x {1:0.##} mm",
        "T28" => "T28 weed box: {0} contours, {1:0.##} x {2:0.##} mm, least {3}, across {4:0.##} mm",
        "T29" => "T29 running {0}, update {1}",
        "T30" => "T30 downloaded {0} bytes",
        "T31Ex" => "T31 wrong checksum refused",
        "T31NoEx" => "T31 wrong checksum accepted",
        "T32" => "T32 same version: ",
        "UpdNone" => "none",
        "UpdHasAfterRestore" => "update found",
        "T33" => "T33 tiles: {0}",
        "T34" => "T34 remote jobs {0}: {1} of {2} rebuilt alike",
        "T35" => "T35 licence for {0}, feature {1}",
        "T36" => "T36 forged token: ",
        "T37" => "T37 machine id: ",
        "LicFail" => "refused",
        "LicPass" => "accepted",
        "LicStaffOk" => "stable",
        "LicStaffBad" => "unstable",
        "LicCase1" => "L1 a day later: {0}",
        "LicCase2" => "L2 other machine: {0}",
        "LicCase3" => "L3 fifteen days later: {0}",
        "LicCase4" => "L4 revoked before the check: {0}",
        "LicCase5" => "L5 a day before issue: {0}",
        "LicCase6" => "L6 clock behind the last check: {0}",
        "LicCase7" => "L7 five minutes before issue: {0}",
        "FakeFeedDir" => "feed",
        "PackageZip" => "setup.bin",
        "VersionJson" => "update.json",
        "VersionJsonPre" => "{\"version\":\"999.0.0\",\"notes\":\"self-test\",\"url\":\"setup.bin\",\"sha256\":\"",
        "VersionJsonPost" => "\"}",
        "VersionJsonOK" => "{\"version\":\"999.0.0\",\"url\":\"setup.bin\",\"sha256\":\"00\"}",
        "VersionJsonSame" => "{\"version\":\"" + Updater.Current + "\",\"url\":\"setup.bin\"}",
        "CfgSlug" => "selftest",
        "LicFile" => "selftest-licence.bin",
        "LicSep" => ".",
        "LicTestTPM" => "selftest-machine",
        "LicOtherPc" => "other-machine",
        "LicExpPrefix" => "\"",
        "LicExpNull" => "null",
        "LicExpDate" => "2027-01-12T00:00:00+00:00",
        "LicForgedPayload" => "{}",
        "LicFeature" => qu.By(),
        "LicEntropy" => qu.bO(),
        // {0} is the machine id and {1} the revocation time, quoted, or null for none.
        "LicPayload" => "{{\"" + qu.ec() + "\":1,\"" + qu.ed() + "\":\"selftest\",\"" + qu.eE() + "\":\"selftest@example.com\",\""
            + qu.ee() + "\":\"{0}\",\"" + qu.eF() + "\":[\"" + qu.By() + "\"],\"" + qu.eD() + "\":{1},\""
            + qu.ef() + "\":\"2027-01-10T00:00:00+00:00\",\"" + qu.eG() + "\":\"2027-01-24T00:00:00+00:00\"}}",
        // {0} is the token and {1} the last-check time.
        "LicSeen" => "{{\"" + qu.eE() + "\":\"selftest@example.com\",\"" + qu.eJ() + "\":\"selftest\",\"" + qu.ej() + "\":\"{0}\",\""
            + qu.eK() + "\":\"{1:O}\"}}",
        _ => throw new KeyNotFoundException(key),
    };
}
