/*
 * Checks what the compatibility plug-in has done once the shared fixture has started it and run
 * the game's content routine, without starting anything itself. Every test reads the same captured
 * console log and the private dictionaries of one Globals instance through PluginFixture.Dict, so
 * the tests only inspect state and can run in any order. Expected ids and values trace back to the
 * JSON files the fixture writes and to the game's own existing entries.
 */
using System.Linq;
using Cards;
using HarmonyLib;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Joining the "plugin" collection gives this class the single PluginFixture instance, so the
    /// plug-in starts once and its output is shared.
    /// </summary>
    [Collection("plugin")]
    public class ImportTests
    {
        private readonly PluginFixture f;
        public ImportTests(PluginFixture fixture) { f = fixture; }

        [Fact]
        public void AwakeLogsRegistersAndHooks()
        {
            // These strings only show up in the log if the plug-in's start-up ran when the fixture
            // added it to a GameObject.
            Assert.Contains("Obeliskial Content (Compat) initialized", f.Log);
            Assert.Contains("Obeliskial Content", Obeliskial_Essentials.Essentials.RegisteredMods);
            foreach (string line in new[] { "[heroframe] HeroSelection.SetSprite hooked", "[popup] CharPopupMini.SetPortrait hooked", "[heroskin] HeroSelection.SetSkin diagnostic attached", "[unlock] PlayerManager.IsHeroUnlocked hooked" })
                Assert.Contains(line, f.Log);
            Assert.DoesNotContain("Patch failed", f.Log);
            // A postfix on CreateGameContent is required, because stepping that routine is the
            // only way the fixture triggers the import.
            Assert.NotEmpty(Harmony.GetPatchInfo(AccessTools.Method(typeof(Globals), "CreateGameContent")).Postfixes);
        }

        [Fact]
        public void DataFilesBecomeGameObjectsInGlobals()
        {
            TraitData trait = (TraitData)f.Dict("_TraitsSource")["eagleeye"];
            Assert.Equal("eagleeye", trait.Id);
            // The runtime dictionary holds a different object with the same id, so source and
            // runtime entries must not be the same instance.
            Assert.NotSame(trait, f.Dict("_Traits")["eagleeye"]);
            Assert.Equal("eagleeye", ((TraitData)f.Dict("_Traits")["eagleeye"]).Id);
            Assert.NotNull(f.Dict("_PerksSource")["sharp"]);
            // rangerfile.json names no id, yet the entry is keyed "ranger", so the key does not
            // come from the file name.
            SubClassData ranger = (SubClassData)f.Dict("_SubClassSource")["ranger"];
            // The subclass file gives Trait0 only as the string "eagleeye", so the import must
            // resolve it to the very trait object stored in the source dictionary.
            Assert.Same(trait, ranger.Trait0);
            Assert.Same(ranger.Trait0, Globals.Instance.GetSubClassData("ranger").Trait0);
            Assert.Contains("Imported 8 items + 3 cards", f.Log);
        }

        [Fact]
        public void CardsImportIntoSourceAndRuntime()
        {
            CardDataNew card = (CardDataNew)f.Dict("_CardsSource")["longshot"];
            CardRealtimeData rt = (CardRealtimeData)f.Dict("_Cards")["longshot"];
            Assert.Same(card, rt.Data);
            Assert.Equal("Long Shot", rt.CardName);
            // The card file gives "energy_cost" as the string "2", so this checks both the
            // snake-case name and the string-to-int conversion.
            Assert.Equal(2, rt.EnergyCost);
            Assert.StartsWith("Deal 4 damage", rt.DescriptionNormalized);
            Assert.Equal("longshotrare", card.upgrade.upgradesToRare.id);
            // The card is expected in the class list under Scout and in the type list under
            // Ranged_Attack, matching cardClass and cardTypes in its file.
            Assert.Contains("longshot", (System.Collections.Generic.List<string>)f.Dict("_CardListByClass")[Enums.CardClass.Scout]);
            Assert.Contains("longshot", (System.Collections.Generic.List<string>)f.Dict("_CardListByType")[Enums.CardType.Ranged_Attack]);
            Assert.Equal(2, f.Dict("_CardEnergyCost")["longshot"]);
        }

        [Fact]
        public void VanillaMergeFillsWhatTheFileLeavesOutAndExtendsGameCards()
        {
            SubClassData ranger = (SubClassData)f.Dict("_SubClassSource")["ranger"];
            Assert.Equal("quickshot", ranger.Trait1A.Id);
            Assert.Equal("rangerportraitgrande", ranger.SpritePortraitGrande.name);
            CardRealtimeData volley = (CardRealtimeData)f.Dict("_Cards")["volley"];
            Assert.Equal(1, volley.EnergyCost);
            Assert.Equal("Volley", volley.CardName);
            Assert.Equal("Arrows darken the sky.", volley.Fluff);
            Assert.Equal("Deal 2 damage to all enemies", volley.DescriptionNormalized);
        }

        [Fact]
        public void AliasesMapRenamedJsonNames()
        {
            // The file uses "AutoUnlock" and a single "Activation" string, yet they are read
            // through InitialUnlock and a one-element Activations array.
            Assert.True(((SubClassData)f.Dict("_SubClassSource")["ranger"]).InitialUnlock);
            Assert.Equal(new[] { Enums.EventActivation.BeginTurn }, ((TraitData)f.Dict("_TraitsSource")["eagleeye"]).Activations);
        }

        [Fact]
        public void PendingReferenceToAListMemberResolvesAfterAllFiles()
        {
            TraitData trait = (TraitData)f.Dict("_TraitsSource")["eagleeye"];
            // eagleeye gives KeyNotes as one string and quickshot as an array, and both must
            // become references to the objects in _KeyNotes, in file order.
            Assert.Same(f.Dict("_KeyNotes")["focused"], Assert.Single(trait.KeyNotes));
            Assert.Equal(new[] { "focused", "steady" }, ((TraitData)f.Dict("_TraitsSource")["quickshot"]).KeyNotes.Select(k => k.Id));
        }

        [Fact]
        public void SubclassFixUnblocksAndKeepsGameSingularityCards()
        {
            SubClassData ranger = (SubClassData)f.Dict("_SubClassSource")["ranger"];
            // The file sets Blocked to true, but the expected result is false; the 15 singularity
            // cards are expected to stay even though the file lists none.
            Assert.False(ranger.Blocked);
            Assert.True(ranger.MainCharacter);
            Assert.Equal(Enums.HeroClass.Warrior, ranger.HeroClassSecondary);
            Assert.Equal(Enums.HeroClass.None, ranger.HeroClassThird);
            Assert.Equal(15, ranger.CardsSingularity.Length);
        }

        [Fact]
        public void OverrideReplacesTheGameEntryWhileCardsExtendIt()
        {
            TraitData quick = (TraitData)f.Dict("_TraitsSource")["quickshot"];
            // The quickshot file is expected to replace the game's entry in both source and
            // runtime, unlike volley, which keeps its game values.
            Assert.Equal("Quicker Shot", quick.TraitName);
            Assert.Equal("Quicker Shot", ((TraitData)f.Dict("_Traits")["quickshot"]).TraitName);
            Assert.Equal("volley", ((CardDataNew)f.Dict("_CardsSource")["volley"]).id);
        }

        [Fact]
        public void RareAndAddCardLinksResolveAcrossCardsAndDropUnknownIds()
        {
            CardDataNew card = (CardDataNew)f.Dict("_CardsSource")["longshot"];
            Assert.Same(f.Dict("_CardsSource")["longshotrare"], card.upgrade.upgradesToRare);
            // The file lists ["arrowshot", "nosuchcard", "longshotrare"], so the unknown id is
            // dropped and the order of the rest is kept.
            Assert.Equal(new[] { "arrowshot", "longshotrare" }, card.cardManagement.addCardList.Select(c => c.id));
            CardRealtimeData rare = (CardRealtimeData)f.Dict("_Cards")["longshotrare"];
            Assert.Equal("longshot", rare.UpgradedFrom);
            // The rare card lists itself in addCardList, and that self-reference is expected to
            // survive.
            Assert.Equal(new[] { "volley", "longshotrare" }, rare.Data.cardManagement.addCardList.Select(c => c.id));
            // Because it is an upgraded card, the rare version must stay out of the class list of
            // cards that are not upgraded.
            Assert.DoesNotContain("longshotrare", (System.Collections.Generic.List<string>)f.Dict("_CardListNotUpgradedByClass")[Enums.CardClass.Scout]);
        }

        [Fact]
        public void MalformedFilesAreSkippedAndBadPropertiesCounted()
        {
            Assert.Contains("Skip trait/bad:", f.Log);
            Assert.Contains("Skip card/broken:", f.Log);
            Assert.False(f.Dict("_CardsSource").Contains("broken"));
            // Four card files are written and broken.json is cut off mid-object, so three of four
            // import.
            Assert.Contains("cards 3/4; properties skipped: 2 unknown, 1 not converted", f.Log);
        }
    }
}
