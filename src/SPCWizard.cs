/*
 * Edits a set of combine rules through a UI Toolkit form and saves them to disk as a rules text
 * file under the game folder plus one QC template per rule. OnEnable looks up the UI elements by
 * name, binds three list views to ruleList, modelList and skinList, and connects buttons and
 * text-field change events to the handlers below. ruleList holds the data, while modelList and
 * skinList are display copies of the selected rule's peers and skins that UpdateRuleUI rebuilds
 * after each edit. Nearly every handler reads ruleList at listviewRuleList.selectedIndex, so it
 * needs a rule to be selected, which is why the settings stay hidden until one is. Loading runs
 * ReadRulesFile and then PopulateQCData for each rule, and saving runs WriteRuleFile and then
 * GenerateQCs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;
using SFB;

public class SPCWizard : MonoBehaviour
{
    /// <summary>
    /// Used only as the starting folder of the picker in GetGamePath; the rest of the code uses the
    /// path the user chooses.
    /// </summary>
    string defaultGamePath = @"C:\Program Files (x86)\Steam\steamapps\common\Counter-Strike Global Offensive\csgo";
    /// <summary>
    /// Appended to the game path to reach the folder that holds the rules file and, below it, the
    /// templates; Substring(1) drops its leading backslash wherever a path relative to the game
    /// folder is needed.
    /// </summary>
    string spcPath = @"\scripts\hammer\spcombinerules";
    /// <summary>
    /// Folder prefix of qcpath for rules made by AddRule; UpdateRuleName renames the template only
    /// when qcpath starts with this, so a loaded rule whose template lives elsewhere keeps its
    /// path.
    /// </summary>
    string qcFolder = @"\spcwizard";

    /// <summary>
    /// modelList and skinList are only views, and editing them changes no rule, so handlers edit
    /// rule.peers or rule.skins and then call UpdateRuleUI to copy them again.
    /// </summary>
    List<Rule> ruleList = new List<Rule>();
    List<string> modelList = new List<string>();
    List<string> skinList = new List<string>();
    /// <summary>
    /// Starting folder for the QC picker; it is set to ContentPath whenever the game path is set,
    /// and then to the folder of the last picked file.
    /// </summary>
    string lastModelQCDir;

    VisualElement visualElementRuleSettings;
    VisualElement visualElementRules;

    Button buttonBrowseGamePath;
    Button buttonAddRule;
    Button buttonRemoveRule;
    Button buttonSaveList;
    Button buttonLoadList;
    Button buttonAddModel;
    Button buttonRemoveModel;
    Button buttonAddSkin;
    Button buttonRemoveSkin;

    ListView listviewRuleList;
    ListView listviewModels;
    ListView listviewSkins;

    TextField fieldGamePath;
    TextField fieldRuleName;
    TextField fieldClusterSize;
    TextField fieldDistance;
    TextField fieldCDMaterials;
    TextField fieldSurfaceprop;
    Label labelQCPath;

    void OnEnable()
    {
        var rootUIE = GetComponent<UIDocument>().rootVisualElement;

        //Rule settings
        visualElementRuleSettings = rootUIE.Q<VisualElement>("visualElementRuleSettings");
        visualElementRules = rootUIE.Q<VisualElement>("visualElementRules");

        buttonBrowseGamePath = rootUIE.Q<Button>("buttonBrowseGamePath");
        buttonAddRule = rootUIE.Q<Button>("buttonAddRule");
        buttonRemoveRule = rootUIE.Q<Button>("buttonRemoveRule");
        buttonSaveList = rootUIE.Q<Button>("buttonSaveList");
        buttonLoadList = rootUIE.Q<Button>("buttonLoadList");
        buttonAddModel = rootUIE.Q<Button>("buttonAddModel");
        buttonRemoveModel = rootUIE.Q<Button>("buttonRemoveModel");
        buttonAddSkin = rootUIE.Q<Button>("buttonAddSkin");
        buttonRemoveSkin = rootUIE.Q<Button>("buttonRemoveSkin");

        listviewRuleList = rootUIE.Q<ListView>("listviewRuleList");
        listviewModels = rootUIE.Q<ListView>("listviewModels");
        listviewSkins = rootUIE.Q<ListView>("listviewSkins");

        fieldGamePath = rootUIE.Q<TextField>("fieldGamePath");
        fieldRuleName = rootUIE.Q<TextField>("fieldRuleName");
        fieldClusterSize = rootUIE.Q<TextField>("fieldClusterSize");
        fieldDistance = rootUIE.Q<TextField>("fieldDistance");
        fieldCDMaterials = rootUIE.Q<TextField>("fieldCDMaterials");
        fieldSurfaceprop = rootUIE.Q<TextField>("fieldSurfaceprop");
        labelQCPath = rootUIE.Q<Label>("labelQCPath");

        // makeItem builds Labels, so the cast holds; i indexes ruleList, so the view must be
        // refreshed after any add, remove or rename to stay in step.
        Action<VisualElement, int> bindRuleItem = (e, i) => (e as Label).text = ruleList[i].name;
        listviewRuleList.bindItem = bindRuleItem;
        listviewRuleList.makeItem = makeItem;
        listviewRuleList.itemsSource = ruleList;
        // An empty selection hides the rule settings; a non-empty one shows them and fills them
        // from the selected rule.
        listviewRuleList.onSelectionChanged += OnSelectionChangedRuleList;

        Action<VisualElement, int> bindModelItem = (e, i) => (e as Label).text = modelList[i];
        listviewModels.bindItem = bindModelItem;
        listviewModels.makeItem = makeItem;
        listviewModels.itemsSource = modelList;
        
        Action<VisualElement, int> bindSkinItem = (e, i) => (e as Label).text = skinList[i];
        listviewSkins.bindItem = bindSkinItem;
        listviewSkins.makeItem = makeItem;
        listviewSkins.itemsSource = skinList;
        
        buttonBrowseGamePath.RegisterCallback<ClickEvent>(ev => GetGamePath());
        buttonAddRule.RegisterCallback<ClickEvent>(ev => AddRule());
        buttonRemoveRule.RegisterCallback<ClickEvent>(ev => RemoveRule());
        buttonAddModel.RegisterCallback<ClickEvent>(ev => AddModel());
        buttonRemoveModel.RegisterCallback<ClickEvent>(ev => RemoveModel());
        buttonAddSkin.RegisterCallback<ClickEvent>(ev => AddSkin());
        buttonRemoveSkin.RegisterCallback<ClickEvent>(ev => RemoveSkin());
        buttonLoadList.RegisterCallback<ClickEvent>(ev => LoadRuleFile());
        // The rules file is saved first, then a template is written for each rule; a cancelled
        // save writes neither.
        buttonSaveList.RegisterCallback<ClickEvent>(ev => WriteRuleFile());

        // Setting one of these fields from code, as UpdateRuleUI does, can raise its change event
        // again; the handler then just writes the same value back into the rule.
        fieldRuleName.RegisterCallback<ChangeEvent<string>>(ev => UpdateRuleName());
        fieldClusterSize.RegisterCallback<ChangeEvent<string>>(ev => UpdateClusterSize());
        fieldDistance.RegisterCallback<ChangeEvent<string>>(ev => UpdateDistance());
        fieldCDMaterials.RegisterCallback<ChangeEvent<string>>(ev => UpdateCDMaterials());
        fieldSurfaceprop.RegisterCallback<ChangeEvent<string>>(ev => UpdateSurfaceProp());

        // The settings stay hidden until a rule is selected, and the whole rules area stays hidden
        // until a game path is known, either from PlayerPrefs below or from GetGamePath.
        HideRule();
        visualElementRules.visible = false;

        // GetGamePath writes this key, so a path chosen in an earlier session is restored without
        // opening the picker.
        if (PlayerPrefs.HasKey("gamePath"))
        {
            fieldGamePath.value = PlayerPrefs.GetString("gamePath");
            visualElementRules.visible = true;

            lastModelQCDir = ContentPath();
        }
    }

    /// <summary>
    /// Shared item factory for all three list views; every colour channel, alpha included, is
    /// 100/255, about 0.39, which gives a translucent grey.
    /// </summary>
    VisualElement makeItem()
    {
        var label = new Label();
        label.style.fontSize = 20;
        label.style.color = new Color(100 / 255f, 100 / 255f, 100 / 255f, 100 / 255f);
        return label;
    }

    /// <summary>
    /// A pick is accepted only when exactly one folder was chosen and it ends in csgo; otherwise
    /// the field keeps its previous value, and the rules area is still shown if that value is not
    /// empty.
    /// </summary>
    void GetGamePath()
    {
        var paths = StandaloneFileBrowser.OpenFolderPanel("Select your /csgo folder", defaultGamePath, false);

        if (paths.Count() == 1 && paths[0].EndsWith("csgo"))
        {
            fieldGamePath.value = paths[0];
            PlayerPrefs.SetString("gamePath", paths[0]);
        }

        if (fieldGamePath.value != "")
        {
            visualElementRules.visible = true;
        }

        lastModelQCDir = ContentPath();
    }

    /// <summary>
    /// Returns the empty string when no file, or more than one, comes back, and LoadRuleFile treats
    /// that as a cancel.
    /// </summary>
    string GetRulesFilePath()
    {
        var extensions = new[] { new ExtensionFilter(".txt file", "txt") };

        var paths = StandaloneFileBrowser.OpenFilePanel("Select a SPCRules file", fieldGamePath.value + spcPath, extensions, false);

        if (paths.Count() == 1)
        {
            return paths[0];
        }

        return "";
    }

    /// <summary>
    /// Several files may be picked; the next picker opens at the first file's path plus "\..\",
    /// which resolves to that file's folder, e.g. D:\c\props\box.qc\..\ is D:\c\props.
    /// </summary>
    string[] GetModelQCPaths()
    {
        var extensions = new[] { new ExtensionFilter(".qc file", "qc") };

        var paths = StandaloneFileBrowser.OpenFilePanel("Select a .qc file", lastModelQCDir, extensions, true);

        if (paths.Count() > 0)
        {
            lastModelQCDir = paths[0] + "\\..\\";
        }

        return paths;
    }

    /// <summary>
    /// Opens in materials\ plus the rule's cdmaterials under the game folder, which works because
    /// ReadQC turns the slashes in cdmaterials into backslashes.
    /// </summary>
    string[] GetSkinPaths(string cdmatAbs)
    {
        var extensions = new[] { new ExtensionFilter("Valve Material Type", "vmt") };

        return StandaloneFileBrowser.OpenFilePanel("Select all materials for this skin", cdmatAbs, extensions, true);
    }

    /// <summary>
    /// WriteRuleFile treats an empty result as a cancelled save.
    /// </summary>
    string GetSavePath()
    {
        string defaultPath = fieldGamePath.value + spcPath;

        var extensions = new[] { new ExtensionFilter("Text", "txt") };

        return StandaloneFileBrowser.SaveFilePanel("Save SPCRule file", defaultPath, "spcombinerules.txt", extensions);
    }

    /// <summary>
    /// Goes up two folders from the game folder and then into content\csgo; for D:\g\x\csgo the
    /// result resolves to D:\g\content\csgo.
    /// </summary>
    string ContentPath()
    {
        return fieldGamePath.value + @"\..\..\content\csgo";
    }

    /// <summary>
    /// The path is relative to the rules folder and starts with a backslash so it can be appended
    /// directly; QCPath("crates") gives \spcwizard\crates.qc.
    /// </summary>
    string QCPath(string ruleName)
    {
        return qcFolder + @"\" + ruleName + ".qc";
    }

    void OnSelectionChangedRuleList(List<object> selection)
    {
        if (selection.Count > 0)
        {
            UnhideRule();
            UpdateRuleUI();
        }
        else
        {
            HideRule();
        }
    }

    /// <summary>
    /// All files picked in one dialog make a single skin row: each file name, without its folder
    /// and with ".vmt" removed, is quoted and joined by spaces, so crate_a.vmt and crate_b.vmt give
    /// "crate_a" "crate_b". A closed dialog adds nothing.
    /// </summary>
    void AddSkin()
    {
        var rule = ruleList[listviewRuleList.selectedIndex];

        var cdmatAbs = fieldGamePath.value + @"\materials\" + rule.cdmaterials;

        var skins = GetSkinPaths(cdmatAbs);

        if (skins.Count() == 0)
        {
            return;
        }

        string skin = "";

        foreach (var s in skins)
        {
            var noVMT = s.Substring(s.LastIndexOf(@"\") + 1).Replace(".vmt", "");
            skin += " \"" + noVMT + "\"";
        }

        rule.skins.Add(skin.Trim());

        UpdateRuleUI();
    }

    /// <summary>
    /// Indices are removed from highest to lowest so that each removal leaves the lower, still
    /// pending indices valid; with rows 1 and 3 selected, row 3 goes first.
    /// </summary>
    void RemoveSkin()
    {
        var rule = ruleList[listviewRuleList.selectedIndex];

        foreach (var i in listviewSkins.selectedIndices.OrderByDescending(x => x))
        {
            rule.skins.RemoveAt(i);
        }

        UpdateRuleUI();
    }

    /// <summary>
    /// Each picked QC adds its model path to peers; cdmaterials and surfaceprop are copied from a
    /// model only while the rule's own value is the empty string, so a value already set by the
    /// field or by an earlier model is kept.
    /// </summary>
    void AddModel()
    {
        Rule rule = ruleList[listviewRuleList.selectedIndex];
        var qcPaths = GetModelQCPaths();

        //return early if user closes window
        if(qcPaths.Count() == 0)
        {
            return;
        }

        foreach (var qcPath in qcPaths)
        {
            var model = ReadQC(qcPath);
            rule.peers.Add(model.name);

            if (rule.cdmaterials.Equals(""))
            {
                rule.cdmaterials = model.cdmaterials;
            }
            if (rule.surfaceprop.Equals(""))
            {
                rule.surfaceprop = model.surfaceprop;
            }
        }

        UpdateRuleUI();
    }

    void RemoveModel()
    {
        var rule = ruleList[listviewRuleList.selectedIndex];

        foreach (var i in listviewModels.selectedIndices.OrderByDescending(x => x))
        {
            rule.peers.RemoveAt(i);
        }

        UpdateRuleUI();

        return;
    }

    /// <summary>
    /// Spaces become underscores, so "big crates" is stored as big_crates and, for a template under
    /// qcFolder, qcpath becomes \spcwizard\big_crates.qc; UpdateRuleUI then writes the underscored
    /// name back into the field.
    /// </summary>
    void UpdateRuleName()
    {
        var rule = ruleList[listviewRuleList.selectedIndex];

        rule.name = fieldRuleName.value.Replace(" ", "_");

        if (rule.qcpath.StartsWith(qcFolder))
        {
            rule.qcpath = QCPath(rule.name);
        }

        listviewRuleList.Refresh();
        UpdateRuleUI();
    }

    /// <summary>
    /// The loaded rules replace the whole list, and the first one is selected so the settings show
    /// its values; an empty file leaves the list empty with nothing selected.
    /// </summary>
    void LoadRuleFile()
    {
        var path = GetRulesFilePath();
        if (path.Equals(""))
        {
            return;
        }

        var rules = ReadRulesFile(path);

        ruleList.Clear();
        foreach (var rule in rules)
        {
            ruleList.Add(rule);
        }

        listviewRuleList.Refresh();
        if (ruleList.Count() > 0)
        {
            listviewRuleList.SetSelection(0);
            UpdateRuleUI();
        }
    }

    /// <summary>
    /// The new rule is not selected. Each added rule starts as new_rule with the same qcpath, so
    /// until they are renamed they share one template file, which GenerateQCs writes once per rule,
    /// keeping the last one.
    /// </summary>
    void AddRule()
    {
        var rule = new Rule("new_rule");
        rule.qcpath = QCPath(rule.name);
        ruleList.Add(rule);
        listviewRuleList.Refresh();
        Debug.Log("add");
    }

    /// <summary>
    /// Descending order keeps the pending indices valid; the selection is cleared afterwards so no
    /// handler reads an index that now points at another rule or past the end.
    /// </summary>
    void RemoveRule()
    {
        foreach (var index in listviewRuleList.selectedIndices.OrderByDescending(x => x))
        {
            ruleList.RemoveAt(index);
        }

        listviewRuleList.Refresh();
        listviewRuleList.ClearSelection();
    }

    /// <summary>
    /// uint.TryParse fails on empty text, letters, negative numbers or anything above 4294967295;
    /// the field is then reset to the stored value, so the rule only ever holds a parsed number.
    /// </summary>
    void UpdateClusterSize()
    {
        var rule = ruleList[listviewRuleList.selectedIndex];
        if (uint.TryParse(fieldClusterSize.value, out uint value))
        {
            rule.clusterSize = value;
            listviewRuleList.Refresh();
        }
        else
        {
            fieldClusterSize.value = rule.clusterSize.ToString();
        }
    }

    void UpdateDistance()
    {
        var rule = ruleList[listviewRuleList.selectedIndex];
        if (uint.TryParse(fieldDistance.value, out uint value))
        {
            rule.distance = value;
            listviewRuleList.Refresh();
        }
        else
        {
            fieldDistance.value = rule.distance.ToString();
        }
    }

    /// <summary>
    /// Stored exactly as typed; AddSkin and GenerateQCs use it without change.
    /// </summary>
    void UpdateCDMaterials()
    {
        var rule = ruleList[listviewRuleList.selectedIndex];
        rule.cdmaterials = fieldCDMaterials.value;
    }

    void UpdateSurfaceProp()
    {
        var rule = ruleList[listviewRuleList.selectedIndex];
        rule.surfaceprop = fieldSurfaceprop.value;
    }

    /// <summary>
    /// Needs a selected rule; it copies every rule value into the fields and rebuilds modelList and
    /// skinList from peers and skins.
    /// </summary>
    void UpdateRuleUI()
    {
        var rule = ruleList[listviewRuleList.selectedIndex];

        fieldRuleName.value = rule.name;
        fieldClusterSize.value = rule.clusterSize.ToString();
        fieldDistance.value = rule.distance.ToString();
        // Each two-character sequence of a backslash followed by n, r or t gets its backslash
        // doubled, e.g. \spcwizard\new_rule.qc is shown as \spcwizard\\new_rule.qc; the stored
        // qcpath is not changed.
        labelQCPath.text = rule.qcpath.Replace(@"\n", @"\\n").Replace(@"\r", @"\\r").Replace(@"\t", @"\\t");
        fieldCDMaterials.value = rule.cdmaterials;
        fieldSurfaceprop.value = rule.surfaceprop;

        modelList.Clear();
        foreach (var model in rule.peers)
        {
            modelList.Add(model);
        }
        listviewModels.Refresh();

        skinList.Clear();
        foreach (var skin in rule.skins)
        {
            skinList.Add(skin);
        }
        listviewSkins.Refresh();
    }

    void HideRule()
    {
        visualElementRuleSettings.visible = false;
        fieldRuleName.visible = false;
    }

    void UnhideRule()
    {
        visualElementRuleSettings.visible = true;
        fieldRuleName.visible = true;
    }

    void DebugIEnumerable(System.Collections.IEnumerable items)
    {
        foreach (var i in items)
        {
            Debug.Log(i.ToString());
        }
    }

    /// <summary>
    /// Each line is split on single spaces and only the first two words are used, so a key must be
    /// followed by exactly one space and a value with spaces is cut at the first one; a later line
    /// with the same key overwrites an earlier one.
    /// </summary>
    Model ReadQC(string qcPath)
    {
        Model model = new Model();
        var lines = File.ReadAllLines(qcPath);
        foreach (var line in lines)
        {
            var words = line.Split(' ');
            if (words.Count() == 0)
            {
                break;
            }

            switch (words[0]) {
                case "$modelname":
                    // Quotes and any .mdl are removed and slashes turned into backslashes; "props/box"
                    // and "props/box.mdl" both become models\props\box.mdl.
                    var actualPath = words[1].Replace("\"", "").Replace("/", @"\").Replace(".mdl", "");
                    model.name = @"models\" + actualPath + ".mdl";
                    break;
                case "$cdmaterials":
                    // Backslashes let AddSkin join this value onto the materials folder.
                    model.cdmaterials = words[1].Replace("\"", "").Replace("/", @"\");
                    break;
                case "$surfaceprop":
                    model.surfaceprop = words[1].Replace("\"", "");
                    break;
            }
        }

        return model;
    }

    /// <summary>
    /// Writes one template per rule at the game folder plus spcPath plus qcpath, overwriting any
    /// existing file: quoted $cdmaterials and $surfaceprop lines only when they are set, then
    /// $staticprop, then a $texturegroup block with one row per skin, e.g. a tab-indented {
    /// "crate_a" "crate_b" }, which is the shape PopulateQCData reads back.
    /// </summary>
    void GenerateQCs()
    {
        foreach (var rule in ruleList)
        {
            var absPath = fieldGamePath.value + spcPath + rule.qcpath;
            List<string> lines = new List<string>();

            // The path with "\.." resolves to the folder that will hold the template, such as
            // ...\spcombinerules\spcwizard, and CreateDirectory also makes any missing parent
            // folders.
            if (!Directory.Exists(absPath + @"\.."))
                Directory.CreateDirectory(absPath + @"\..");

            if (!rule.cdmaterials.Equals(""))
            {
                lines.Add("$cdmaterials \"" + rule.cdmaterials + "\"");
                lines.Add("");
            }

            if (!rule.surfaceprop.Equals(""))
            {
                lines.Add("$surfaceprop \"" + rule.surfaceprop + "\"");
                lines.Add("");
            }

            lines.Add("$staticprop");
            lines.Add("");

            if (rule.skins.Count() > 0)
            {
                lines.Add("$texturegroup " + rule.texturegroup);
                lines.Add("{");
                foreach (var skin in rule.skins)
                {
                    lines.Add("\t\t{ " + skin + " }");
                }
                lines.Add("}");
            }

            File.WriteAllLines(absPath, lines.ToArray());
        }
    }

    /// <summary>
    /// Nothing is written when the dialog is cancelled. The output is a quoted "combine rules"
    /// block holding one block per rule with qc_template_path, cluster_limit, distance_limit and a
    /// peers block, indented four spaces per level.
    /// </summary>
    void WriteRuleFile()
    {
        var path = GetSavePath();
        if (path.Equals(""))
        {
            return;
        }

        string indent = "    ";
        List<string> buffer = new List<string>();

        buffer.Add("\"combine rules\"");
        buffer.Add("{");
        foreach (var rule in ruleList)
        {
            // A rule with an empty name gets rule plus its list index, e.g. the third rule becomes
            // rule2; this changes the rule itself, so the list also shows that name once
            // refreshed.
            if (rule.name.Equals(""))
            {
                rule.name = string.Format("rule{0}", ruleList.IndexOf(rule));
            }

            buffer.Add("");
            var line = string.Format("{0}\"{1}\"", indent, rule.name);
            buffer.Add(line);
            // In string.Format a doubled brace is a literal brace, so this line is four spaces
            // followed by {.
            line = string.Format("{0}{{", indent);         buffer.Add(line);

            // The template path is written as the rules folder without its leading backslash
            // followed by the rule's relative qcpath, which is the inverse of the strip done when
            // reading.
            line = string.Format("{0}{0}\"qc_template_path\"{0}\"{1}{2}\"",
                indent, spcPath.Substring(1), rule.qcpath);
            buffer.Add(line);

            line = string.Format("{0}{0}\"cluster_limit\"{0}\"{1}\"",
                indent, rule.clusterSize);
            buffer.Add(line);

            line = string.Format("{0}{0}\"distance_limit\"{0}\"{1}\"",
                indent, rule.distance);
            buffer.Add(line);

            line = string.Format("{0}{0}\"peers\"", indent);   buffer.Add(line);
            line = string.Format("{0}{0}{{", indent);          buffer.Add(line);
            foreach (var model in rule.peers)
            {
                //"path"        ""
                line = (indent + indent + indent + "\"" + model + "\"" + indent + "\"\"").Replace("\\", "/");
                buffer.Add(line);
            }

            line = string.Format("{0}{0}}}", indent);          buffer.Add(line);
            line = string.Format("{0}}}", indent);             buffer.Add(line);

        }
        buffer.Add("}");

        File.WriteAllLines(path, buffer.ToArray());
        GenerateQCs();
    }

    /// <summary>
    /// Every slash is first turned into a backslash, and reading starts at the third line, which
    /// skips the "combine rules" name and its brace as WriteRuleFile writes them. Each rule starts
    /// with a line holding its name and ends at its own closing brace, while a closing brace at the
    /// top level ends the file. Unknown keys are ignored, and uint.Parse throws on a limit that is
    /// not a plain unsigned number.
    /// </summary>
    List<Rule> ReadRulesFile(string path)
    {
        List<Rule> rules = new List<Rule>();

        var lines = File.ReadAllLines(path);
        for (int i=0; i < lines.Count(); i++) {
            // Besides making paths uniform, this turns a // comment line into two backslashes,
            // which ReadKeyValue then skips.
            lines[i] = lines[i].Replace("/", @"\");
        }

        int pos = 2;
        while (pos != lines.Count())
        {
            var line = lines[pos++];
            var entry = ReadKeyValue(line);
            if (entry == null)
                continue;

            if (entry[0].Equals("}"))
            {
                break;
            }

            var rule = new Rule(entry[0]);

            while (true)
            {
                line = lines[pos++];
                entry = ReadKeyValue(line);

                if (entry == null || entry[0].Equals("{"))
                {
                    continue;
                }

                if (entry[0].Equals("}"))
                {
                    rules.Add(rule);
                    break;
                }

                switch (entry[0]) {
                    case "qc_template_path":
                        // Removing the rules folder, without its leading backslash, gives back the
                        // relative qcpath, e.g. scripts\hammer\spcombinerules\spcwizard\crates.qc
                        // becomes \spcwizard\crates.qc; the template is then read, which needs the
                        // game path field to be set already.
                        rule.qcpath = entry[1].Replace(spcPath.Substring(1), "");
                        PopulateQCData(rule);
                        break;
                    case "cluster_limit":
                        rule.clusterSize = uint.Parse(entry[1]);
                        break;
                    case "distance_limit":
                        rule.distance = uint.Parse(entry[1]);
                        break;
                    case "peers":
                        while (true)
                        {
                            line = lines[pos++];
                            entry = ReadKeyValue(line);
                            if (entry == null || entry[0].Equals("{"))
                                continue;

                            if (entry[0].Equals("}"))
                            {
                                break;
                            }

                            // Only the key is kept, because ReadKeyValue drops the empty value
                            // that follows it.
                            rule.peers.Add(entry[0]);
                        }
                        break;
                }

            }

        }

        return rules;
    }

    /// <summary>
    /// Returns null for lines to skip (any line with two backslashes in a row, or with no quote),
    /// ["{"] or ["}"] for any line that contains that brace anywhere, and otherwise the non-empty
    /// pieces between quotes after every space and tab is removed. For example, "cluster_limit"
    /// "10" gives ["cluster_limit", "10"], and a rule name line gives just the name; spaces inside
    /// a value are lost.
    /// </summary>
    List<string> ReadKeyValue(string line)
    {

        List<string> keyValue = new List<string>();

        if (line.Contains(@"\\"))
        {
            return null;
        }

        if (line.Contains("{"))
        {
            keyValue.Add("{");
            return keyValue;
        }

        if (line.Contains("}"))
        {
            keyValue.Add("}");
            return keyValue;
        }

        if (!line.Contains('"'))
        {
            return null;
        }

        line = line.Replace(" ", "").Replace("\t", "");

        var kv = line.Split('"');

        foreach (var word in kv)
        {
            if (word.Equals(""))
                continue;

            keyValue.Add(word);
        }
        return keyValue;
    }

    /// <summary>
    /// Fills cdmaterials, surfaceprop, texturegroup and skins from the rule's template on disk; a
    /// missing file is logged and the rule keeps its current values. The first loop reads $ lines
    /// until $texturegroup, and if none appears before the end, only the values seen so far are set
    /// and no skins are read.
    /// </summary>
    void PopulateQCData(Rule rule)
    {

        string path = fieldGamePath.value + spcPath + rule.qcpath;

        if (!File.Exists(path))
        {
            Debug.Log("failed to get qc: " + rule.qcpath);
            return;
        }

        var lines = File.ReadAllLines(path);
        for (int i = 0; i < lines.Count(); i++)
        {
            // This keeps cdmaterials in the backslash form that AddSkin joins onto the materials
            // folder.
            lines[i] = lines[i].Replace("/", @"\");
        }

        int pos = 0;
        bool foundTextureGroup = false;
        while (!foundTextureGroup)
        {
            if (pos == lines.Count())
            {
                return;
            }

            string line = lines[pos++];

            if (line.StartsWith("$"))
            {
                // Split on single spaces as in ReadQC, so a value is cut at its first space; other
                // $ lines such as $staticprop fall through.
                var words = line.Split(' ');

                switch (words[0])
                {

                    case "$cdmaterials":
                        rule.cdmaterials = words[1].Replace("\"", "");
                        break;
                    case "$surfaceprop":
                        rule.surfaceprop = words[1].Replace("\"", "");
                        break;
                    case "$texturegroup":
                        rule.texturegroup = words[1].Replace("\"", "");
                        foundTextureGroup = true;
                        break;

                }
            }
        }

        while (true)
        {

            char[] whitespace = { ' ', '\t' };
            char[] braces = { '{', '}' };

            // After $texturegroup, each line is trimmed of spaces and tabs and read until the
            // closing brace.
            var line = lines[pos++].Trim(whitespace);

            // A bare closing brace ends the texture group block; the bare opening brace line is
            // skipped, as only a skin row has names after its brace.
            if (line.Equals("}"))
            {
                break;
            }

            if (line.StartsWith("{") && !line.Equals("{"))
            {
                // A row such as a tab-indented { "crate_a" "crate_b" } is trimmed, stripped of its
                // outer braces and spaces, and stored as "crate_a" "crate_b", the same form
                // AddSkin builds.
                line = line.Trim(braces).Trim(whitespace);
                rule.skins.Add(line);
            }
        }
    }
}
