/*
 * Builds a throwaway BepInEx tree in the temp folder and fills one content mod with JSON, sprites
 * and translation files, most of them deliberately odd. It then starts the plug-in the way the
 * host would and runs the game's content routine to the end. All of this happens in the
 * constructor. Console output goes into a shared writer that tests read through Log, and Dict
 * exposes Globals' private dictionaries. The order of steps matters: files first, then the root
 * path, the Globals singleton and the plug-in, and the content routine last.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Starts the plug-in once a process, as the host does: writes a BepInEx folder, creates the
    /// game's singletons, adds the plug-in to a GameObject and steps the game's content routine.
    /// </summary>
    public sealed class PluginFixture
    {
        /// <summary>
        /// A new GUID per run gives a fresh folder, so files left from earlier runs can't change
        /// what gets imported.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "contentcompat-" + Guid.NewGuid().ToString("N"));
        public readonly StringWriter Output = new StringWriter();
        public readonly Globals Globals;
        public readonly System.Collections.Generic.List<string> TraitIdsBeforeImport;

        public PluginFixture()
        {
            string mod = Path.Combine(Root, "config", "Obeliskial_importing", "testmod");
            // Uses a single "Activation" string and a single KeyNotes string to exercise aliases
            // and conversion to lists.
            Write(mod, "trait/eagleeye.json", "{ \"ID\": \"eagleeye\", \"TraitName\": \"Eagle Eye\", \"Description\": \"Aim.\", \"Activation\": \"BeginTurn\", \"KeyNotes\": \"focused\" }");
            Write(mod, "trait/quickshot.json", "{ \"ID\": \"quickshot\", \"TraitName\": \"Quicker Shot\", \"KeyNotes\": [\"focused\", \"steady\"] }");
            // Truncated JSON that the import has to skip and log, not fail on.
            Write(mod, "trait/bad.json", "{ \"ID\": ");
            Write(mod, "keynotes/focused.json", "{ \"ID\": \"focused\" }");
            Write(mod, "keynotes/steady.json", "{ \"ID\": \"steady\" }");
            Write(mod, "perk/sharp.json", "{}");
            // The Item value is JSON nested inside a string, and its CardToGainList includes an id
            // that no card file defines.
            Write(mod, "subclass/rangerfile.json", "{ \"SubClassName\": \"Ranger\", \"HeroClassSecondary\": \"Warrior\", \"Blocked\": true, \"AutoUnlock\": true, \"Trait0\": \"eagleeye\", "
                + "\"Item\": \"{\\\"ID\\\": \\\"huntersbow\\\", \\\"CardToGain\\\": \\\"longshot\\\", \\\"CardToGainList\\\": [\\\"arrowshot\\\", \\\"nosuchcard\\\"]}\", "
                + "\"SpritePortrait\": \"portrait\", \"SpriteBorder\": \"frame\", \"SpriteSilueta\": \"bowicon\" }");
            Write(mod, "skin/huntress.json", "{ \"SkinSubclass\": \"ranger\", \"SkinGo\": \"huntressfigure\", \"SpritePortrait\": \"frame\" }");
            Write(mod, "npc/wolf.json", "{ \"GameObjectAnimated\": \"wolfclone\" }");
            Write(mod, "gameObject/huntress.json", "{ \"BaseGameObjectID\": \"rangerfigure\", \"NewGameObjectID\": \"huntressfigure\", \"ScaleX\": 1.2, \"Flip\": true, \"SpriteToUse\": \"frame\" }");
            Write(mod, "gameObject/wolf.json", "{ \"BaseGameObjectID\": \"figure\", \"NewGameObjectID\": \"wolfclone\" }");
            Write(mod, "sprite/notes.png", "not an image");
            Write(Path.Combine(Root, "plugins", "textmod"), "moretranslations.txt", "");
            Write(Path.Combine(Root, "plugins", "textmod"), "English_traits.txt", "Eagle Eye=Hawk Eye\nEagle Eye_description=Sharp.\nnoequals\n=empty\n");
            Write(Path.Combine(Root, "plugins", "othermod"), "English_traits.txt", "Quick Shot=Not read\n");
            // Real images are copied from the test output's data folder, unlike notes.png, which
            // has an image extension but holds text.
            foreach (string png in new[] { "portrait.png", "frame.png" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, "data", png), Path.Combine(mod, "sprite", png));
            // Mixes a snake-case name, a nested description object, a property no card has, and a
            // number where a class name is expected, which together drive the skip counts.
            Write(mod, "card/longshot.json", "{ \"id\": \"longshot\", \"cardName\": \"Long Shot\", \"cardClass\": \"Scout\", \"cardTypes\": [\"Ranged_Attack\"], \"energy_cost\": \"2\", "
                + "\"description\": { \"descriptionId\": \"c_arrowshot_desc\" }, \"upgradesToRare\": \"longshotrare\", \"addCardList\": [\"arrowshot\", \"nosuchcard\", \"longshotrare\"], \"unknownProperty\": 1, \"cardClassSecondary\": 3, "
                + "\"item\": \"{\\\"ID\\\": \\\"quiver\\\", \\\"CardToGain\\\": \\\"volley\\\", \\\"AuraCurseSetted\\\": \\\"darkflame\\\", \\\"AuracurseGain1\\\": \\\"darkflame\\\", "
                + "\\\"AuracurseGain1SpecialValue\\\": {\\\"Use\\\": true, \\\"Name\\\": \\\"AuracurseSetCharges\\\", \\\"Multiplier\\\": 1.5}}\", \"sounds\": { \"soundHit\": \"bowhit\", \"soundRelease\": \"arrow release\", \"soundReleaseFemale\": \"wolfhowl\" } }");
            // energyCost "x" cannot become a number.
            Write(mod, "card/longshotrare.json", "{ \"id\": \"longshotrare\", \"cardName\": \"Long Shot\", \"cardUpgraded\": \"Rare\", \"upgradedFrom\": \"longshot\", \"energyCost\": \"x\", \"cardManagement\": { \"addCardList\": [\"volley\", \"longshotrare\"] }, "
                + "\"soundHit\": \"neverthere\", \"soundRelease\": \"latearrow\", \"soundReleaseFemale\": \"latehowl\" }");
            Write(mod, "card/volley.json", "{ \"energyCost\": 1 }");
            Write(mod, "card/broken.json", "{ \"id\": ");
            // Redirected before the plug-in starts so that its start-up messages are captured; the
            // synchronized wrapper lets output from other threads be written safely.
            Console.SetOut(TextWriter.Synchronized(Output));
            TraitIdsBeforeImport = Obeliskial_Content.Content.medsCustomTraitsSource;
            // This must be set before the plug-in component is added so that its config folder
            // resolves inside Root.
            Paths.BepInExRootPath = Root;
            Globals = new GameObject("Globals").AddComponent<Globals>();
            // Adding the component is what runs the plug-in's start-up; Globals must already exist
            // at this point.
            new GameObject("BepInEx_Manager").AddComponent<ObeliskialContentCompat.ContentCompat>();
            Coroutine content = Globals.CreateGameContent();
            // Drains the routine synchronously, with no Unity player loop. Only the outer
            // enumerator is stepped, and anything it yields is not iterated.
            while (content.Routine.MoveNext()) { }
        }

        private static void Write(string mod, string relative, string text)
        {
            string path = Path.Combine(mod, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        public string Log { get { return Output.ToString(); } }

        public IDictionary Dict(string field)
        {
            // Reads a private instance field by name; a wrong name makes GetField return null and
            // the call throw.
            return (IDictionary)typeof(Globals).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Globals);
        }
    }

    /// <summary>
    /// xUnit creates the fixture once and shares it with every class in the "plugin" collection,
    /// and tests in one collection do not run in parallel.
    /// </summary>
    [CollectionDefinition("plugin")]
    public class PluginCollection : ICollectionFixture<PluginFixture> { }
}
