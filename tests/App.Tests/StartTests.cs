using System.Security.Cryptography;
using Forge.Engine.Cloud;
using Strings;

namespace App.Tests;

public class StartTests
{
    static readonly string Out = StringTable.GetString225(), Shot = StringTable.GetString223(), FiveM = StringTable.GetString227();

    /// <summary>
    /// Returns the ArgumentException's message; the test fails if Parse does not throw.
    /// </summary>
    static string Message(params string[] args) => Assert.Throws<ArgumentException>(() => LaunchOptions.Parse(args)).Message;

    [Fact]
    public void Valued_switches_land_in_their_members_in_any_order()
    {
        // The last pair gives the switch whose value lands in UiFolder another switch's text as
        // its value. It is taken as a value, not as a switch.
        var o = LaunchOptions.Parse([
            Shot, "shot.png", StringTable.GetString224(), "cw", FiveM, "fivem", StringTable.GetString222(), "keys",
            StringTable.GetString221(), "game", Out, "out/result.json", StringTable.GetString220(), "http://localhost:5173/",
            StringTable.GetString219(), StringTable.GetString220()]);
        // Output paths come back full; every other value is kept as given.
        Assert.Equal(
            (StringTable.GetString220(), "http://localhost:5173/", "keys", Path.GetFullPath("out/result.json"), Path.GetFullPath("shot.png"), "cw", "game", "fivem"),
            (o.UiFolder, o.DevUrl, o.KeyFolder, o.SelftestOut, o.ShotOut, o.CodeWalkerFolder, o.GameFolder, o.FiveMFolder));
        // No arguments give four nulls and every flag false.
        Assert.Equal(new LaunchOptions(null, null, null, null), LaunchOptions.Parse([]));
    }

    [Fact]
    public void Each_flag_sets_its_own_member_and_never_check()
    {
        // The record's flags are all bool, so a slot given in the wrong place shows up only here.
        var members = new Dictionary<string, string>
        {
            [StringTable.GetString226()] = "SelftestInstall",
            [StringTable.GetString228()] = "SelftestSwitch",
            [StringTable.GetString229()] = "SelftestCancel",
            [StringTable.GetString230()] = "SelftestTiming",
            [StringTable.GetString231()] = "SelftestRemove",
            [StringTable.GetString232()] = "SelftestPacks",
            [StringTable.GetString233()] = "SelftestQueue",
            [StringTable.GetString234()] = "SelftestMlo",
            [StringTable.GetString235()] = "SelftestClothpaint",
            [StringTable.GetString236()] = "SelftestClothpaintPresets",
            [StringTable.GetString237()] = "SelftestClothpaintBrush2d",
            [StringTable.GetString238()] = "SelftestClothpaintBrush3d",
            [StringTable.GetString239()] = "SelftestClothpaintWire",
            [StringTable.GetString240()] = "SelftestClothpaintFill",
            [StringTable.GetString241()] = "SelftestClothpaintNormal",
            [StringTable.GetString242()] = "SelftestClothpaintExport",
            [StringTable.GetString243()] = "SelftestClothpaintDecal",
            [StringTable.GetString244()] = "SelftestClothpaintGizmo",
            [StringTable.GetString245()] = "SelftestClothpaintColor",
            [StringTable.GetString246()] = "SelftestClothpaintParts",
        };
        // Each flag is given with all three outputs, so the only refusal left would be the flag
        // itself.
        foreach (var (flag, member) in members)
        {
            // The flag comes before the outputs it needs.
            var o = LaunchOptions.Parse([flag, Out, "out.json", Shot, "shot.png", FiveM, "fivem"]);
            // Exactly one bool property must be true, and it must be the flag's own member.
            var set = typeof(LaunchOptions).GetProperties()
                .Where(p => p.PropertyType == typeof(bool) && (bool)p.GetValue(o)!).Select(p => p.Name);
            Assert.Equal([member], set);
        }
    }

