/*
 * Checks what the plugin import left in the game's data. It reads each source dictionary from the
 * shared fixture by name and id, and reads the import log through f.Log. The tests cover item and
 * card links, PNG sprites with their pixel sizes and pivots, a cloned and reskinned GameObject,
 * sound clips found at import or later at play time, and the list of trait ids.
 */
using System.Linq;
using Cards.Data;
using UnityEngine;
using UnityEngine.U2D.Animation;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Tests in one xUnit collection share its fixture and never run in parallel with each other.
    /// These tests need that, because they create clips and read data that other tests change.
    /// </summary>
    [Collection("plugin")]
    public class ContentTests
    {
        private readonly PluginFixture f;
        public ContentTests(PluginFixture fixture) { f = fixture; }

        private SubClassData Ranger { get { return (SubClassData)f.Dict("_SubClassSource")["ranger"]; } }
        private SoundData Sounds(string card) { return ((CardDataNew)f.Dict("_CardsSource")[card]).sounds; }

        [Fact]
        public void InlineItemsJoinItemDataWithTheirCards()
        {
            ItemData bow = (ItemData)f.Dict("_ItemDataSource")["huntersbow"];
            Assert.Same(bow, Ranger.Item);
            Assert.Same(f.Dict("_CardsSource")["longshot"], bow.CardToGain);
            Assert.Equal(new[] { "arrowshot" }, bow.CardToGainList.Select(c => c.id));
            ItemData quiver = (ItemData)f.Dict("_ItemDataSource")["quiver"];
            Assert.Same(quiver, ((CardDataNew)f.Dict("_CardsSource")["longshot"]).item);
            Assert.Same(f.Dict("_CardsSource")["volley"], quiver.CardToGain);
        }

        [Fact]
        public void PngsDecodeAndJsonNamesThem()
        {
            Assert.Equal("portrait", Ranger.SpritePortrait.name);
            Assert.Equal(new Vector2(330f, 516f), Ranger.SpritePortrait.rect.size);
            // The texture holds 330 × 516 = 170,280 pixels, and the first pixel's blue channel is
            // 200.
            Assert.Equal(516 * 330, Ranger.SpritePortrait.texture.GetPixels32().Length);
            Assert.Equal(200, Ranger.SpritePortrait.texture.GetPixels32()[0].b);
            Assert.Equal("bowicon", Ranger.SpriteSilueta.name);
            Assert.Contains("[sprite] 'notes' is not an image", f.Log);
            Assert.Contains("custom png sprites loaded: 2", f.Log);
        }

        [Fact]
        public void SlotRuleGivesPortraitsAndFramesTheirSizeAndPivot()
        {
            Sprite portrait = Ranger.SpritePortrait;
            // At 300 pixels per unit, the 330 × 516 portrait measures 330/300 = 1.10 by 516/300 =
            // 1.72 units, and its pivot (165, 258) is its exact centre in pixels.
            Assert.Equal(300f, portrait.pixelsPerUnit, 3);
            Assert.Equal(1.10f, portrait.bounds.size.x, 3);
            Assert.Equal(1.72f, portrait.bounds.size.y, 3);
            Assert.Equal(new Vector2(165f, 258f), portrait.pivot);
            Assert.Equal(new Vector2(86f, 0f), Ranger.SpriteBorder.pivot);
            Assert.Equal(1.72f, Ranger.SpriteBorder.bounds.size.x, 3);
            SkinData skin = (SkinData)f.Dict("_SkinDataSource")["huntress"];
            Assert.Equal(new Vector2(86f, 56f), skin.SpritePortrait.pivot);
        }

        [Fact]
        public void GameObjectCloneIsScaledFlippedAndReskinned()
        {
            GameObject clone = ((SkinData)f.Dict("_SkinDataSource")["huntress"]).SkinGo;
            GameObject original = Ranger.GameObjectAnimated;
            Assert.Equal("huntressfigure", clone.name);
            Assert.Equal("Obeliskial_ModPrefabs", clone.transform.parent.gameObject.name);
            // An x scale of -1.2 means the clone is scaled by 1.2 and mirrored, while y stays at
            // 1.
            Assert.Equal(-1.2f, clone.transform.localScale.x, 3);
            Assert.Equal(1f, clone.transform.localScale.y, 3);
            SpriteRenderer[] renderers = clone.GetComponentsInChildren<SpriteRenderer>(true);
            // Only the renderer that has a SpriteSkin is reskinned to frame; the shadow renderer
            // keeps its own sprite.
            Assert.Equal("frame", renderers.Single(r => r.GetComponent<SpriteSkin>() != null).sprite.name);
            Assert.Equal("rangershadow", renderers.Single(r => r.GetComponent<SpriteSkin>() == null).sprite.name);
            // The original keeps both of its sprites and a scale of 1, so the changes to the clone
            // did not reach it.
            Assert.Equal(new[] { "rangerbody", "rangershadow" }, original.GetComponentsInChildren<SpriteRenderer>(true).Select(r => r.sprite.name));
            Assert.Equal(1f, original.transform.localScale.x);
        }

        [Fact]
        public void BaseObjectFallsBackToTheShortestNameHoldingTheId()
        {
            GameObject wolf = ((NPCData)f.Dict("_NPCsSource")["wolf"]).GameObjectAnimated;
            // wolfclone is expected as the shortest object name that contains the id wolf.
            Assert.Equal("wolfclone", wolf.name);
            Assert.Equal("Obeliskial_ModPrefabs", wolf.transform.parent.gameObject.name);
            Assert.Contains("[GO] loaded 2 gameObject retexture(s)", f.Log);
        }

        [Fact]
        public void SoundsResolveAtImportAndWhenPlayed()
        {
            SoundData s = Sounds("longshot");
            // Three sources are expected here: an entry in the audio library, a clip found by
            // name, and a clip loaded from a Resources path.
            Assert.Same(AudioManager.Instance.audioLibrary["bowhit"], s.soundHit);
            Assert.Equal("Arrow_Release", s.soundRelease.name);
            Assert.Same(Resources.Load<AudioClip>("Audio/wolfhowl"), s.soundReleaseFemale);
            SoundData late = Sounds("longshotrare");
            Assert.Null(late.soundRelease);
            // These clips exist only after the import, so GetSoundRelease must find them at play
            // time, and it picks the female clip when the subclass is Female.
            new AudioClip { name = "latearrow" };
            new AudioClip { name = "latehowl" };
            Hero female = new Hero { HeroData = new HeroData { HeroSubClass = new SubClassData { Female = true } } };
            Assert.Equal("latehowl", late.GetSoundRelease(female, null).name);
            Assert.Equal("latearrow", late.GetSoundRelease(new Hero(), null).name);
            // The clips found at play time are written back into the fields, so later reads see
            // them directly.
            Assert.Equal("latehowl", late.soundReleaseFemale.name);
            Assert.Equal("latearrow", late.soundRelease.name);
        }

        [Fact]
        public void MissingClipIsWarnedOnceAndLookedUpThreeTimesAtMost()
        {
            SoundData late = Sounds("longshotrare");
            Assert.Null(late.GetSoundHit());
            Assert.Null(late.GetSoundHit());
            // The clip is made just before the third call, yet that call still gets null. The miss
            // is not looked up again, and only one warning is logged.
            new AudioClip { name = "neverthere" };
            Assert.Null(late.GetSoundHit());
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(f.Log, "audio clip not found: 'neverthere'"));
        }

        [Fact]
        public void ImportedTraitIdsArePublishedInTheSameList()
        {
            // Assert.Same shows the import adds to the list that existed before it rather than
            // replacing it.
            Assert.Same(f.TraitIdsBeforeImport, Obeliskial_Content.Content.medsCustomTraitsSource);
            Assert.Equal(new[] { "eagleeye", "quickshot" }, f.TraitIdsBeforeImport.OrderBy(x => x));
        }
    }
}
