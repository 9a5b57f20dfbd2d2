/*
 * Turns the process argument array into an immutable LaunchOptions record. Parse walks the array
 * once and matches each element exactly against switch names from StringTable. A value switch
 * pulls the following element through the local Next function, which moves the shared index
 * forward, while a flag switch just sets a local bool. After the walk, cross-checks reject a dev
 * URL that is not absolute http or https, and any self-test switch whose required output, shot or
 * FiveM folder is absent, throwing ArgumentException at the first failure. Only when every check
 * passes are the locals passed by position to the record constructor.
 */
using System;
using System.IO;
using Strings;

namespace App;

/// <summary>Command-line options: the folders the window works with, a dev URL, and the self-test switches.</summary>
internal sealed record LaunchOptions(
    string? UiFolder,
    string? DevUrl,
    string? KeyFolder,
    string? SelftestOut,
    string? ShotOut = null,
    string? CodeWalkerFolder = null,
    string? GameFolder = null,
    bool SelftestInstall = false,
    string? FiveMFolder = null,
    bool SelftestSwitch = false,
    bool SelftestMlo = false,
    bool SelftestClothpaint = false,
    bool SelftestClothpaintPresets = false,
    bool SelftestClothpaintWire = false,
    bool SelftestClothpaintNormal = false,
    bool SelftestClothpaintBrush2d = false,
    bool SelftestClothpaintBrush3d = false,
    bool SelftestClothpaintFill = false,
    bool SelftestClothpaintDecal = false,
    bool SelftestClothpaintGizmo = false,
    bool SelftestClothpaintColor = false,
    bool SelftestClothpaintParts = false,
    bool SelftestClothpaintExport = false,
    bool Check = false,
    bool SelftestPacks = false,
    bool SelftestCancel = false,
    bool SelftestTiming = false,
    bool SelftestRemove = false,
    bool SelftestQueue = false)
{
    /// <summary>Parses the switches; an unknown switch, a missing value or an incomplete self-test setup throws.</summary>
    public static LaunchOptions Parse(string[] args)
    {
        // These locals mirror the record parameters so the loop can set them in any order, and
        // anything never named on the command line stays null or false. A repeated value switch
        // overwrites the earlier value, so the last one wins, and a repeated flag has no further
        // effect.
        string? uiFolder = null;
        string? devUrl = null;
        string? keyFolder = null;
        string? selftestOut = null;
        string? shotOut = null;
        string? codeWalkerFolder = null;
        string? gameFolder = null;
        string? fiveMFolder = null;
        bool selftestInstall = false;
        bool selftestPacks = false;
        bool selftestCancel = false;
        bool selftestTiming = false;
        bool selftestRemove = false;
        bool selftestQueue = false;
        bool selftestSwitch = false;
        bool selftestMlo = false;
        bool clothpaint = false;
        bool clothpaintPresets = false;
        bool clothpaintWire = false;
        bool clothpaintNormal = false;
        bool clothpaintBrush2d = false;
        bool clothpaintBrush3d = false;
        bool clothpaintFill = false;
        bool clothpaintDecal = false;
        bool clothpaintGizmo = false;
        bool clothpaintColor = false;
        bool clothpaintParts = false;
        bool clothpaintExport = false;

        // i is shared with Next, which advances it past a consumed value, and the loop's own
        // increment then moves on to the next switch. For {a, x, b} where a takes a value: at i=0,
        // Next returns x and leaves i=1, the increment makes i=2, and b is read as a switch.
        int i = 0;
        while (i < args.Length)
        {
            // SelftestOut and ShotOut are made absolute with Path.GetFullPath, resolved against
            // the working directory at parse time. The other folders and the dev URL are stored
            // exactly as typed.
            string arg = args[i];
            // Matching uses string ==, so it is ordinal and case-sensitive, and a value must be a
            // separate element. A switch joined to its value in one element matches nothing, falls
            // to the final else and throws with that element appended to the message.
            if (arg == StringTable.GetString219()) uiFolder = Next();
            else if (arg == StringTable.GetString220()) devUrl = Next();
            else if (arg == StringTable.GetString221()) gameFolder = Next();
            else if (arg == StringTable.GetString222()) keyFolder = Next();
            else if (arg == StringTable.GetString223()) shotOut = Path.GetFullPath(Next());
            else if (arg == StringTable.GetString224()) codeWalkerFolder = Next();
            else if (arg == StringTable.GetString225()) selftestOut = Path.GetFullPath(Next());
            else if (arg == StringTable.GetString226()) selftestInstall = true;
            else if (arg == StringTable.GetString227()) fiveMFolder = Next();
            else if (arg == StringTable.GetString228()) selftestSwitch = true;
            else if (arg == StringTable.GetString229()) selftestCancel = true;
            else if (arg == StringTable.GetString230()) selftestTiming = true;
            else if (arg == StringTable.GetString231()) selftestRemove = true;
            else if (arg == StringTable.GetString232()) selftestPacks = true;
            else if (arg == StringTable.GetString233()) selftestQueue = true;
            else if (arg == StringTable.GetString234()) selftestMlo = true;
            else if (arg == StringTable.GetString235()) clothpaint = true;
            else if (arg == StringTable.GetString236()) clothpaintPresets = true;
            else if (arg == StringTable.GetString237()) clothpaintBrush2d = true;
            else if (arg == StringTable.GetString238()) clothpaintBrush3d = true;
            else if (arg == StringTable.GetString239()) clothpaintWire = true;
            else if (arg == StringTable.GetString240()) clothpaintFill = true;
            else if (arg == StringTable.GetString241()) clothpaintNormal = true;
            else if (arg == StringTable.GetString242()) clothpaintExport = true;
            else if (arg == StringTable.GetString243()) clothpaintDecal = true;
            else if (arg == StringTable.GetString244()) clothpaintGizmo = true;
            else if (arg == StringTable.GetString245()) clothpaintColor = true;
            else if (arg == StringTable.GetString246()) clothpaintParts = true;
            else throw new ArgumentException(StringTable.GetString247() + args[i]);
            // This is reached only after a match. It steps over the switch itself, or over its
            // value when Next has already advanced i.
            i++;
        }

        // Only absolute http or https URIs pass, so a bare host with a port (read as a scheme) or a
        // relative path is rejected here rather than at navigation.
        if (devUrl != null && !(Uri.TryCreate(devUrl, UriKind.Absolute, out var dev) && (dev.Scheme == Uri.UriSchemeHttp || dev.Scheme == Uri.UriSchemeHttps)))
            throw new ArgumentException(StringTable.GetString248());
        // The dependency checks run in a fixed order and the first failing one throws, so a
        // command line with several problems reports only the earliest. A screenshot path is
        // refused unless a self-test output path is also given.
        if (shotOut != null && selftestOut == null)
            throw new ArgumentException(StringTable.GetString249());
        // The install, packs and MLO self-tests need only the output path.
        if (selftestInstall && selftestOut == null)
            throw new ArgumentException(StringTable.GetString250());
        // The switch, cancel, timing, remove and queue self-tests need the FiveM folder as well as
        // the output path.
        if (selftestSwitch && (selftestOut == null || fiveMFolder == null))
            throw new ArgumentException(StringTable.GetString251());
        if (selftestPacks && selftestOut == null)
            throw new ArgumentException(StringTable.GetString252());
        if (selftestCancel && (selftestOut == null || fiveMFolder == null))
            throw new ArgumentException(StringTable.GetString253());
        if (selftestTiming && (selftestOut == null || fiveMFolder == null))
            throw new ArgumentException(StringTable.GetString254());
        if (selftestRemove && (selftestOut == null || fiveMFolder == null))
            throw new ArgumentException(StringTable.GetString255());
        if (selftestQueue && (selftestOut == null || fiveMFolder == null))
            throw new ArgumentException(StringTable.GetString256());
        if (selftestMlo && selftestOut == null)
            throw new ArgumentException(StringTable.GetString257());
        // Each cloth-paint variant needs both the output path and a screenshot path. The variants
        // are checked independently, so enabling several of them still needs the two values only
        // once.
        if (clothpaint && (selftestOut == null || shotOut == null))
            throw new ArgumentException(StringTable.GetString258());
        if (clothpaintPresets && (selftestOut == null || shotOut == null))
            throw new ArgumentException(StringTable.GetString259());
        if (clothpaintWire && (selftestOut == null || shotOut == null))
            throw new ArgumentException(StringTable.GetString260());
        if (clothpaintNormal && (selftestOut == null || shotOut == null))
            throw new ArgumentException(StringTable.GetString261());
        if (clothpaintBrush2d && (selftestOut == null || shotOut == null))
            throw new ArgumentException(StringTable.GetString262());
        if (clothpaintBrush3d && (selftestOut == null || shotOut == null))
            throw new ArgumentException(StringTable.GetString263());
        if (clothpaintFill && (selftestOut == null || shotOut == null))
            throw new ArgumentException(StringTable.GetString264());
        if (clothpaintDecal && (selftestOut == null || shotOut == null))
            throw new ArgumentException(StringTable.GetString265());
        if (clothpaintExport && (selftestOut == null || shotOut == null))
            throw new ArgumentException(StringTable.GetString266());
        if (clothpaintGizmo && (selftestOut == null || shotOut == null))
            throw new ArgumentException(StringTable.GetString267());
        if (clothpaintColor && (selftestOut == null || shotOut == null))
            throw new ArgumentException(StringTable.GetString268());
        if (clothpaintParts && (selftestOut == null || shotOut == null))
            throw new ArgumentException(StringTable.GetString269());

        // Arguments are positional and many adjacent ones are bools, so any reordering of the
        // record's parameters must be mirrored here, or flags compile fine but land in the wrong
        // property. The literal false fills the Check position.
        return new LaunchOptions(
            uiFolder, devUrl, keyFolder, selftestOut, shotOut, codeWalkerFolder, gameFolder,
            selftestInstall, fiveMFolder, selftestSwitch, selftestMlo,
            clothpaint, clothpaintPresets, clothpaintWire, clothpaintNormal,
            clothpaintBrush2d, clothpaintBrush3d, clothpaintFill, clothpaintDecal,
            clothpaintGizmo, clothpaintColor, clothpaintParts, clothpaintExport,
            false, selftestPacks, selftestCancel, selftestTiming, selftestRemove, selftestQueue);

        // Returns the element after the current switch and advances the captured i onto it. Any
        // next element is taken, even one that looks like another switch.
        string Next()
        {
            // A value switch in last position has nothing to read. The exception message begins
            // with that switch.
            if (i + 1 >= args.Length)
                throw new ArgumentException(args[i] + StringTable.GetString300());
            i++;
            return args[i];
        }
    }
}