    [Fact]
    public void Parse_refuses_what_it_cannot_start_with()
    {
        // An unknown switch is named after the message prefix.
        Assert.Equal(StringTable.GetString247() + "--nope", Message("--nope"));
        // A switch with no value left after it is named in the message.
        Assert.Equal(StringTable.GetString219() + StringTable.GetString300(), Message(StringTable.GetString226(), StringTable.GetString219()));
        // A flag without its outputs is refused. Each flag checks for the outputs it needs, so the
        // messages differ.
        Assert.Equal(StringTable.GetString250(), Message(StringTable.GetString226()));
        Assert.Equal(StringTable.GetString251(), Message(StringTable.GetString228(), Out, "out.json"));
        Assert.Equal(StringTable.GetString258(), Message(StringTable.GetString235(), Out, "out.json"));
        // A screenshot path without a flag is refused.
        Assert.Equal(StringTable.GetString249(), Message(Shot, "shot.png"));
        Assert.Equal(StringTable.GetString248(), Message(StringTable.GetString220(), "pages/index.html"));
        // "localhost:5173" parses as a URI with the scheme "localhost", so an absolute URI alone
        // is not enough for the dev URL.
        Assert.Equal(StringTable.GetString248(), Message(StringTable.GetString220(), "localhost:5173"));
    }

    [Fact]
    public void The_ui_check_holds_the_files_to_the_set_they_came_in()
    {
        var options = new LaunchOptions("ui", "http://localhost:5173/", "keys", null);
        // With no list, as when no set is packaged, every file passes and the overrides stay.
        Assert.True(IntegrityChecker.VerifyFile("any.js", [1]));
        Assert.Same(options, IntegrityChecker.ClearDevOverrides(options));

        // The stand-in table's search pattern is its token, so the files on disk carry that name.
        string name = StringTable.GetString346(), changed = Path.Combine("CSS", name);
        byte[] css = "body{}"u8.ToArray(), page = "<html></html>"u8.ToArray();
        IntegrityChecker.LoadUiManifest(new UiSet(1, null, new HashSet<string>(),
            [new UiFile("css/" + name, Sha(css), css.Length), new UiFile(name, Sha(page), page.Length)]));
        // Listed paths match ignoring case and separator, and the bytes must hash to the listed
        // value.
        Assert.True(IntegrityChecker.VerifyFile("CSS\\" + name.ToUpperInvariant(), css));
        // A listed name with the wrong contents fails, and so does a file that is not listed.
        Assert.False(IntegrityChecker.VerifyFile("css/" + name, page));
        Assert.False(IntegrityChecker.VerifyFile("other.js", css));

        var root = Setup.Folder();
        Directory.CreateDirectory(Path.Combine(root, "CSS"));
        File.WriteAllBytes(Path.Combine(root, changed), page);
        // Paths come back as they sit under the root. A listed file that is missing counts as
        // modified, so the page is reported once the CSS matches.
        Assert.Equal(changed, IntegrityChecker.FindModifiedFile(root));
        File.WriteAllBytes(Path.Combine(root, changed), css);
        Assert.Equal(name, IntegrityChecker.FindModifiedFile(root));
        File.WriteAllBytes(Path.Combine(root, name), page);
        Assert.Null(IntegrityChecker.FindModifiedFile(root));

        Environment.SetEnvironmentVariable(StringTable.GetString347(), "elsewhere");
        // Clearing drops both the UI folder and the dev URL, and removes the variable from the
        // process.
        Assert.Equal(options with { UiFolder = null, DevUrl = null }, IntegrityChecker.ClearDevOverrides(options));
        Assert.Null(Environment.GetEnvironmentVariable(StringTable.GetString347()));
    }

    /// <summary>
    /// Lower-case hex, as the manifest entries hold it.
    /// </summary>
    static string Sha(byte[] b) => Convert.ToHexString(SHA256.HashData(b)).ToLowerInvariant();
}
