/*
 * Each test builds a temp folder holding a game/csgo tree with its spcombinerules folder and two
 * QC files, and points XDG_CONFIG_HOME inside it, where .NET on Linux finds ApplicationData and so
 * the PlayerPrefs file. Run swaps console input and output, calls Main until the input runs out,
 * keeps all printed text and returns the last screen. Panel answers sit among the actions at the
 * point where a panel asks, since the panel stub reads the next input line. Dispose deletes the
 * folder.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

// One test for each task of the wizard, run through the start as a user would: actions and panel answers
// on standard input, the screen it prints and the files it writes read back. Console input is shared, so
// the tests stay in this one class, which xunit runs one test at a time.
public class WizardTests : IDisposable
{
    /// <summary>
    /// Random per instance; xunit builds a new instance for each test, so no test sees another's
    /// files or prefs.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    readonly string game;
    readonly string rules;
    /// <summary>
    /// All text of the latest Run, for checks on panel titles and earlier screens that the last
    /// screen no longer shows.
    /// </summary>
    string output;

    public WizardTests()
    {
        game = dir + "/game/csgo";
        rules = game + "/scripts/hammer/spcombinerules";
        Directory.CreateDirectory(rules);
        // Two levels above game, where the QC panel opens: game\..\..\content\csgo.
        Directory.CreateDirectory(dir + "/content/csgo");
        // a.qc gives a $modelname without .mdl and no $cdmaterials, while b.qc gives both; the
        // tests see each turned into models\props\NAME.mdl.
        File.WriteAllText(dir + "/content/csgo/a.qc", "$modelname \"props/a\"\n$surfaceprop \"wood\"\n");
        File.WriteAllText(dir + "/content/csgo/b.qc", "$modelname \"props/b.mdl\"\n$cdmaterials \"models/props/\"\n$surfaceprop \"metal\"\n");
        // Set before any Run, so a game path chosen in one Run is found by the next start within
        // the same test.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir + "/config");
    }

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// Backslash form, as the panel stub gives paths back.
    /// </summary>
    static string Win(string path)
    {
        return path.Replace('/', '\\');
    }

    // Starts the wizard, sends it these lines and returns the last screen it printed.
    string Run(params string[] input)
    {
        var writer = new StringWriter();
        // Once the joined lines are used up, ReadLine gives null and Main returns, so each Run is
        // one whole start and quit.
        Console.SetIn(new StringReader(string.Join("\n", input)));
        Console.SetOut(writer);
        Program.Main();
        output = writer.ToString();
        // The screen begins at its last -- line; Run() with no input thus returns the start
        // screen.
        return output.Substring(output.LastIndexOf("--\n"));
    }

    // The same, with the game path chosen and one rule added and selected first.
    string RunOnRule(params string[] input)
    {
        return Run(new[] { "click buttonBrowseGamePath", game, "click buttonAddRule", "select listviewRuleList 0" }.Concat(input).ToArray());
    }

    [Fact]
    public void StartHidesRulesUntilAGamePathAndShowsOneChosenBefore()
    {
        var screen = Run("click buttonAddRule");
        Assert.Contains("not on screen: buttonAddRule", output);
        Assert.DoesNotContain("visualElementRules", screen);

        Run("click buttonBrowseGamePath", game);
        // A start with no input shows the path chosen by the previous start.
        screen = Run();
        Assert.Contains("fieldGamePath: " + Win(game) + "\n", screen);
        Assert.Contains("listviewRuleList:", screen);
        Assert.DoesNotContain("visualElementRuleSettings", screen);
    }

    [Fact]
    public void GamePathKeepsOnlyAFolderEndingInCsgo()
    {
        var screen = Run("click buttonBrowseGamePath", dir + "/game");
        Assert.Contains("fieldGamePath: \n", screen);
        Assert.DoesNotContain("visualElementRules", screen);

        // A wrong folder and a cancelled panel after a good one leave the good path in place.
        screen = Run("click buttonBrowseGamePath", game, "click buttonBrowseGamePath", dir + "/other", "click buttonBrowseGamePath", "");
        Assert.Contains("fieldGamePath: " + Win(game) + "\n", screen);
        Assert.Contains("visualElementRules", screen);
    }

    [Fact]
    public void RulesAreAddedSelectedAndRemoved()
    {
        var screen = RunOnRule("click buttonAddRule", "select listviewRuleList 1");
        // Both rules share the name new_rule; the second is the selected one.
        Assert.Contains("  - new_rule\n  * new_rule\n", screen);
        Assert.Contains("fieldRuleName: new_rule\n", screen);
        Assert.Contains(@"labelQCPath: \spcwizard\\new_rule.qc", screen);

        screen = RunOnRule("click buttonAddRule", "select listviewRuleList 0 1", "click buttonRemoveRule");
        Assert.Contains("listviewRuleList:\nbuttonAddRule", screen);
        Assert.DoesNotContain("fieldRuleName", screen);
        Assert.DoesNotContain("visualElementRuleSettings", screen);
    }

    [Fact]
    public void RuleSettingsAreKeptOnTheRule()
    {
        // The space becomes an underscore, five is not a number so 5 stays, and -1 becomes 0;
        // going to the other rule and back shows the values were kept.
        var screen = RunOnRule("type fieldRuleName big box", "type fieldClusterSize 5", "type fieldClusterSize five",
            "type fieldDistance -1", "type fieldCDMaterials models/box", "type fieldSurfaceprop metal",
            "click buttonAddRule", "select listviewRuleList 1", "select listviewRuleList 0");
        Assert.Contains("  * big_box\n  - new_rule\n", screen);
        Assert.Contains("fieldClusterSize: 5\nfieldDistance: 0\nfieldCDMaterials: models/box\nfieldSurfaceprop: metal\n", screen);
        Assert.Contains(@"labelQCPath: \spcwizard\big_box.qc", screen);
    }

    [Fact]
    public void ModelsAreReadFromQCFiles()
    {
        // The first add answers with two files split by |, the second is cancelled; removing index
        // 0 leaves b.
        var screen = RunOnRule("click buttonAddModel", "a.qc|b.qc", "click buttonAddModel", "",
            "select listviewModels 0", "click buttonRemoveModel");
        Assert.Contains(@"Select a .qc file [" + Win(game) + @"\..\..\content\csgo]", output);
        Assert.Contains("listviewModels:\n  - models\\props\\a.mdl\n  - models\\props\\b.mdl\n", output);
        Assert.Contains("fieldCDMaterials: models\\props\\\nfieldSurfaceprop: wood\n", screen);
        Assert.Contains("listviewModels:\n  * models\\props\\b.mdl\nbuttonAddModel", screen);
    }

    [Fact]
    public void SkinsAreRowsOfMaterialNames()
    {
        // Two materials make one row with .vmt dropped; the cancelled add adds nothing, and row 1,
        // from x.vmt, is removed.
        var screen = RunOnRule("type fieldCDMaterials models\\props", "click buttonAddSkin", "crate.vmt|crate_dirty.vmt",
            "click buttonAddSkin", "", "click buttonAddSkin", "x.vmt", "select listviewSkins 1", "click buttonRemoveSkin");
        Assert.Contains("Select all materials for this skin [" + Win(game) + @"\materials\models\props]", output);
        Assert.Contains("listviewSkins:\n  - \"crate\" \"crate_dirty\"\nbuttonAddSkin", screen);
    }

    [Fact]
    public void SaveWritesTheRulesFileAndATemplatePerRule()
    {
        // A cancelled save panel writes neither the rules file nor the template folder.
        Run("click buttonBrowseGamePath", game, "click buttonAddRule", "click buttonSaveList", "");
        Assert.False(File.Exists(rules + "/spcombinerules.txt"));
        Assert.False(Directory.Exists(rules + "/spcwizard"));

        // The second rule's name is emptied, and it is expected to be saved as rule1.
        RunOnRule("type fieldRuleName box", "type fieldClusterSize 4", "click buttonAddModel", "b.qc",
            "click buttonAddSkin", "crate.vmt", "click buttonAddRule", "select listviewRuleList 1",
            "type fieldRuleName ", "click buttonSaveList", "spcombinerules.txt");
        var file = File.ReadAllText(rules + "/spcombinerules.txt");
        Assert.Contains("    \"box\"\n    {\n        \"qc_template_path\"    \"scripts\\hammer\\spcombinerules\\spcwizard\\box.qc\"\n" +
            "        \"cluster_limit\"    \"4\"\n        \"distance_limit\"    \"0\"\n        \"peers\"\n        {\n" +
            "            \"models/props/b.mdl\"    \"\"\n        }\n    }\n", file);
        Assert.Contains("    \"rule1\"\n", file);
        Assert.Equal("$cdmaterials \"models\\props\\\"\n\n$surfaceprop \"metal\"\n\n$staticprop\n\n$texturegroup skinfamilies\n{\n\t\t{ \"crate\" }\n}\n",
            File.ReadAllText(rules + "/spcwizard/box.qc"));
    }

    [Fact]
    public void LoadReadsRulesAndTheirTemplates()
    {
        Directory.CreateDirectory(rules + "/props");
        // Written by hand with tabs, a // comment line and forward slashes, unlike the saved form.
        File.WriteAllText(rules + "/spcombinerules.txt", "\"combine rules\"\n{\n// crates\n\t\"crates\"\n\t{\n" +
            "\t\t\"qc_template_path\"\t\"scripts/hammer/spcombinerules/props/crates.qc\"\n\t\t\"cluster_limit\"\t\"3\"\n" +
            "\t\t\"distance_limit\"\t\"500\"\n\t\t\"peers\"\n\t\t{\n\t\t\t\"models/props/crate.mdl\"\t\"\"\n\t\t}\n\t}\n}\n");
        File.WriteAllText(rules + "/props/crates.qc", "$cdmaterials \"models/props/\"\n$surfaceprop \"wood\"\n$staticprop\n" +
            "$texturegroup \"skins\"\n{\n\t{ \"crate\" }\n\t{ \"crate_dirty\" }\n}\n");

        // The first load is cancelled; the second replaces the rule added before it.
        var screen = Run("click buttonBrowseGamePath", game, "click buttonAddRule", "click buttonLoadList", "",
            "click buttonLoadList", "spcombinerules.txt");
        Assert.Contains("listviewRuleList:\n  * crates\nbuttonAddRule", screen);
        Assert.Contains("fieldClusterSize: 3\nfieldDistance: 500\nfieldCDMaterials: models\\props\\\nfieldSurfaceprop: wood\n" +
            "labelQCPath: \\props\\crates.qc\nlistviewModels:\n  - models\\props\\crate.mdl\n", screen);
        Assert.Contains("listviewSkins:\n  - \"crate\"\n  - \"crate_dirty\"\nbuttonAddSkin", screen);
    }

    [Fact]
    public void ASavedRulesFileLoadsBackAsItWasSaved()
    {
        var saveAndLoad = new[] { "click buttonSaveList", "spcombinerules.txt", "click buttonLoadList", "spcombinerules.txt" };
        // Two save and load rounds, then a rename: the template path follows the new name and the
        // skin survives.
        var screen = RunOnRule(new[] { "type fieldRuleName box", "click buttonAddSkin", "crate.vmt" }
            .Concat(saveAndLoad).Concat(saveAndLoad).Concat(new[] { "type fieldRuleName crate" }).ToArray());
        Assert.Contains(@"labelQCPath: \spcwizard\crate.qc", screen);
        Assert.Contains("listviewSkins:\n  - \"crate\"\nbuttonAddSkin", screen);
    }
}
