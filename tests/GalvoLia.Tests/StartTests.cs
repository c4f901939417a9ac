/*
 * Checks the plugin's start-up and shutdown: the settings it binds and saves to its config file,
 * the static hooks it removes again, its artifacts' names and icons, the five buffs it appends to
 * the buff catalog, the settings menu it files under its GUID, and the scrolling artifact vote
 * panel. Each test runs in the host environment inherited from World, and tests that remove or
 * reload the plugin's state put it back in a finally block. PluginHandlers finds hooks by
 * reflection over static delegate fields. RulePanel and Row build a vote popout laid out like the
 * game's, on which SetupGridVoteDisplayPopout is called.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using GalvoLia.Example;
using RiskOfOptions;
using RiskOfOptions.Options;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace GalvoLia.Tests
{
    public class StartTests : World
    {
        /// <summary>
        /// Looked up by the plugin's GUID on every read, so after a reload, or after a test swaps
        /// the entry, it returns whatever collection is registered at that moment.
        /// </summary>
        private static OptionCollection Settings => ModSettingsManager.OptionCollection[GalvoLiaPlugin.PluginGUID];

        [Fact]
        public void ConfigFileHoldsEveryBoundSettingAndShutdownRemovesEveryHook()
        {
            // Only entries bound to the plugin's own ConfigFile count, and each must appear as
            // "Key = value" inside its own section. SkipWhile drops lines up to the section
            // header, and TakeWhile keeps the header (index 0) plus the lines after it until the
            // next line starting with "[". An entry in section "Gambling" is thus looked for only
            // between "[Gambling]" and the next header.
            string[] saved = File.ReadAllLines(Path.Combine(ConfigFolder, "Author.GalvoLia.cfg"));
            var entries = Settings.Categories.SelectMany(c => c.Options).Select(o => o.GetConfigEntry())
                .Where(e => e.ConfigFile == Plugin.Config).ToList();
            Assert.NotEmpty(entries);
            Assert.All(entries, e => Assert.Contains(e.Definition.Key + " = " + e.GetSerializedValue(),
                saved.SkipWhile(line => line != "[" + e.Definition.Section + "]").TakeWhile((line, i) => i == 0 || !line.StartsWith("["))));
            // Handlers are counted before and after Shutdown: first at least one static delegate
            // in the game or engine assemblies must hold a plugin method, afterwards none may.
            Assert.NotEmpty(PluginHandlers());

            Host.Shutdown();

            Assert.Empty(PluginHandlers());
            // After shutdown the artifact's name token resolves to itself, so the plugin's strings
            // are no longer served.
            Assert.Equal("ARTIFACT_ED_GRAVITY_NAME", Language.GetString("ARTIFACT_ED_GRAVITY_NAME"));
        }

        [Fact]
        public void ArtifactsCarryTheirNamesAndPlaceholderIcons()
        {
            // Every registered artifact must resolve its name token to text starting with
            // "Artifact of " and its description token to something other than the token itself,
            // and must carry a cached name and a deselected icon.
            Assert.All(ArtifactRegistry.All, def =>
            {
                Assert.StartsWith("Artifact of ", Language.GetString(def.nameToken));
                Assert.NotEqual(def.descriptionToken, Language.GetString(def.descriptionToken));
                Assert.False(string.IsNullOrEmpty(def.cachedName));
                Assert.NotNull(def.smallIconDeselectedSprite);
            });
            // Two sprites per artifact, all distinct: with n artifacts the Distinct count must be
            // 2n, so no artifact uses one sprite for both states and no two artifacts share one.
            Assert.Equal(ArtifactRegistry.All.Length * 2,
                ArtifactRegistry.All.SelectMany(def => new[] { def.smallIconSelectedSprite, def.smallIconDeselectedSprite }).Distinct().Count());
            // The gravity artifact uses the shared ArtifactIcons sprite, and two reads of
            // MysteryIcon must give the same instance.
            Assert.Same(ArtifactIcons.GravitySelected, ArtifactRegistry.Gravity.smallIconSelectedSprite);
            Assert.Same(ArtifactIcons.MysteryIcon, ArtifactIcons.MysteryIcon);
        }

        [Fact]
        public void BuffCatalogEndsWithTheFiveBuffs()
        {
            // Listed in the order the catalog is expected to index them.
            BuffDef[] own =
            {
                TributeArtifact.MarkBuff, PiracyArtifact.MarkBuff,
                AngelDevilArtifact.AngelBuff, AngelDevilArtifact.DevilBuff, AngelDevilArtifact.SkillBuff,
            };

            // The catalog holds ten buffs, and the plugin's five take the last indices, 5 to 9.
            // Each buff is checked both ways, by catalog lookup and by its own buffIndex; for i =
            // 3 the devil buff must sit at index 8.
            Assert.Equal(10, BuffCatalog.buffCount);
            for (int i = 0; i < own.Length; i++)
            {
                Assert.Same(own[i], BuffCatalog.GetBuffDef((BuffIndex)(5 + i)));
                Assert.Equal((BuffIndex)(5 + i), own[i].buffIndex);
            }
        }

        [Fact]
        public void EmptyAndGameTokensGoToTheGameStrings()
        {
            // A fresh English language holding a single game string: the lookup must return the
            // empty token as "", null as null and the stored game token as its text.
            var language = new Language("en");
            language.stringsByToken["ARTIFACT_GLASS_NAME"] = "Artifact of Glass";

            Assert.Equal("", language.GetLocalizedStringByToken(""));
            Assert.Null(language.GetLocalizedStringByToken(null));
            Assert.Equal("Artifact of Glass", language.GetLocalizedStringByToken("ARTIFACT_GLASS_NAME"));
        }

        [Fact]
        public void SettingsAreFiledUnderTheGuidSortedAndSaveChanges()
        {
            OptionCollection settings = Settings;
            // The menu has a description and a 256-wide icon, and its categories are sorted
            // ignoring case, from Affliction to Vendor. Every option carries the plugin GUID and
            // the name of the category that holds it.
            Assert.False(string.IsNullOrEmpty(settings.ModDescription));
            Assert.Equal(256, settings.Icon.texture.width);
            string[] names = settings.Categories.Select(c => c.name).ToArray();
            Assert.Equal(names.OrderBy(n => n, StringComparer.OrdinalIgnoreCase), names);
            Assert.Equal("Affliction", names.First());
            Assert.Equal("Vendor", names.Last());
            Assert.All(settings.Categories, c => Assert.All(c.Options, o =>
            {
                Assert.Equal(GalvoLiaPlugin.PluginGUID, o.ModGuid);
                Assert.Equal(c.name, o.Category);
            }));

            // Flipping the checkbox saves at once: if it was false, the file must now contain
            // "LostItemToEnemies = true". bool.ToString gives True or False, hence the
            // lower-casing, and the search ignores case anyway.
            var lostItem = (CheckBoxOption)settings.GetCategory("Gambling").Options.Single(o => o.Name == "Lost item to enemies");
            bool before = lostItem.Value;
            lostItem.SetValue(!before);

            Assert.Contains("LostItemToEnemies = " + (!before).ToString().ToLowerInvariant(),
                File.ReadAllText(Path.Combine(ConfigFolder, "Author.GalvoLia.cfg")), StringComparison.OrdinalIgnoreCase);
        }

        [Fact]
        public void MissingIconLeavesTheIconUnsetAndThePluginLoaded()
        {
            // The current icon is kept, the plugin is shut down and icon.png is moved aside so the
            // reload finds no file; finally moves it back even if loading throws. Afterwards the
            // menu must still hold the earlier icon instance and its Gambling category.
            Sprite icon = Settings.Icon;
            string file = Path.Combine(Path.GetDirectoryName(typeof(GalvoLiaPlugin).Assembly.Location), "icon.png");
            string aside = file + ".aside";
            Host.Shutdown();
            File.Move(file, aside);
            try
            {
                Host.LoadPlugin(ConfigFolder);
                Host.BuildCatalogs(Items);
            }
            finally
            {
                File.Move(aside, file);
            }

            Assert.Same(icon, Settings.Icon);
            // Split gives one piece more than there are matches, so the load message must appear
            // exactly twice, the second time from the reload.
            Assert.Equal(2, Console.ToString().Split("GalvoLia 1.14.56 loaded.").Length - 1);
            Assert.Contains("Gambling", Settings.Categories.Select(c => c.name));
        }

        [Fact]
        public void SettingsOrderWithNothingToSortChangesNothing()
        {
            // Reflection reaches the private, GUID-keyed dictionary of option collections. Apply
            // must neither re-add a removed entry nor fail on a collection built empty through the
            // non-public (guid, name) constructor; the plugin's own collection goes back in the
            // finally block.
            IDictionary collections = (IDictionary)typeof(ModIndexedOptionCollection)
                .GetField("_optionCollections", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(ModSettingsManager.OptionCollection);
            object own = collections[GalvoLiaPlugin.PluginGUID];
            try
            {
                collections.Remove(GalvoLiaPlugin.PluginGUID);
                SettingsOrder.Apply();
                Assert.False(ModSettingsManager.OptionCollection.ContainsModGuid(GalvoLiaPlugin.PluginGUID));

                object empty = Activator.CreateInstance(typeof(OptionCollection), BindingFlags.Instance | BindingFlags.NonPublic, null,
                    new object[] { GalvoLiaPlugin.PluginGUID, GalvoLiaPlugin.PluginName }, null);
                collections[GalvoLiaPlugin.PluginGUID] = empty;
                SettingsOrder.Apply();
                Assert.Empty(Settings.Categories);
            }
            finally
            {
                collections[GalvoLiaPlugin.PluginGUID] = own;
            }

            // No sorting error may have been logged in either case.
            Assert.DoesNotContain("Could not sort settings", Console.ToString());
        }

        [Fact]
        public void ArtifactsIconShowsThePickedArtifactsAndComesBack()
        {
            // With the Artifacts artifact on, stages begin until some artifact has a ZoneLevel
            // above 0 or 20 stages have passed. After one step its selected icon must be one of
            // the picked artifacts' selected icons; after game over and another step it is back to
            // ArtifactIcons.ArtifactsSelected.
            Host.StartRun(new[] { ArtifactRegistry.Artifacts });
            Host.AddPlayer("Ann");
            ArtifactDef[] picked = Array.Empty<ArtifactDef>();
            for (int stage = 0; stage < 20 && picked.Length == 0; stage++)
            {
                Host.BeginStage();
                picked = ArtifactRegistry.All.Where(def => ArtifactsArtifact.ZoneLevel(def) > 0).ToArray();
            }

            Host.Step(1);
            Assert.Contains(ArtifactRegistry.Artifacts.smallIconSelectedSprite, picked.Select(def => def.smallIconSelectedSprite));

            Run.instance.BeginGameOver(null);
            Host.Step(1);
            Assert.Same(ArtifactIcons.ArtifactsSelected, ArtifactRegistry.Artifacts.smallIconSelectedSprite);
        }

        [Fact]
        public void ArtifactPanelScrollsAndIsUndoneForAnotherCategory()
        {
            RuleCategoryController controller = RulePanel(out RectTransform host, out GameObject info, out GameObject itemRow);
            GridLayoutGroup grid = controller.popoutPanelContentContainer.GetComponent<GridLayoutGroup>();

            // For the artifacts category the grid is moved into a WelneNorScroll root under the
            // host, with a Viewport parent, a scrollbar handle and the scroll starting at the top
            // (1). The grid gets fewer than its 12 columns, and the info and item rows are hidden.
            controller.SetupGridVoteDisplayPopout(Category("RULE_HEADER_ARTIFACTS"), null, null);

            Transform root = host.Find("WelneNorScroll");
            ScrollRect scroll = root.GetComponent<ScrollRect>();
            Assert.Same(controller.popoutPanelContentContainer, scroll.content);
            Assert.Equal("Viewport", scroll.content.parent.name);
            Assert.NotNull(root.Find("Scrollbar/Handle"));
            Assert.Equal(1f, scroll.verticalNormalizedPosition);
            Assert.True(grid.constraintCount < 12);
            Assert.False(info.activeSelf);
            Assert.False(itemRow.activeSelf);

            // Any other category undoes all of it: the grid returns to the host, the root is
            // destroyed, so its Unity null check is false, and both rows show again.
            controller.SetupGridVoteDisplayPopout(Category("RULE_HEADER_DIFFICULTY"), null, null);

            Assert.Same(host, controller.popoutPanelContentContainer.parent);
            Assert.False(root);
            Assert.True(info.activeSelf);
            Assert.True(itemRow.activeSelf);
        }

        [Fact]
        public void ArtifactPanelInAHolderBelowTheLayoutHostStaysInPlace()
        {
            RuleCategoryController controller = RulePanel(out RectTransform host, out _, out _);
            RectTransform grid = controller.popoutPanelContentContainer;
            RectTransform holder = Row(host, "Holder");
            // The holder takes the grid's place among the host's children and is offset by (40,
            // -60), then the grid moves into it. Comparing in the holder's own space removes that
            // offset and leaves only the root's size about the holder's centre.
            holder.SetSiblingIndex(grid.GetSiblingIndex());
            holder.anchoredPosition = new Vector2(40f, -60f);
            grid.SetParent(holder, false);

            controller.SetupGridVoteDisplayPopout(Category("RULE_HEADER_ARTIFACTS"), null, null);

            // The root stays where it was made in the holder: the grid's width and 200 high, about
            // the holder's centre.
            RectTransform root = (RectTransform)holder.Find("WelneNorScroll");
            Assert.Equal(new Vector3(-50f, 100f, 0f), holder.InverseTransformPoint(root.TransformPoint(new Vector3(root.rect.xMin, root.rect.yMax, 0f))));
        }

        /// <summary>Every handler of the plug-in on a static event or hook of the game and engine.</summary>
        private static List<string> PluginHandlers()
        {
            Assembly plugin = typeof(GalvoLiaPlugin).Assembly;
            // Reads every static delegate field, public or not, in the game and engine assemblies,
            // and keeps those whose invocation list holds a method declared in the plugin
            // assembly; event backing fields count as such fields. Open generic types are skipped
            // because their static fields cannot be read. Results are named Type.field.
            return new[] { typeof(Run).Assembly, typeof(GameObject).Assembly }
                .SelectMany(a => a.GetTypes())
                .Where(t => !t.ContainsGenericParameters)
                .SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .Where(f => typeof(Delegate).IsAssignableFrom(f.FieldType))
                .Where(f => f.GetValue(null) is Delegate d && d.GetInvocationList().Any(h => h.Method.DeclaringType?.Assembly == plugin))
                .Select(f => f.DeclaringType.FullName + "." + f.Name)
                .ToList();
        }

        private static RuleCategoryDef Category(string token)
        {
            // A category with the given display token and three rules of one choice each.
            var category = new RuleCategoryDef { displayToken = token };
            for (int i = 0; i < 3; i++)
            {
                var rule = new RuleDef { globalName = "Artifacts.Rule" + i };
                rule.AddChoice("On");
                category.children.Add(rule);
            }

            return category;
        }

        /// <summary>The vote popout as the game's controller builds it: a layout host with its rows.</summary>
        private static RuleCategoryController RulePanel(out RectTransform host, out GameObject info, out GameObject itemRow)
        {
            // A 600 by 700 host with a vertical layout. Its rows are the title, the icon grid (12
            // columns of 64-pixel cells, 8 apart), the random button with its dice image, the info
            // row, and the item row with an ItemIcon. The info and item rows are returned for the
            // hide and show checks.
            var panel = new GameObject("PopoutPanel", typeof(RectTransform));
            host = (RectTransform)panel.transform;
            host.sizeDelta = new Vector2(600f, 700f);
            panel.AddComponent<VerticalLayoutGroup>();
            Row(host, "Title").gameObject.AddComponent<TMPro.TextMeshProUGUI>();
            RectTransform content = Row(host, "IconGrid");
            GridLayoutGroup grid = content.gameObject.AddComponent<GridLayoutGroup>();
            grid.cellSize = new Vector2(64f, 64f);
            grid.spacing = new Vector2(8f, 8f);
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            grid.constraintCount = 12;
            Row(Row(host, "RandomButton"), "Dice").gameObject.AddComponent<Image>();
            info = Row(Row(host, "AdditionalInfoContainer"), "Info").gameObject;
            itemRow = Row(host, "ItemRow").gameObject;
            Row((RectTransform)itemRow.transform, "Icon").gameObject.AddComponent<ItemIcon>();

            // The controller sits on its own object and reaches the panel only through its content
            // container.
            RuleCategoryController controller = new GameObject("RuleCategory").AddComponent<RuleCategoryController>();
            controller.popoutPanelContentContainer = content;
            return controller;
        }

        private static RectTransform Row(RectTransform parent, string name)
        {
            var row = new GameObject(name, typeof(RectTransform));
            // With worldPositionStays false the child keeps its local values as created instead of
            // being adjusted to hold its world position.
            row.transform.SetParent(parent, false);
            return (RectTransform)row.transform;
        }
    }
}
