// The host's part and no more: what the loader and the game do around the plug-in. It sets the
// BepInEx folder, creates the game's singletons, adds the plug-in to a GameObject (its Awake runs),
// lets the game build its content and steps that routine, then prints what the game now holds.
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exit code 2 means bad usage: anything other than exactly one argument naming an
            // existing folder.
            if (args.Length != 1 || !System.IO.Directory.Exists(args[0]))
            {
                Console.Error.WriteLine("usage: Host <BepInEx folder>");
                return 2;
            }
            // Made absolute so that the config paths built from it later do not depend on the
            // working directory. It is set before the plug-in is added, because AddComponent runs
            // the plug-in's Awake at once.
            Paths.BepInExRootPath = System.IO.Path.GetFullPath(args[0]);
            // Globals comes into being before the plug-in, as the game's singletons do before the
            // loader starts plug-ins.
            Globals globals = new GameObject("Globals").AddComponent<Globals>();
            new GameObject("BepInEx_Manager").AddComponent<ObeliskialContentCompat.ContentCompat>();
            Coroutine content = globals.CreateGameContent();
            // Drains the routine in one go instead of one step per frame. Yielded values are
            // ignored, so all content building finishes before anything is printed.
            while (content.Routine.MoveNext()) { }
            PrintGlobals(globals);
            PrintItemsSpritesAndClones(globals);
            // The game loads more clips later (a scene, a bundle); card sounds missing at import resolve then.
            new AudioClip { name = "latearrow" };
            // Only a name is set on these clips, and they exist before PrintCardSounds makes its
            // first sound lookup.
            new AudioClip { name = "latehowl" };
            PrintCardSounds(globals);
            Console.WriteLine("published trait ids: " + string.Join(",", Obeliskial_Content.Content.medsCustomTraitsSource));
            PlayGameCalls(globals);
            string config = System.IO.Path.Combine(Paths.BepInExRootPath, "config");
            // Only whether a marker file exists matters; its contents are never read.
            if (System.IO.File.Exists(System.IO.Path.Combine(config, "battle_trace.on")) || System.IO.File.Exists(System.IO.Path.Combine(config, "trait_dispatch_fix.on")))
                PlayBattleTurn(globals);
            return 0;
        }

        private static IDictionary Dict(Globals g, string field)
        {
            // Reads a private Globals field by name. A misspelt name makes GetField return null
            // and GetValue throw, and a field that is not an IDictionary fails the cast.
            return (IDictionary)typeof(Globals).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(g);
        }

        private static void PrintGlobals(Globals g)
        {
            // Dumps every private underscore-prefixed dictionary on Globals, one line per entry,
            // formatted by Describe. GetFields does not guarantee an order, so the order of
            // sections may vary.
            foreach (FieldInfo f in typeof(Globals).GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Where(f => f.Name.StartsWith("_") && typeof(IDictionary).IsAssignableFrom(f.FieldType)))
            {
                IDictionary dict = (IDictionary)f.GetValue(g);
                foreach (DictionaryEntry de in dict)
                    Console.WriteLine(f.Name + "[" + de.Key + "] " + Describe(de.Value));
            }
        }

        private static void PrintItemsSpritesAndClones(Globals g)
        {
            foreach (DictionaryEntry de in Dict(g, "_ItemDataSource"))
            {
                ItemData item = (ItemData)de.Value;
                // A null CardToGain prints as nothing after "cardToGain=", because concatenating a
                // null string adds nothing.
                Console.WriteLine("item " + de.Key + ": cardToGain=" + item.CardToGain?.id
                    + " cardToGainList=[" + string.Join(",", (item.CardToGainList ?? new System.Collections.Generic.List<CardDataNew>()).Select(c => c.id)) + "]");
            }
            foreach (string field in new[] { "_SubClassSource", "_SkinDataSource" })
                foreach (DictionaryEntry de in Dict(g, field))
                    foreach (FieldInfo f in de.Value.GetType().GetFields().Where(f => f.FieldType == typeof(Sprite)))
                    {
                        Sprite sp = (Sprite)f.GetValue(de.Value);
                        if (sp != null) Console.WriteLine("sprite " + de.Key + "." + f.Name + ": '" + sp.name + "' size=" + sp.bounds.size + " pivot=" + sp.pivot + " ppu=" + sp.pixelsPerUnit);
                    }
            foreach (DictionaryEntry de in Dict(g, "_SkinDataSource"))
            {
                GameObject go = ((SkinData)de.Value).SkinGo;
                if (go == null) continue;
                // GetComponentsInChildren(true) also lists inactive children. A figure at the root
                // prints an empty parent name.
                Console.WriteLine("skin " + de.Key + " figure '" + go.name + "' scale=" + go.transform.localScale + " under '" + go.transform.parent?.gameObject.name + "' renderers: "
                    + string.Join(", ", go.GetComponentsInChildren<SpriteRenderer>(true).Select(r => r.gameObject.name + "=" + r.sprite?.name)));
            }
        }

        private static void PrintCardSounds(Globals g)
        {
            SubClassData maleSub = (SubClassData)Dict(g, "_SubClassSource")["ranger"];
            // Instantiate copies the subclass so that marking the copy Female leaves the stored
            // "ranger" entry unchanged. The same card's sounds can then be asked for both ways.
            SubClassData femaleSub = UnityEngine.Object.Instantiate(maleSub);
            femaleSub.Female = true;
            Hero male = new Hero { Id = "male", HeroData = new HeroData { HeroSubClass = maleSub } };
            Hero female = new Hero { Id = "female", HeroData = new HeroData { HeroSubClass = femaleSub } };
            foreach (DictionaryEntry de in Dict(g, "_CardsSource"))
            {
                Cards.Data.SoundData sd = ((CardDataNew)de.Value).sounds;
                // The female release is looked up before the hit and the male release, which the
                // printed order hides.
                string first = "release(female)=" + sd.GetSoundRelease(female, null)?.name;
                Console.WriteLine("sounds " + de.Key + ": hit=" + sd.GetSoundHit()?.name + " " + first + " release(male)=" + sd.GetSoundRelease(male, null)?.name);
            }
        }

        // What the game calls on the imported content: hovers, unlocks, trait assignment, items, hero selection.
        private static void PlayGameCalls(Globals g)
        {
            foreach (DictionaryEntry de in Dict(g, "_Traits"))
            {
                TraitRollOver roll = new GameObject("trait").AddComponent<TraitRollOver>();
                roll.SetTrait((TraitData)de.Value, 0);
                // OnMouseEnter is non-public, so it is called by reflection as the engine would on
                // a hover. Shown then reports what the popup manager ended up displaying.
                typeof(TraitRollOver).GetMethod("OnMouseEnter", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(roll, null);
                Console.WriteLine("hover " + de.Key + ": " + PopupManager.Instance.Shown);
            }
            foreach (DictionaryEntry de in Dict(g, "_SubClass"))
            {
                SubClassData sc = (SubClassData)de.Value;
                Console.WriteLine("unlocked " + de.Key + ": " + PlayerManager.Instance.IsHeroUnlocked((string)de.Key));
                // Slot 0 already holds "oldtrait", and Hero.AssignTrait writes only an empty slot
                // of the trait's level. The printed list shows what the assignment left there.
                Hero hero = new Hero { Id = sc.Id, SubclassName = sc.SubClassName, HeroData = new HeroData { HeroSubClass = sc }, Traits = new[] { "oldtrait", "", "", "", "" } };
                hero.AssignTrait(sc.Trait0.Id);
                Console.WriteLine("assign " + de.Key + " level 0 over 'oldtrait': [" + string.Join(",", hero.Traits) + "]");
                new GameObject("heroselection").AddComponent<HeroSelection>().Init(sc, "huntress");
                new GameObject("charpopup").AddComponent<CharPopupMini>().SetPortrait(sc);
            }
            foreach (DictionaryEntry de in Dict(g, "_ItemDataSource"))
            {
                ItemData item = (ItemData)de.Value;
                // Only items that both set an aura and gain one are tried, since the measurement
                // needs both ids.
                if (item.AuraCurseSetted == null || item.AuracurseGain1 == null) continue;
                NPC target = new NPC { Id = "target" };
                target.SetAuraTrait(null, item.AuraCurseSetted.Id, 3, false);
                int before = target.GetAuraCharges(item.AuracurseGain1.Id);
                new Item().DoItemData(target, item.Id, 0, null, "", item, new Hero { Id = "hero" }, 0, null, item.Activation);
                // The printed gain is after minus before, so it counts only what DoItemData added,
                // e.g. before 0 and after 3 prints +3.
                Console.WriteLine("item " + de.Key + " on a target with 3 " + item.AuraCurseSetted.Id + ": +" + (target.GetAuraCharges(item.AuracurseGain1.Id) - before) + " " + item.AuracurseGain1.Id);
            }
        }

        // One battle turn: the match coroutine with its decks, frames of Update, a trait fired, a game log line, an engine error.
        private static void PlayBattleTurn(Globals g)
        {
            // Awake makes this the MatchManager.Instance that trait dispatch reads.
            MatchManager mm = new GameObject("MatchManager").AddComponent<MatchManager>();
            SubClassData sc = g.GetSubClassData("ranger");
            Hero hero = new Hero
            {
                Id = "ranger", SubclassName = sc.SubClassName, HeroData = new HeroData { HeroSubClass = sc },
                Traits = new[] { sc.Trait0.Id, sc.Trait1A.Id, sc.Trait1B.Id },
                Cards = sc.Cards.SelectMany(c => Enumerable.Repeat(c.Card.id, c.UnitsInDeck)).ToList(),
                HeroItem = new GameObject("heroitem").AddComponent<CharacterItem>(),
            };
            // The collection initializer adds the two "bite" ids to the list Character already
            // creates, rather than replacing it.
            mm.SetTeams(new Character[] { hero }, new Character[] { new NPC { Id = "wolf", NpcData = (NPCData)Dict(g, "_NPCs")["wolf"], Cards = { "bite", "bite" } } });
            IEnumerator match = mm.Start();
            // Each step of the match coroutine gets a new frame number and an Update, as the
            // engine would run them.
            while (match.MoveNext()) { Time.frameCount++; mm.Update(); }
            for (int i = 0; i < 120; i++) { Time.frameCount++; mm.Update(); }
            // BeginTurn has already fired during the coroutine. ActivateTrait returns true once
            // any matching trait is handed to DoTrait, even when DoTrait skips a trait already
            // fired since the last card; the "powerful" charges show whether it really ran.
            bool fired = hero.ActivateTrait(Enums.EventActivation.BeginTurn, null, 0, "");
            mm.EndTurn(false);
            Functions.DebugLogGD("DealNewCard for ranger: deck empty", "trace");
            Functions.DebugLogGD("[DoItem] quiver fired", "");
            Functions.DebugLogGD("a line without a key", "");
            Functions.DebugLogGD("[turn] " + new string('x', 400), "");
            UnityEngine.Debug.LogError("sample engine error");
            // Hand and deck are counted after the draw at turn start, e.g. a 15-card deck drawing
            // 5 prints hand=5 deck=10.
            Console.WriteLine("battle: hand=" + hero.BattleCards.GetPile(BattleMatch.DeckType.Hand).Count + " deck=" + hero.BattleCards.GetPile(BattleMatch.DeckType.Deck).Count
                + " trait fired again=" + fired + " powerful=" + hero.GetAuraCharges("powerful") + " fired since last card=[" + string.Join(",", mm.ItemTraitsActivatedSinceLastCardCast) + "]");
        }

        private static string Describe(object o)
        {
            // CardRealtimeData is matched first. A list is joined by its elements' ToString, and
            // null prints as nothing.
            switch (o)
            {
                case Cards.CardRealtimeData c:
                    return "name='" + c.CardName + "' fluff='" + c.Fluff + "' cost=" + c.EnergyCost + " class=" + c.CardClass
                        + " types=" + string.Join("/", c.GetCardTypes()) + " description='" + c.DescriptionNormalized + "'"
                        + " rare=" + c.Data.upgrade?.upgradesToRare?.id
                        + " adds=[" + string.Join(",", (c.Data.cardManagement?.addCardList ?? new CardDataNew[0]).Select(x => x.id)) + "]";
                case TraitData t:
                    return "'" + t.TraitName + "': " + t.Description;
                case SubClassData s:
                    return s.SubClassName + " class=" + s.HeroClass + "/" + s.HeroClassSecondary + " unlock=" + s.InitialUnlock
                        + " traits=" + string.Join(",", new[] { s.Trait0, s.Trait1A, s.Trait1B }.Select(t => t?.Id ?? "-"))
                        + " item=" + s.Item?.Id + " cards=" + (s.Cards?.Length ?? 0) + " singularity=" + (s.CardsSingularity?.Length ?? 0);
                case System.Collections.IList l:
                    return "[" + string.Join(",", l.Cast<object>()) + "]";
                default:
                    return o?.ToString();
            }
        }
    }
}
