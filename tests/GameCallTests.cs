/*
 * Calls patched game methods directly and checks their results against the imported content. The
 * tests cover trait hover popups, collider state, repair of trait slots, hero unlocks, card
 * descriptions built from text templates, item X values and hero frame sprites. Hover and Describe
 * are helpers that produce a popup or a normalized description the same way the game does. Some
 * tests change shared Texts entries and set them back, because the fixture and its Texts instance
 * are shared by the whole plugin collection.
 */
using System.Reflection;
using Cards;
using UnityEngine;
using Xunit;

namespace Tests
{
    [Collection("plugin")]
    public class GameCallTests
    {
        private readonly PluginFixture f;
        public GameCallTests(PluginFixture fixture) { f = fixture; }

        private TraitData Trait(string id) { return (TraitData)f.Dict("_Traits")[id]; }

        /// <summary>
        /// Builds a fresh TraitRollOver on a new GameObject and calls its private OnMouseEnter by
        /// reflection, which is what the game does when the pointer enters. The popup text is then
        /// read from PopupManager.Instance.Shown.
        /// </summary>
        private static TraitRollOver Hover(TraitData td)
        {
            TraitRollOver roll = new GameObject("trait").AddComponent<TraitRollOver>();
            roll.SetTrait(td, 0);
            typeof(TraitRollOver).GetMethod("OnMouseEnter", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(roll, null);
            return roll;
        }

        private static string Describe(CardDataNew data)
        {
            CardRealtimeData card = new CardRealtimeData(data, "probe" + System.Guid.NewGuid());
            Cards.Utility.CardDescriptionUtility.SetDescriptionNew(card, true, null, false);
            return card.DescriptionNormalized;
        }

        [Fact]
        public void ModTraitTextsNameTraitsAndApplyOnHover()
        {
            Assert.Equal("Hawk Eye", ((TraitData)f.Dict("_TraitsSource")["eagleeye"]).TraitName);
            Assert.Equal("Sharp.", Trait("eagleeye").Description);
            Assert.Equal("Hawk Eye", Texts.Instance.GetText("traits_eagleeye", ""));
            Assert.Equal("Quicker Shot", Trait("quickshot").TraitName);
            // The trait is renamed first to show that hovering writes the mod name back: the popup
            // says Hawk Eye, not changed.
            Trait("eagleeye").TraitName = "changed";
            Hover(Trait("eagleeye"));
            Assert.Equal("Hawk Eye: Sharp. [1 notes, 1 activations]", PopupManager.Instance.Shown);
        }

        [Fact]
        public void HoverAppliesGameTextThenTraitsTextThenModText()
        {
            TraitData keen = Trait("keeneye");
            keen.TraitName = "stale";
            Hover(keen);
            // Only the text before " [" is compared, which drops the counts of notes and
            // activations.
            Assert.Equal("Keen Eye: Sees what others miss.", PopupManager.Instance.Shown.Split(" [")[0]);
            // After these entries are set, keeneye takes its description from the game's Texts
            // entry. eagleeye's Texts entry is overridden by its mod text, which is applied last.
            Texts.Instance.SetText("traits_keeneye_description", "Sees farther.");
            Texts.Instance.SetText("traits_eagleeye_description", "Other.");
            Hover(keen);
            Hover(Trait("eagleeye"));
            // Restores the shared entry so later tests in the collection still see Sharp.
            Texts.Instance.SetText("traits_eagleeye_description", "Sharp.");
            Assert.Equal("Sees farther.", keen.Description);
            Assert.Equal("Sharp.", Trait("eagleeye").Description);
        }

        [Fact]
        public void SetTraitReenablesTheColliderOnlyWithoutATraitCard()
        {
            GameObject go = new GameObject("roll");
            TraitRollOver roll = go.AddComponent<TraitRollOver>();
            BoxCollider2D col = go.AddComponent<BoxCollider2D>();
            col.enabled = false;
            roll.SetTrait(new TraitData { Id = "x", TraitCard = new CardDataNew() }, 0);
            // When the trait has a TraitCard, the collider stays disabled.
            Assert.False(col.enabled);
            // Setting eagleeye by its id turns the collider back on.
            roll.SetTrait("eagleeye", 0);
            Assert.True(col.enabled);
            TraitData bare = new TraitData { Id = "bare" };
            // A trait with no KeyNotes or Activations gets both filled in instead of being left
            // null.
            PopupManager.Instance.SetTrait(bare, true);
            Assert.NotNull(bare.KeyNotes);
            Assert.NotNull(bare.Activations);
        }

        [Fact]
        public void AssignTraitClearsAStaleSlotZeroButKeepsAKnownOne()
        {
            SubClassData sc = Globals.Instance.GetSubClassData("ranger");
            Hero stale = new Hero { SubclassName = "Ranger", HeroData = new HeroData { HeroSubClass = sc }, Traits = new[] { "oldtrait", "", "" } };
            // oldtrait is not a known trait, so slot 0 is replaced and the change is logged under
            // SubclassName.
            stale.AssignTrait("eagleeye");
            Assert.Equal("eagleeye", stale.Traits[0]);
            Assert.Contains("[TraitFix] Ranger: slot0 'oldtrait' -> 'eagleeye'", f.Log);
            Hero kept = new Hero { HeroData = new HeroData { HeroSubClass = sc }, Traits = new[] { "quickshot", "", "" } };
            // quickshot is one of the imported traits, so slot 0 keeps it.
            kept.AssignTrait("eagleeye");
            Assert.Equal("quickshot", kept.Traits[0]);
        }

        [Fact]
        public void InitialUnlockCountsAsUnlocked()
        {
            Assert.True(PlayerManager.Instance.IsHeroUnlocked("ranger"));
            Assert.False(PlayerManager.Instance.IsHeroUnlocked("nosuchhero"));
        }

        [Fact]
        public void DescriptionsUseTargetWordingAndAuraIds()
        {
            CardRealtimeData card = (CardRealtimeData)f.Dict("_Cards")["longshot"];
            Assert.Equal("Deal 4 damage X = target's <sprite name=darkflame> charges", card.DescriptionNormalized);
            // The same text is stored in Globals under the card's id.
            Assert.Equal(card.DescriptionNormalized, Globals.Instance.CardsDescriptionNormalized["longshot"]);
        }

        [Fact]
        public void SpriteTagsNameAurasByKeyIdOrDisplayNameAndKeepUnknownOnes()
        {
            Texts.Instance.SetText("cards_c_tags_desc", "<sprite name={0}> <sprite name={1}> <sprite name={2}>");
            CardDataNew data = new CardDataNew();
            data.description.descriptionId = "c_tags_desc";
            data.description.descriptionArgs = new[] { "DARKFLAME", "Dark Flame", "Frost" };
            // Both the key id DARKFLAME and the display name Dark Flame resolve to darkflame,
            // while Frost matches neither and stays as written.
            Assert.Equal("<sprite name=darkflame> <sprite name=darkflame> <sprite name=Frost>", Describe(data));
        }

        [Fact]
        public void ItemWordingIsLeftAloneWhenATemplateIsEmpty()
        {
            CardDataNew data = new CardDataNew { item = (ItemData)f.Dict("_ItemDataSource")["quiver"] };
            // With the target template empty, the item's own wording must stay as it is instead of
            // being rewritten to target wording.
            Texts.Instance.SetText("cardsXEqualsTarget", "");
            string desc = Describe(data);
            // The template is restored before the assert, so a failing assert can't leave the
            // shared Texts entry empty for other tests.
            Texts.Instance.SetText("cardsXEqualsTarget", "X = target's {0} charges");
            Assert.Equal("X = your <sprite name=darkflame> charges", desc);
            data.item = (ItemData)f.Dict("_ItemDataSource")["rangerbow"];
            Assert.Equal("", Describe(data));
        }

        [Fact]
        public void EnchantmentXIsTheTargetsChargesTimesTheMultiplier()
        {
            NPC target = new NPC { Id = "target" };
            target.SetAuraTrait(null, "darkflame", 3, false);
            ItemData quiver = (ItemData)f.Dict("_ItemDataSource")["quiver"];
            new Item().DoItemData(target, "quiver", 0, null, "", quiver, new Hero(), 0, null, Enums.EventActivation.CastCard);
            // The next test shows a ratio of 1.5 (2 charges give 3, and 4 give 6), so the 3
            // charges here give 4.5, which ends up as the 5 that is added.
            Assert.Equal(3 + 5, target.GetAuraCharges("darkflame"));
        }

        [Fact]
        public void NestedItemCallsUseTheInnermostContext()
        {
            // The prefix and postfix are private and static, so they are called through
            // reflection. Each push through the prefix is paired with one pop through the postfix.
            MethodInfo push = typeof(ObeliskialContentCompat.ContentCompat).GetMethod("ItemDoItemDataCapturePrefix", BindingFlags.NonPublic | BindingFlags.Static);
            MethodInfo pop = typeof(ObeliskialContentCompat.ContentCompat).GetMethod("ItemDoItemDataReleasePostfix", BindingFlags.NonPublic | BindingFlags.Static);
            ItemData quiver = (ItemData)f.Dict("_ItemDataSource")["quiver"];
            NPC outer = new NPC(), inner = new NPC();
            outer.SetAuraTrait(null, "darkflame", 2, false);
            inner.SetAuraTrait(null, "darkflame", 4, false);
            push.Invoke(null, new object[] { outer, quiver });
            push.Invoke(null, new object[] { inner, quiver });
            // With inner pushed last, its 4 charges give 6. Popping it leaves outer's 2 charges,
            // which give 3, and an empty stack gives the base value 1.
            Assert.Equal(6, quiver.GetModifiedValue(1, quiver.AuracurseGain1SpecialValue, null, null));
            pop.Invoke(null, null);
            Assert.Equal(3, quiver.GetModifiedValue(1, quiver.AuracurseGain1SpecialValue, null, null));
            pop.Invoke(null, null);
            Assert.Equal(1, quiver.GetModifiedValue(1, quiver.AuracurseGain1SpecialValue, null, null));
            // With no context pushed and a default SpecialValues, passing inner as the last
            // argument still gives the base value.
            Assert.Equal(1, quiver.GetModifiedValue(1, default(SpecialValues), null, inner));
        }

        [Fact]
        public void HeroSelectionRebasesImportedFramesAndLogs()
        {
            Sprite centered = ((SkinData)f.Dict("_SkinDataSource")["huntress"]).SpritePortrait;
            HeroSelection hs = new GameObject("hs").AddComponent<HeroSelection>();
            hs.Init(Globals.Instance.GetSubClassData("ranger"), "huntress");
            hs.SetSprite(null, centered, centered);
            // borderSR is a private field, so the test reads it through reflection.
            SpriteRenderer border = (SpriteRenderer)typeof(HeroSelection).GetField("borderSR", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(hs);
            // The border gets a sprite rebased to pivot (86, 0) on its bottom edge, while the
            // imported sprite that was passed in keeps its pivot (86, 56).
            Assert.Equal(new Vector2(86f, 0f), border.sprite.pivot);
            Assert.Equal(new Vector2(86f, 56f), centered.pivot);
            new GameObject("popup").AddComponent<CharPopupMini>().SetPortrait(Globals.Instance.GetSubClassData("ranger"));
            foreach (string line in new[] { "[heroframe] border: rebased 'frame'", "[heroframe] SetSprite sub=ranger", "[heroframe] SetSpriteSilueta sub=ranger", "[heroskin] sub=ranger skin='huntress'", "[popup] portrait='portrait'", "[skin] 'rangerdefault' portrait='rangerportrait'", "[skin] skins=2 missing-portrait=0" })
                Assert.True(f.Log.Contains(line), line);
        }
    }
}
