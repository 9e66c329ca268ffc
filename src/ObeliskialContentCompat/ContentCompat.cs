using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Cards;

namespace ObeliskialContentCompat
{
    /// <summary>
    /// Loads Obeliskial_importing JSON, sprites and game-object retextures into
    /// Globals, and patches trait hover texts, hero frames, card descriptions
    /// and sounds for the imported content.
    /// </summary>
    [BepInPlugin("com.fenvetra.obeliskialcontent", "Obeliskial Content (Compat)", "1.7.11.0")]
    [BepInProcess("AcrossTheObelisk.exe")]
    [BepInDependency("com.fenvetra.obeliskialessentials", BepInDependency.DependencyFlags.HardDependency)]
    public class ContentCompat : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned from the plugin's Logger at the start of Awake; Trace, the import and the
        /// patches all write through it, and ImportAll also hands it to CardImporter.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Created in Awake and kept for the run; PatchRoutineMoveNext, PatchDynamicEnchantmentX
        /// and PatchSoundLazyResolve patch through it, while the trace helpers receive their
        /// Harmony as a parameter.
        /// </summary>
        private static Harmony harmony;

        // Per-language trait names and descriptions from mods that ship a
        // moretranslations.txt; read once, on first use.
        private static bool ModTraitTextsLoaded;
        // Count of stale slot-0 traits cleared by HeroAssignTraitPrefix.
        private static int traitMigrations = 0;
        // The trace flag (config/battle_trace.on) is checked once per run.
        private static bool traceStateChecked;
        /// <summary>
        /// Cached answer of TraceEnabled, valid once traceStateChecked is true.
        /// </summary>
        private static bool traceOn;
        /// <summary>
        /// Checks for the flag file only on the first call and then returns the cached answer, so
        /// creating or deleting the file later in the run has no effect until the game restarts.
        /// Awake calls it during startup, which fixes the value for the session. An error while
        /// checking counts as tracing off.
        /// </summary>
        private static bool TraceEnabled()
        {
            if (traceStateChecked) return traceOn;
            try
            {
                traceOn = System.IO.File.Exists(System.IO.Path.Combine(
                    System.IO.Path.Combine(Paths.BepInExRootPath, "config"), "battle_trace.on"));
            }
            catch { traceOn = false; }
            traceStateChecked = true;
            return traceOn;
        }
        /// <summary>
        /// Counts every Trace call made while tracing is on, including calls with a null message,
        /// because the increment comes before the null check.
        /// </summary>
        private static int traceCount = 0;
        // The trace stops after 60000 lines.
        private static void Trace(string msg)
        {
            if (!TraceEnabled()) return; // zero cost when flagged off
            // Post-increment: calls pass while the count before incrementing is 0 to 60000, so at
            // most 60001 calls get through, and every later call returns here.
            if (traceCount++ > 60000) return;
            if (msg == null) return;
            Log.LogInfo("[trace] " + msg);
        }
        /// <summary>
        /// Keywords matched as case-insensitive substrings anywhere in a debug line; a single match
        /// is enough to keep the line.
        /// </summary>
        private static readonly string[] TraceKeys = new string[] {
            "NEXTTURN","ENDTURNCO","NET_ShareDecks","BeginMatch","GenerateDecks","CURRENT ROUND","BEGIN COMBAT",
            "PreBeginCombat","EXAUSTED","InitTeams","LoadTurnData","NewGame","Draw","EXCEPTION",
            "CORRUPTION","SyncCode","Waiting exit","Waitexecution","CombatBeforeCharMoves","DealCards","GenerateNewCard",
            "BeginTurn","STOP COROUTINES","SKIP TURN","DealNewCard","CantDraw","PassTurn","DrawCards","HAND"
        };

        /// <summary>
        /// Prefix on Functions.DebugLogGD: while tracing is on, lines that match
        /// one of the trace keywords are copied into the trace.
        /// </summary>
        private static void DebugLogGdPrefix(string str, string type)
        {
            // Only lines sent through Functions.DebugLogGD while tracing is on are considered;
            // this prefix returns void, so the game's own logging still runs afterwards.
            if (!TraceEnabled() || str == null) return;
            bool keep = false;
            // Bracket-prefixed lines are always kept, except [DoItem ones.
            if (str.Length > 1 && str[0] == '[' && str.IndexOf("[DoItem", StringComparison.OrdinalIgnoreCase) != 0)
            {
                keep = true;
            }
            if (!keep)
            {
                // The keyword scan gives other lines a second chance: '[DoItem Draw' is kept
                // because it contains 'Draw'. The loop stops at the first keyword that matches.
                for (int i = 0; i < TraceKeys.Length; i++)
                {
                    if (str.IndexOf(TraceKeys[i], StringComparison.OrdinalIgnoreCase) >= 0) { keep = true; break; }
                }
            }
            if (!keep) return;
            // Long lines are cut to their first 300 characters plus '...', so the text part is at
            // most 303 characters.
            if (str.Length > 300) str = str.Substring(0, 300) + "...";
            // Produces '[gd:type] text' when a type is given and '[gd] text' when it is null or
            // empty.
            Trace("[gd" + (string.IsNullOrEmpty(type) ? "" : ":" + type) + "] " + str);
        }

        private static void TraceMilestone(string name)
        {
            Trace("[battle] " + name);
        }

        /// <summary>
        /// Traces one line with, for each hero and then each NPC slot, the size of the character's
        /// Cards list and of its battle Deck pile as ' cards-&gt;deck', or ' -' for an empty slot.
        /// Two heroes holding 15 cards, the second with an empty Deck pile, read 'heroCards
        /// 15-&gt;15 15-&gt;0'. A failure while probing is traced instead of thrown, so the patched
        /// method is not interrupted.
        /// </summary>
        private static void DeckSizes(MatchManager mm, string tag)
        {
            try
            {
                BattleMatch.Team heroes = mm.GetTeamHero();
                BattleMatch.Team npcs = mm.GetTeamNPC();
                string heroCards = "";
                if (heroes != null)
                {
                    for (int i = 0; i < heroes.Count; i++)
                    {
                        Character ch = heroes[i];
                        heroCards += ch == null ? " -" : " " + ch.Cards.Count + "->" + ch.BattleCards.GetPile(BattleMatch.DeckType.Deck).Count;
                    }
                }
                string npcCards = "";
                if (npcs != null)
                {
                    for (int i = 0; i < npcs.Count; i++)
                    {
                        Character ch = npcs[i];
                        npcCards += ch == null ? " -" : " " + ch.Cards.Count + "->" + ch.BattleCards.GetPile(BattleMatch.DeckType.Deck).Count;
                    }
                }
                Trace("[battle] " + tag + " heroCards" + heroCards + " | npcCards" + npcCards);
            }
            catch (Exception e) { Trace("[battle] " + tag + " deck probe failed: " + e.Message); }
        }

        // Last seen state per coroutine state machine, so only changes are traced.
        private static readonly Dictionary<string, int> CoParked = new Dictionary<string, int>();
        /// <summary>
        /// CoResumed holds the last state seen by the MoveNext prefix and CoParked the last one
        /// seen by the postfix. Both are keyed by the state machine's type name, so two running
        /// instances of one coroutine share an entry, and neither dictionary is ever cleared.
        /// </summary>
        private static readonly Dictionary<string, int> CoResumed = new Dictionary<string, int>();

        /// <summary>
        /// Prefix on each probed MoveNext: reads the state the machine is about to resume from and
        /// traces it only when it differs from the last resume state recorded for that type name.
        /// </summary>
        private static void CoMoveNextPrefix(object __instance)
        {
            if (!TraceEnabled() || __instance == null) return;
            string name = __instance.GetType().Name;
            int state = CoState(__instance);
            // Once the BeginMatch state machine is seen resuming with state 11, CoHunting turns on
            // and SetActiveProbe starts tracing every GameObject.SetActive call; nothing in this
            // class turns it off again.
            if (name.StartsWith("<BeginMatch>", StringComparison.Ordinal) && state == 11) CoHunting = true;
            int prev;
            // A repeat of the same state, such as a coroutine that keeps yielding at one point
            // frame after frame, is not traced again.
            if (CoResumed.TryGetValue(name, out prev) && prev == state) return;
            CoResumed[name] = state;
            Trace("[co] " + name + " resume #" + state);
        }

        /// <summary>
        /// Finalizer on each probed MoveNext: traces the exception and the state at which it was
        /// thrown, then returns the exception unchanged so the coroutine fails exactly as it would
        /// without the probe.
        /// </summary>
        private static Exception CoMoveNextFinalizer(object __instance, Exception __exception)
        {
            if (TraceEnabled() && __instance != null)
            {
                string name = __instance.GetType().Name;
                if (__exception != null)
                {
                    Trace("[co] " + name + " THREW at #" + CoState(__instance) + ": " + Describe(__exception));
                }
            }
            return __exception;
        }

        /// <summary>
        /// Set by CoMoveNextPrefix and read by SetActiveProbe.
        /// </summary>
        private static bool CoHunting = false;

        /// <summary>
        /// Set once the isolated probes have run, so they run at most once per game session.
        /// </summary>
        private static bool isolatedProbeDone = false;
        private static bool tracingWarmaiden = false;
        /// <summary>
        /// Called from the heartbeat with the current hero. The done flag is set before any probe
        /// runs, so a probe that throws is not retried; each probe has its own try block, so one
        /// failure does not stop the others. P6 runs second, between P1 and P2.
        /// </summary>
        private static void RunIsolatedProbes(Character c)
        {
            if (isolatedProbeDone || c == null) return;
            if (!TraceEnabled()) return;
            isolatedProbeDone = true;
            Trace("[iso] probing with " + c.Id);
            try { Trace("[iso] P1 " + ProbeEffectCharges(c)); } catch (Exception e) { Trace("[iso] P1 FAILED: " + Describe(e)); }
            try { Trace("[iso] P6 " + ProbeTraitText(c)); } catch (Exception e) { Trace("[iso] P6 FAILED: " + Describe(e)); }
            try { Trace("[iso] P2 " + ProbeSetAuraTrait(c)); } catch (Exception e) { Trace("[iso] P2 FAILED: " + Describe(e)); }
            try { Trace("[iso] P3 " + ProbeScrollCombatText(c)); } catch (Exception e) { Trace("[iso] P3 FAILED: " + Describe(e)); }
            try { Trace("[iso] P4 " + ProbePlayEffectAC(c)); } catch (Exception e) { Trace("[iso] P4 FAILED: " + Describe(e)); }
            try { Trace("[iso] P5 " + ProbeWarmaiden(c)); } catch (Exception e) { Trace("[iso] P5 FAILED: " + Describe(e)); }
        }
        // Prefix on MatchManager.Update: a state snapshot every 60 frames.
        private static int lastBeatFrame = -999;
        /// <summary>
        /// Prefix on MatchManager.Update; it returns void, so Update always runs afterwards.
        /// </summary>
        private static void MatchUpdateHeartbeat()
        {
            if (!TraceEnabled()) return;
            int frame = Time.frameCount;
            // lastBeatFrame starts at -999, so the first Update with tracing on always snapshots;
            // after a snapshot at frame 1000 the next one comes at frame 1060 or later.
            if (frame - lastBeatFrame < 60) return;
            lastBeatFrame = frame;
            try { Trace(Snapshot()); } catch (Exception e) { Trace("[hb] " + e.Message); }
            try {
                MatchManager mm = MatchManager.Instance;
                if (mm != null)
                {
                    // theHero is a private field read through Traverse; the isolated probes need a
                    // non-null hero, and any failure here is dropped.
                    Character h = new HarmonyLib.Traverse(mm).Field("theHero").GetValue<Character>();
                    if (h != null) RunIsolatedProbes(h);
                }
            } catch { }
        }

        /// <summary>
        /// Reads MatchManager's private fields through Traverse to build one '[hb]' line. Values
        /// that cannot be read show as '-' when absent, '?' when reading threw, or '!' plus the
        /// exception type for the draw count; fields that are not collections give a count of -1.
        /// </summary>
        private static string Snapshot()
        {
            MatchManager mm = MatchManager.Instance;
            if (mm == null) return "[hb] no match manager";
            HarmonyLib.Traverse t = new HarmonyLib.Traverse(mm);
            Character h = t.Field("theHero").GetValue<Character>();
            Character n = t.Field("theNPC").GetValue<Character>();
            string heroItem = h == null ? "-" : (h.HeroItem == null ? "null" : "ok");
            string dying = "-";
            // Casts the hero item to CharacterItem to read IsDying; a failing cast or read shows
            // '?'.
            try { if (h != null && h.HeroItem != null) { dying = ((CharacterItem)h.HeroItem).IsDying.ToString(); } } catch { dying = "?"; }
            string drawCards = "-";
            string skip = "-";
            try { if (h != null) { drawCards = h.GetDrawCardsTurn().ToString(); skip = h.HasEffectSkipsTurn().ToString(); } }
            catch (Exception ex) { drawCards = "!" + ex.GetType().Name; }
            string evs = "";
            try {
                // Lists at most the first four queued events, each followed by a comma.
                System.Collections.IList events = t.Field("eventList").GetValue<object>() as System.Collections.IList;
                if (events != null && events.Count > 0)
                    for (int i = 0; i < events.Count && i < 4; i++) evs += events[i] + ",";
            } catch { }
            string script = "-";
            try { script = t.Field("newTurnScript").GetValue<NewTurn>() == null ? "NULL" : "ok"; } catch { script = "?"; }
            // eventList and ctQueue are each read twice, once for the type test and once for the
            // count; the three time values are printed with two decimals.
            return string.Format("[hb] status={0} round={1} heroActive={2} exec={3} death={4} kill={5} tut={6} events={7}[{8}] ctQueue={9} gen={10} heroTurn={11} reset={12} draw={13} skip={14} script={15} ts={16:F2} t={17:F2} rt={18:F2} theHero={19}(item:{20},dying:{21}) theNPC={22}",
                t.Field("gameStatus").GetValue<object>(), t.Field("currentRound").GetValue<object>(),
                t.Field("heroActive").GetValue<object>(), t.Field("waitExecution").GetValue<object>(),
                mm.waitingDeathScreen, t.Field("waitingKill").GetValue<object>(), mm.waitingTutorial,
                t.Field("eventList").GetValue<object>() is System.Collections.ICollection ? ((System.Collections.ICollection)t.Field("eventList").GetValue<object>()).Count : -1, evs,
                t.Field("ctQueue").GetValue<object>() is System.Collections.ICollection ? ((System.Collections.ICollection)t.Field("ctQueue").GetValue<object>()).Count : -1,
                t.Field("generatedCardTimes").GetValue<object>(), t.Field("heroTurn").GetValue<object>(),
                t.Field("cardsWaitingForReset").GetValue<object>(),
                drawCards, skip, script,
                Time.timeScale, Time.time, Time.realtimeSinceStartup,
                h == null ? "-" : h.Id, heroItem, dying, n == null ? "-" : n.Id);
        }

        /// <summary>
        /// Maps each method patched by PatchTraceLabel to its label, so one shared TraceLabel
        /// prefix serves all of them.
        /// </summary>
        private static readonly Dictionary<MethodBase, string> TraceLabelMap = new Dictionary<MethodBase, string>();

        /// <summary>
        /// Patches one method with the TraceLabel prefix, which traces the
        /// given label each time the method is entered.
        /// </summary>
        private static void PatchTraceLabel(Harmony h, Type t, string name, string label)
        {
            try
            {
                MethodInfo m = AccessTools.Method(t, name, null, null);
                if (m == null) { Trace("[battle] hook missing: " + label); return; }
                // The label is stored under the MethodInfo before patching, because TraceLabel
                // looks it up by the __originalMethod Harmony passes in. A second call for the
                // same method replaces the label.
                TraceLabelMap[m] = label;
                // Any failure to find or patch the method is traced as a failed hook instead of
                // thrown, so AttachBattleTrace keeps going.
                h.Patch(m, prefix: new HarmonyMethod(AccessTools.Method(typeof(ContentCompat), "TraceLabel")));
            } catch (Exception e) { Trace("[battle] hook failed: " + label + " " + e.Message); }
        }

        /// <summary>
        /// Attaches HopFinalizer to one method so that exceptions passing out of it are traced.
        /// </summary>
        private static void AddHopFinalizer(Harmony h, Type t, string name)
        {
            try
            {
                // A method Harmony cannot patch is skipped so the remaining
                // hooks still attach.
                MethodInfo m = AccessTools.Method(t, name, null, null);
                // A method that is not found is traced as missing and left unpatched.
                if (m == null) { Trace("[hop] missing " + t.Name + "." + name); return; }
                h.Patch(m, finalizer: new HarmonyMethod(AccessTools.Method(typeof(ContentCompat), "HopFinalizer")));
                Trace("[hop] watching " + t.Name + "." + name);
            } catch (Exception e)
            {
                Trace("[hop] failed " + t.Name + "." + name + " " + e.Message);
            }
        }

        /// <summary>
        /// Harmony runs a finalizer whether or not the method threw; __exception is null when it
        /// did not, and then nothing is traced.
        /// </summary>
        private static Exception HopFinalizer(Exception __exception, MethodBase __originalMethod)
        {
            if (!TraceEnabled() || __exception == null) return __exception;
            // Builds 'Type.Method' from the original method for the trace line.
            string who = __originalMethod == null ? "?" : (__originalMethod.DeclaringType?.Name + "." + __originalMethod.Name);
            Trace("[hop] !! " + who + " threw -> " + Describe(__exception));
            return __exception; // keep the original exception propagating
        }

        /// <summary>
        /// Shared prefix for every PatchTraceLabel hook; a method without a stored label is traced
        /// under its own name.
        /// </summary>
        private static void TraceLabel(MethodBase __originalMethod)
        {
            if (!TraceEnabled()) return;
            string label;
            if (!TraceLabelMap.TryGetValue(__originalMethod, out label))
                label = __originalMethod != null ? __originalMethod.Name : null;
            Trace("[battle] > " + label);
        }

        /// <summary>
        /// With GenerateDecksPostfix this brackets GenerateDecks with before and after deck counts,
        /// and GenerateDecksNpcsPostfix adds counts after GenerateDecksNPCs.
        /// </summary>
        private static void GenerateDecksPrefix(MatchManager __instance)
        {
            if (!TraceEnabled()) return;
            Trace("[battle] > GenerateDecks");
            DeckSizes(__instance, "before decks");
        }
        private static void GenerateDecksPostfix(MatchManager __instance) { if (!TraceEnabled()) return; DeckSizes(__instance, "after decks"); }
        private static void GenerateDecksNpcsPostfix(MatchManager __instance) { if (!TraceEnabled()) return; DeckSizes(__instance, "after npc decks"); }
        /// <summary>
        /// Harmony binds these parameters by name, so ContinueNewGame, forceIt and name must match
        /// the patched methods' parameter names exactly, or applying the patch throws.
        /// </summary>
        private static void ShareDecksPrefix(bool ContinueNewGame) { Trace("[battle] > NET_ShareDecks continueNewGame=" + ContinueNewGame); }
        private static void EndTurnPrefix(bool forceIt) { Trace("[battle] > EndTurn force=" + forceIt); }
        private static void DealCardsPrefix() { Trace("[battle] > DealCards"); }
        private static void CantDrawPrefix(string name) { Trace("[battle] > NewTurn.CantDraw(" + name + ")"); }
        private static void PassTurnPrefix(string name) { Trace("[battle] > NewTurn.PassTurn(" + name + ")"); }

        // Runs the import once the game-content coroutine has finished.
        private static void RoutineMoveNextPostfix(ref bool __result)
        {
            // __result is MoveNext's return value; false means the routine has no further steps,
            // so the import runs after its last step. A failed import leaves importDone false, and
            // a later MoveNext that also returns false tries again.
            if (__result || importDone) return;
            SafeImportAll();
            if (TraceEnabled())
            {
                // With tracing on, the trait lookups are exercised once right after the import;
                // any failure is ignored.
                try { ProbeCanonicalWithGlobals(); } catch { }
            }
        }

        /// <summary>
        /// Keeps the routine's MoveNext from being patched twice if CreateGameContent runs again.
        /// </summary>
        private static bool moveNextPatched = false;
        /// <summary>
        /// Set only after ImportAll completes without throwing; checked by RoutineMoveNextPostfix
        /// and SafeImportAll.
        /// </summary>
        private static bool importDone = false;
        /// <summary>
        /// Postfix on Globals.CreateGameContent; the returned Coroutine is not used. Only
        /// Globals.Instance matters here, because PatchRoutineMoveNext needs it to call the routine
        /// method.
        /// </summary>
        private static void CreateGameContentPostfix(ref Coroutine __result) {
            Globals g = Globals.Instance;
            if (g == null) { return; }
            PatchRoutineMoveNext(g);
        }

        /// <summary>
        /// Trait names keyed by the lowercase, space-free key from the translation files; lookups
        /// ignore case.
        /// </summary>
        private static readonly Dictionary<string, string> ModTraitNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Descriptions keyed the same way with the '_description' suffix removed, so a trait's
        /// name and description share one key.
        /// </summary>
        private static readonly Dictionary<string, string> ModTraitDescriptions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Makes sure the trait's lists are not null before the popup reads them.
        private static void PopupManagerSetTraitPrefix(TraitData __0) { EnsureTraitSafe(__0); }

        /// <summary>
        /// Reads the per-language trait texts of every plugin folder that holds
        /// moretranslations.txt, fills the two dictionaries and registers each entry with Texts.
        /// While Globals or Texts is missing it returns without setting the loaded flag, so a later
        /// call can still load.
        /// </summary>
        private static void LoadModTraitTexts()
        {
            if (ModTraitTextsLoaded) return;
            Globals g = Globals.Instance;
            if (g == null || Texts.Instance == null) return;
            // Set before any file is read, so a failure part way through is not retried and keeps
            // the entries read so far.
            ModTraitTextsLoaded = true;
            string lang = g.CurrentLang;
            // Turns the game's language code into the file-name prefix the translation files use;
            // codes not listed here are used as they are.
            if (lang == "zh-CN") lang = "简体中文"; else if (lang == "en") lang = "English";
            else if (lang == "es") lang = "español"; else if (lang == "ko") lang = "한국인";
            else if (lang == "sv") lang = "svenska";
            try
            {
                // Only direct subfolders of the BepInEx plugin folder are checked; a later folder
                // overwrites keys set by an earlier one.
                foreach (string dir in System.IO.Directory.GetDirectories(Paths.PluginPath))
                {
                    if (!System.IO.File.Exists(System.IO.Path.Combine(dir, "moretranslations.txt"))) continue;
                    string p = System.IO.Path.Combine(dir, lang + "_traits.txt");
                    if (!System.IO.File.Exists(p)) continue;
                    foreach (string line in System.IO.File.ReadAllLines(p))
                    {
                        // Lines without '=' or starting with '=' are skipped; only the first '='
                        // splits, so a value may itself contain '='.
                        int eq = line.IndexOf('=');
                        if (eq <= 0) continue;
                        // Example: 'Iron Will=Stand Firm' gives key 'ironwill' and name 'Stand
                        // Firm'; the value is not trimmed.
                        string key = line.Substring(0, eq).Trim().Replace(" ", "").ToLower();
                        if (key.Length == 0) continue;
                        string val = line.Substring(eq + 1);
                        // Example: 'ironwill_description=Gain armor' stores 'Gain armor' under
                        // 'ironwill' in the description dictionary.
                        if (key.EndsWith("_description")) ModTraitDescriptions[key.Substring(0, key.Length - "_description".Length)] = val;
                        else ModTraitNames[key] = val;
                        // The full key is registered with Texts as 'traits_' + key, so
                        // 'traits_ironwill' and 'traits_ironwill_description' both become lookups;
                        // a failure for one entry is ignored.
                        try { Texts.Instance.SetText("traits_" + key, val); } catch { }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Replaces null KeyNotes and Activations with empty lists so code that walks them, such as
        /// the trait popup, meets no null; existing lists are left as they are.
        /// </summary>
        private static void EnsureTraitSafe(TraitData td)
        {
            if (td == null) return;
            try
            {
                if (td.KeyNotes == null) td.KeyNotes = new List<KeyNotesData>();
                if (td.Activations == null) td.Activations = new List<Enums.EventActivation>();
            }
            catch { }
        }
        // Applies the mod's per-language name and description to one trait.
        private static bool ApplyModTraitTextTo(TraitData td)
        {
            // Matches td.Id against the keys read by LoadModTraitTexts, ignoring case, and
            // overwrites TraitName and Description when found. Returns true when either was
            // replaced; with no texts loaded it only runs EnsureTraitSafe.
            if (td == null || string.IsNullOrEmpty(td.Id)) return false;
            EnsureTraitSafe(td);
            bool any = false;
            string s;
            if (ModTraitNames.TryGetValue(td.Id, out s)) { td.TraitName = s; any = true; }
            if (ModTraitDescriptions.TryGetValue(td.Id, out s)) { td.Description = s; any = true; }
            return any;
        }

        /// <summary>
        /// Applies the mod texts to every trait in both the source and runtime trait dictionaries
        /// of Globals; a missing or unreadable field is skipped.
        /// </summary>
        private static void ApplyModTraitTexts()
        {
            Globals g = Globals.Instance;
            if (g == null) return;
            foreach (string fname in new[] { "_TraitsSource", "_Traits" })
            {
                try
                {
                    System.Collections.IDictionary dict = typeof(Globals).GetField(fname,
                        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
                        ?.GetValue(g) as System.Collections.IDictionary;
                    if (dict == null) continue;
                    foreach (System.Collections.DictionaryEntry de in dict)
                    {
                        TraitData td = de.Value as TraitData;
                        if (td != null) ApplyModTraitTextTo(td);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Clears a saved slot-0 trait that the hero's subclass no longer has
        /// when the level-0 trait is assigned.
        /// </summary>
        private static void HeroAssignTraitPrefix(Hero __instance, string traitName)
        {
            // Prefix on Hero.AssignTrait(string). The whole body is in a try, so a failure never
            // blocks the assignment, which runs afterwards in every case.
            try
            {
                if (__instance == null || string.IsNullOrEmpty(traitName)) return;
                string[] traits = __instance.Traits;
                if (traits == null || traits.Length == 0) return;
                SubClassData sc = __instance.HeroData != null ? __instance.HeroData.HeroSubClass : null;
                if (sc == null || sc.Trait0 == null) return;
                // Acts only when the trait being assigned is the subclass's level-0 trait;
                // assigning higher-level traits leaves slot 0 alone.
                if (sc.GetTraitLevel(traitName) != 0) return;
                string expected = sc.Trait0.Id;
                string current = traits[0];
                // An empty slot, or one already holding Trait0's Id, needs nothing.
                if (string.IsNullOrEmpty(current) || current == expected) return;
                // A slot-0 id that is any of the subclass's nine trait slots is kept; only an id
                // foreign to the subclass is treated as stale.
                if (SubClassHasTrait(sc, current)) return;
                // Blanks element 0 of the array returned by Traits; the log names the expected id,
                // but the assignment itself is left to AssignTrait.
                traits[0] = "";
                traitMigrations++;
                Log.LogInfo("[TraitFix] " + __instance.SubclassName + ": slot0 '" + current + "' -> '" + expected + "' "
                    + string.Format("(stale save entry re-assigned; total={0})", traitMigrations));
            }
            catch { }
        }

        /// <summary>
        /// Compares id, ignoring case, with Trait0 and the eight level 1 to 4 trait slots, skipping
        /// empty slots.
        /// </summary>
        private static bool SubClassHasTrait(SubClassData sc, string id)
        {
            foreach (TraitData td in new TraitData[] { sc.Trait0, sc.Trait1A, sc.Trait1B, sc.Trait2A, sc.Trait2B, sc.Trait3A, sc.Trait3B, sc.Trait4A, sc.Trait4B })
            {
                if (td != null && string.Equals(td.Id, id, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Postfix on both TraitRollOver.SetTrait overloads: loads the mod texts if needed and
        /// applies them to the trait just set.
        /// </summary>
        private static void TraitRollOverSetTraitPostfix(TraitRollOver __instance)
        {
            try
            {
                // traitData is private, so it is read through Traverse; a null trait leaves the
                // rollover untouched.
                TraitData td = new HarmonyLib.Traverse(__instance).Field("traitData").GetValue<TraitData>();
                if (td == null) return;
                LoadModTraitTexts();
                ApplyModTraitTextTo(td);
                // Traits without a trait card get their hover collider re-enabled.
                if (td.TraitCard != null) return;
                BoxCollider2D col = __instance.GetComponent<BoxCollider2D>();
                if (col != null && !col.enabled) col.enabled = true;
            }
            catch { }
        }

        /// <summary>
        /// Prefix on TraitRollOver.OnMouseEnter, so the texts are refreshed right before the game
        /// builds the popup.
        /// </summary>
        private static void TraitRollOverOnMouseEnterPrefix(TraitRollOver __instance)
        {
            try
            {
                TraitData td = new HarmonyLib.Traverse(__instance).Field("traitData").GetValue<TraitData>();
                if (td == null) return;
                LoadModTraitTexts();
                // Order matters: the game's own name and description are set first, then a
                // 'Traits' text for '<id>_description' replaces the description if one exists, and
                // the mod texts are applied last so they win over both.
                td.SetNameAndDescription();
                string d = Texts.Instance.GetText(td.Id + "_description", "Traits");
                if (!string.IsNullOrEmpty(d)) td.Description = d;
                ApplyModTraitTextTo(td);
            }
            catch { }
        }

        /// <summary>
        /// Patches MoveNext of the object Globals.CreateGameContentRoutine returns, adding
        /// RoutineMoveNextPostfix. Harmony patches the method itself, so every instance of that
        /// type is affected, including the routine the game runs.
        /// </summary>
        private static void PatchRoutineMoveNext(Globals g)
        {
            if (moveNextPatched) return;
            MethodInfo mi = typeof(Globals).GetMethod("CreateGameContentRoutine",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            if (mi == null) return;
            object enumerator;
            // The returned object is used only for its runtime type; a throwing call leaves the
            // routine unpatched.
            try { enumerator = mi.Invoke(g, null); }
            catch { return; }
            if (enumerator == null) return;
            // MoveNext is looked up on the returned object's runtime type, public or not.
            MethodInfo mv = enumerator.GetType().GetMethod("MoveNext",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
            if (mv == null) return;
            harmony.Patch(mv, postfix: new HarmonyMethod(typeof(ContentCompat).GetMethod("RoutineMoveNextPostfix",
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)));
            // Set only after a successful Patch call; any earlier return leaves it false, so a
            // later CreateGameContent can try again.
            moveNextPatched = true;
        }

        /// <summary>
        /// Lets ImportAll succeed at most once; an exception is logged and importDone stays false.
        /// </summary>
        private static void SafeImportAll()
        {
            if (importDone) return;
            try
            {
                ImportAll();
                importDone = true;
            }
            catch (Exception e) { Log.LogError("Import failed: " + e); }
        }

        /// <summary>
        /// Replaces the contents of the list on Obeliskial_Content.Content with the ids of the
        /// traits imported this run, creating the list when it is null. Clearing first keeps
        /// repeated imports from piling up old ids.
        /// </summary>
        private static void PublishCustomTraitIds()
        {
            try
            {
                List<string> ids = Obeliskial_Content.Content.medsCustomTraitsSource;
                if (ids == null)
                {
                    ids = new List<string>();
                    Obeliskial_Content.Content.medsCustomTraitsSource = ids;
                }
                ids.Clear();
                ids.AddRange(ModTraitIds);
            }
            catch (Exception e) { Log.LogWarning("[shim] publishing custom trait ids failed: " + e.Message); }
        }

        /// <summary>
        /// Normalized keys of the traits imported from JSON this run, compared ignoring case;
        /// cleared at the start of ImportAll.
        /// </summary>
        private static readonly HashSet<string> ModTraitIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Full import: resets per-import state, indexes the game's content and the imported
        /// sprites, clones game objects, reads every non-card JSON file, builds cards through
        /// CardImporter, then resolves deferred references and writes everything into Globals. The
        /// order of these stages is what lets a file refer to content from any other file or
        /// folder.
        /// </summary>
        private static void ImportAll()
        {
            // The deferred-reference lists and embedded-item caches start empty, so entries from
            // an earlier import attempt are not resolved a second time.
            Pending.Clear();
            IdMap.Clear();
            ModTraitIds.Clear();
            CardImporter.PendingRareLinks.Clear();
            CardImporter.PendingAddCardLists.Clear();
            EmbeddedItemsByJson.Clear();
            EmbeddedItems.Clear();
            PendingEmbeddedItemRefs.Clear();
            Globals g = Globals.Instance;
            // Vanilla indexing and the sprite index both need Globals; without it both are
            // skipped.
            if (g != null)
            {
                LoadModTraitTexts();
                LoadVanillaFromGlobals(g);
            }
            string root = System.IO.Path.Combine(Paths.ConfigPath, "Obeliskial_importing");
            if (!System.IO.Directory.Exists(root))
            {
                Log.LogWarning("No Obeliskial_importing directory: " + root);
                return;
            }
            // Game objects are cloned first so their new ids are in GoByName and IdMap before any
            // JSON that refers to them is resolved.
            ImportGameObjects(root);
            // CardImporter reaches this class only through these static hooks, so they are set
            // before any card is imported.
            CardImporter.Log = Log;
            CardImporter.FindReference = ResolveAnyReference;
            // Aura/curse lookup for cards: an AuraCurseData indexed in IdMap wins over the game's
            // GetAuraCurseData, and a throwing game lookup gives null.
            CardImporter.GetAuraCurse = id =>
            {
                if (string.IsNullOrEmpty(id)) return null;
                AuraCurseData ac = MapFind(id, typeof(AuraCurseData)) as AuraCurseData;
                if (ac != null) return ac;
                try { return g != null ? g.GetAuraCurseData(id) : null; }
                catch { return null; }
            };
            CardImporter.GetSprite = ResolveSprite;
            CardImporter.GetAudio = ResolveAudio;

            int imported = 0;
            List<string> cardFiles = new List<string>();
            List<KeyValuePair<string, object>> overridden = new List<KeyValuePair<string, object>>();
            // Every .json file below the root is visited, at any depth; the folder a file sits in
            // directly decides its type.
            foreach (string file in System.IO.Directory.GetFiles(root, "*.json", System.IO.SearchOption.AllDirectories))
            {
                string folder = new System.IO.DirectoryInfo(System.IO.Path.GetDirectoryName(file)).Name;
                // Card files are only collected here and imported after all other content, so
                // cards can reach every non-card import through IdMap.
                if (folder.Equals("card", StringComparison.OrdinalIgnoreCase)) { cardFiles.Add(file); continue; }
                Type type;
                // Folders not named in FolderTypes, such as gameObject, are skipped; the name
                // match ignores case.
                if (!FolderTypes.TryGetValue(folder, out type)) continue;
                string name = System.IO.Path.GetFileNameWithoutExtension(file);
                try
                {
                    JObject json = JObject.Parse(System.IO.File.ReadAllText(file));
                    // The key is the file name with spaces removed and lowercased, e.g. 'Iron
                    // Will.json' gives 'ironwill'.
                    string key = NormalizeId(name);
                    // Subclasses are keyed by their SubclassName (or SubClassName) field when
                    // present, normalized the same way, instead of by file name.
                    if (type == typeof(SubClassData))
                    {
                        string sub = json.Value<string>("SubclassName") ?? json.Value<string>("SubClassName");
                        if (!string.IsNullOrEmpty(sub)) key = NormalizeId(sub);
                    }
                    // A fresh instance per file; a type that cannot be created is skipped without
                    // being counted.
                    object obj = CreateInstance(type);
                    if (obj == null) continue;
                    Populate(obj, json, type);
                    // Init runs after the JSON values are set and before vanilla values are copied
                    // in.
                    CallInit(obj, type);
                    // The normalized key finds the vanilla entry indexed by
                    // LoadVanillaFromGlobals, or an earlier import under that key.
                    object vanilla = MapFind(key, type);
                    // Only members absent from the JSON and still null are copied, so values set
                    // from the JSON are never overwritten.
                    if (vanilla != null && vanilla != obj) CopyMissingFields(obj, vanilla, type, json);
                    TraitData td = obj as TraitData;
                    if (td != null) EnsureTraitSafe(td);
                    // Subclass fix-ups run after the vanilla copy, so they take precedence over
                    // anything copied from the vanilla entry.
                    if (type == typeof(SubClassData)) FixSubClassData(obj, json, vanilla, key);
                    // Replaces any earlier object of the same type under the key; the override
                    // list tells Inject to overwrite the Globals entry instead of skipping it.
                    MapOverride(key, obj);
                    overridden.Add(new KeyValuePair<string, object>(key, obj));
                    // Trait keys are collected for PublishCustomTraitIds; imported counts the
                    // files that got this far.
                    if (obj is TraitData) ModTraitIds.Add(key);
                    imported++;
                }
                catch (Exception e) { Log.LogWarning("Skip " + folder + "/" + name + ": " + e.Message); }
            }
            // Published after all non-card files, so the list holds every trait imported from
            // JSON.
            PublishCustomTraitIds();

            IDictionary cardsSource = null;
            try
            {
                // The card source dictionary is read by reflection; when it cannot be read, each
                // card is imported without an existing entry.
                cardsSource = typeof(Globals).GetField("_CardsSource", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(g) as IDictionary;
            }
            catch { }
            int cardsOk = 0;
            int cardsFailed = 0;
            List<KeyValuePair<string, CardDataNew>> builtCards = new List<KeyValuePair<string, CardDataNew>>();
            foreach (string file in cardFiles)
            {
                // Card ids are the file name as written, not normalized; the same id finds an
                // existing card and later becomes the Globals key.
                string id = System.IO.Path.GetFileNameWithoutExtension(file);
                try
                {
                    JObject json = JObject.Parse(System.IO.File.ReadAllText(file));
                    CardDataNew existing = null;
                    // An existing source card with the same id is handed to CardImporter.Import
                    // together with the JSON.
                    if (cardsSource != null && cardsSource.Contains(id)) existing = cardsSource[id] as CardDataNew;
                    CardDataNew card = CardImporter.Import(json, existing);
                    if (card != null)
                    {
                        // MapAdd keeps an object of the same type already indexed under this id,
                        // so a vanilla card indexed earlier stays what MapFind returns for
                        // CardDataNew; builtCards carries the imported card to InjectCards.
                        MapAdd(id, card);
                        builtCards.Add(new KeyValuePair<string, CardDataNew>(id, card));
                        cardsOk++;
                    }
                }
                catch (Exception e)
                {
                    cardsFailed++;
                    Log.LogWarning("Skip card/" + id + ": " + e.Message);
                }
            }
            // Embedded items with an id are registered after the cards; MapOverride lets them
            // replace a vanilla item of the same id, and the override list makes Inject overwrite
            // it in Globals.
            foreach (KeyValuePair<string, ItemData> kv in EmbeddedItems)
            {
                MapOverride(kv.Key, kv.Value);
                overridden.Add(new KeyValuePair<string, object>(kv.Key, kv.Value));
            }
            // Order: embedded items get their cards first, then pending member references resolve
            // against the now complete IdMap, then CardImporter's rare-upgrade and add-card links.
            ResolveEmbeddedItemRefs();
            ResolvePending();
            ResolveCardReferences();
            // Kept so a later Inject call without an argument reuses this run's overrides.
            _overriddenNonCards = overridden;
            // Inject writes the non-card content and rebuilds the runtime dictionaries;
            // InjectCards then adds the cards and their category lists.
            Inject(overridden);
            InjectCards(g, builtCards);
            LogSkinSpriteDiagnostics(g);
            CardImporter.Report(string.Format("cards {0}/{1}", cardsOk, cardsOk + cardsFailed));
            Log.LogInfo(string.Format("Imported {0} items + {1} cards (new card model), {2} card failures.", imported, cardsOk, cardsFailed));
        }

        /// <summary>
        /// Adds value under id unless the id already holds an object of the exact same runtime
        /// type, so the first one indexed stays. Different types can share an id, e.g. a trait and
        /// a subclass under one key.
        /// </summary>
        private static void MapAdd(string id, object value)
        {
            if (id == null || value == null) return;
            List<object> list;
            if (!IdMap.TryGetValue(id, out list))
            {
                list = new List<object>();
                IdMap[id] = list;
            }
            if (!list.Any(v => v.GetType() == value.GetType())) list.Add(value);
        }

        /// <summary>
        /// Like MapAdd, but an object of the same runtime type under id is replaced in place,
        /// keeping its position in the list.
        /// </summary>
        private static void MapOverride(string id, object value)
        {
            if (id == null || value == null) return;
            List<object> list;
            if (!IdMap.TryGetValue(id, out list))
            {
                list = new List<object>();
                IdMap[id] = list;
            }
            int idx = list.FindIndex(v => v.GetType() == value.GetType());
            if (idx >= 0) { list[idx] = value; return; }
            list.Add(value);
        }

        /// <summary>
        /// Returns the first object under id that is an instance of wanted, using the element type
        /// when wanted is an array or generic type. With no match, or with wanted null, it falls
        /// back to the first object under the id whatever its type, so callers that need a type
        /// must check it. Example: an id holding a TraitData and a SubClassData, asked for
        /// List&lt;SubClassData&gt;, returns the SubClassData.
        /// </summary>
        private static object MapFind(string id, Type wanted)
        {
            List<object> list;
            if (id == null || !IdMap.TryGetValue(id, out list)) return null;
            if (wanted != null)
            {
                Type elem = wanted;
                // Only the first generic argument is used, so a two-argument generic type is
                // matched by its first argument.
                if (wanted.IsArray) elem = wanted.GetElementType();
                else if (wanted.IsGenericType) elem = wanted.GetGenericArguments().FirstOrDefault();
                foreach (object o in list)
                {
                    if (elem != null && elem.IsInstanceOfType(o)) return o;
                }
            }
            return list.Count > 0 ? list[0] : null;
        }

        /// <summary>
        /// Plugin entry point: sets up logging, runs trace-only startup probes, registers the mod,
        /// then attaches all patches. The patching block sits in one try, so a failure part way
        /// skips the remaining patches and is logged as one error.
        /// </summary>
        private void Awake()
        {
            // Harmony id shared by every patch this plugin makes.
            harmony = new Harmony("com.fenvetra.obeliskialcontent.compat");
            Log = Logger;
            Log.LogInfo("Obeliskial Content (Compat) initialized");
            // Subscribed whether or not tracing is on; OnUnityLogMessage returns at once when it
            // is off.
            try { UnityEngine.Application.logMessageReceived += OnUnityLogMessage; } catch { }
            // Diagnostics, only when tracing is on.
            if (TraceEnabled()) { try { ProbeTraitJit(); } catch { } }
            // IL token scan of the Trait methods; a crash is ignored.
            if (TraceEnabled()) { try { ProbeTraitIl(); } catch { } }
            // ProbeTraitIdPath guards each of its steps itself, so it needs no try here.
            if (TraceEnabled()) ProbeTraitIdPath();
            // Registers with Obeliskial_Essentials, which the hard dependency attribute makes
            // BepInEx load first.
            Obeliskial_Essentials.Essentials.RegisterMod(
                "Obeliskial Content", "fenvetra", "Compatibility layer for AtO 1.8.x",
                "1.7.11.0", 20261128,
                "https://mods.example/atomod", null,
                "Obeliskial Content", 2000000000, new[] { "Core", "Content" },
                "self-developed compatibility layer", true);

            try
            {
                // The import runs when the game-content routine finishes.
                MethodInfo createGameContent = AccessTools.Method(typeof(Globals), "CreateGameContent");
                // Entry point of the import: the CreateGameContent postfix patches the content
                // routine's MoveNext, whose final step starts ImportAll.
                if (createGameContent != null)
                {
                    harmony.Patch(createGameContent, postfix: new HarmonyMethod(typeof(ContentCompat).GetMethod("CreateGameContentPostfix",
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)));
                    Harmony.GetPatchInfo(createGameContent);
                }

                // Postfix on the description builder: fixes item wording and
                // aura/curse sprite names in the finished text.
                MethodInfo setDescriptionNew = typeof(Cards.Utility.CardDescriptionUtility)
                    .GetMethod("SetDescriptionNew", BindingFlags.Public | BindingFlags.Static,
                        null, new Type[] { typeof(Cards.CardRealtimeData), typeof(bool), typeof(Character), typeof(bool) }, null);
                // Matched by the exact four-parameter signature; without it descriptions are left
                // as the game builds them.
                if (setDescriptionNew != null)
                    harmony.Patch(setDescriptionNew, postfix: new HarmonyMethod(typeof(ContentCompat).GetMethod("SetDescriptionNewPostfix",
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)));
                // Item aura-charge values and sound lookups are patched by their own helpers,
                // which look up their targets by name and skip missing ones.
                PatchDynamicEnchantmentX();
                PatchSoundLazyResolve();
                // Trait hover texts are re-applied when the popup opens.
                MethodInfo onMouseEnter = AccessTools.Method(typeof(TraitRollOver), "OnMouseEnter");
                // The popup prefix is attached only when OnMouseEnter exists.
                if (onMouseEnter != null) {
                    harmony.Patch(onMouseEnter,
                        prefix: new HarmonyMethod(typeof(ContentCompat).GetMethod("TraitRollOverOnMouseEnterPrefix",
                            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)));
                    // PopupManager.SetTrait(TraitData, bool) gets a prefix that gives the trait
                    // non-null lists before the popup reads them.
                    MethodInfo popupSetTrait = AccessTools.Method(typeof(PopupManager), "SetTrait",
                        new Type[] { typeof(TraitData), typeof(bool) });
                    if (popupSetTrait != null)
                        harmony.Patch(popupSetTrait,
                            prefix: new HarmonyMethod(typeof(ContentCompat).GetMethod("PopupManagerSetTraitPrefix",
                                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)));
                }
                // One HarmonyMethod shared by both SetTrait overloads; a missing overload is
                // skipped.
                HarmonyMethod tcPostfix = new HarmonyMethod(typeof(ContentCompat).GetMethod("TraitRollOverSetTraitPostfix",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic));
                foreach (Type[] sig in new Type[][] {
                        new Type[] { typeof(TraitData), typeof(int) },
                        new Type[] { typeof(string), typeof(int) } }) {
                    MethodInfo setTrait = AccessTools.Method(typeof(TraitRollOver), "SetTrait", sig);
                    if (setTrait != null) {
                        harmony.Patch(setTrait, postfix: tcPostfix);
                    }
                }

                // Stale slot-0 traits from older saves are cleared before assignment.
                MethodInfo haTrait = AccessTools.Method(typeof(Hero), "AssignTrait", new Type[] { typeof(string) });
                // Only the single-string overload of AssignTrait is patched.
                if (haTrait != null)
                {
                    harmony.Patch(haTrait, prefix: new HarmonyMethod(typeof(ContentCompat).GetMethod(
                        "HeroAssignTraitPrefix", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)));
                }

                // Hero selection frame, portrait and silhouette diagnostics.
                MethodInfo hsSprite = AccessTools.Method(typeof(HeroSelection), "SetSprite");
                // The frame prefix rebases imported border sprites and logs; a missing SetSprite
                // is logged as a warning.
                if (hsSprite != null) {
                    harmony.Patch(hsSprite,
                        prefix: new HarmonyMethod(typeof(ContentCompat).GetMethod("HeroSelectionSetSpritePrefix",
                            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)));
                    Log.LogInfo("[heroframe] HeroSelection.SetSprite hooked");
                } else Log.LogWarning("[heroframe] HeroSelection.SetSprite not found");
                // The portrait postfix only logs.
                MethodInfo cpPortrait = AccessTools.Method(typeof(CharPopupMini), "SetPortrait",
                    new Type[] { typeof(SubClassData) });
                if (cpPortrait != null) {
                    harmony.Patch(cpPortrait,
                        postfix: new HarmonyMethod(typeof(ContentCompat).GetMethod("CharPopupMiniSetPortraitPostfix",
                            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)));
                    Log.LogInfo("[popup] CharPopupMini.SetPortrait hooked");
                } else Log.LogWarning("[popup] CharPopupMini.SetPortrait not found");
                // SetSpriteSilueta gets a logging prefix; no warning is logged when it is missing.
                MethodInfo hsSil = AccessTools.Method(typeof(HeroSelection), "SetSpriteSilueta");
                if (hsSil != null) {
                    harmony.Patch(hsSil,
                        prefix: new HarmonyMethod(typeof(ContentCompat).GetMethod("HeroSelectionSetSpriteSiluetaPrefix",
                            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)));
                    Log.LogInfo("[heroframe] HeroSelection.SetSpriteSilueta hooked");
                }

                // Hero skin diagnostics.
                MethodInfo hsSkin = AccessTools.Method(typeof(HeroSelection), "SetSkin", new Type[] { typeof(string) });
                if (hsSkin != null) {
                    harmony.Patch(hsSkin,
                        postfix: new HarmonyMethod(typeof(ContentCompat).GetMethod("HeroSelectionSetSkinPostfix",
                            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)));
                    Log.LogInfo("[heroskin] HeroSelection.SetSkin diagnostic attached");
                } else Log.LogWarning("[heroskin] HeroSelection.SetSkin not found");

                // Subclasses marked as initially unlocked count as unlocked.
                MethodInfo isHeroUnlocked = AccessTools.Method(typeof(PlayerManager), "IsHeroUnlocked", new Type[] { typeof(string) });
                // The postfix can only turn a false answer into true, for subclasses whose
                // InitialUnlock is set.
                if (isHeroUnlocked != null) {
                    harmony.Patch(isHeroUnlocked, postfix: new HarmonyMethod(typeof(ContentCompat).GetMethod("IsHeroUnlockedPostfix",
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)));
                    Log.LogInfo("[unlock] PlayerManager.IsHeroUnlocked hooked");
                }

                // The cached trait dispatch is switched on by config/trait_dispatch_fix.on.
                if (System.IO.File.Exists(System.IO.Path.Combine(
                    System.IO.Path.Combine(Paths.BepInExRootPath, "config"), "trait_dispatch_fix.on"))) {
                    AttachTraitDispatchFix(harmony);
                }

                // Battle trace hooks attach only when config/battle_trace.on exists.
                if (TraceEnabled()) AttachBattleTrace(harmony);
            }
            catch (Exception ex) { Log.LogError("Patch failed: " + ex); }
        }

        /// <summary>
        /// Attaches every battle-trace hook; each patch is skipped when its target is missing, and
        /// most misses are traced. The method sits in one try, so an unexpected exception skips the
        /// remaining hooks and is logged once as a warning.
        /// </summary>
        private static void AttachBattleTrace(Harmony h)
        {
            try
            {
                // Copies matching game debug lines into the trace; DebugLogGD itself keeps
                // running.
                MethodInfo gd = AccessTools.Method(typeof(Functions), "DebugLogGD", new Type[] { typeof(string), typeof(string) });
                if (gd != null) h.Patch(gd, prefix: new HarmonyMethod(typeof(ContentCompat), "DebugLogGdPrefix"));
                // Turn and match milestones get label-only hooks.
                PatchTraceLabel(h, typeof(MatchManager), "Start", "MM.Start");
                PatchTraceLabel(h, typeof(MatchManager), "FinishLoadTurnData", "MM.FinishLoadTurnData");
                PatchTraceLabel(h, typeof(MatchManager), "NewGame", "MM.NewGame");
                PatchTraceLabel(h, typeof(MatchManager), "LoadTurnData", "MM.LoadTurnData");
                PatchTraceLabel(h, typeof(MatchManager), "NextTurnFunction", "MM.NextTurnFunction");
                PatchTraceLabel(h, typeof(MatchManager), "NextTurnAfterClean", "MM.NextTurnAfterClean");
                // GenerateDecks gets both a prefix and a postfix so deck sizes before and after it
                // can be compared.
                MethodInfo decks = AccessTools.Method(typeof(MatchManager), "GenerateDecks");
                if (decks != null)
                    h.Patch(decks, prefix: new HarmonyMethod(typeof(ContentCompat), "GenerateDecksPrefix"),
                        postfix: new HarmonyMethod(typeof(ContentCompat), "GenerateDecksPostfix"));
                MethodInfo npcDecks = AccessTools.Method(typeof(MatchManager), "GenerateDecksNPCs");
                if (npcDecks != null)
                    h.Patch(npcDecks, postfix: new HarmonyMethod(typeof(ContentCompat), "GenerateDecksNpcsPostfix"));
                MethodInfo share = AccessTools.Method(typeof(MatchManager), "NET_ShareDecks");
                if (share != null)
                    h.Patch(share, prefix: new HarmonyMethod(typeof(ContentCompat), "ShareDecksPrefix"));
                // Character, Hero and NPC methods are labelled separately.
                PatchTraceLabel(h, typeof(MatchManager), "SetActiveCharacter", "MM.SetActiveCharacter");
                PatchTraceLabel(h, typeof(Character), "BeginTurn", "Char.BeginTurn");
                PatchTraceLabel(h, typeof(Character), "BeginTurnPerks", "Char.BeginTurnPerks");
                PatchTraceLabel(h, typeof(Hero), "BeginTurn", "Hero.BeginTurn");
                PatchTraceLabel(h, typeof(Hero), "BeginTurnPerks", "Hero.BeginTurnPerks");
                PatchTraceLabel(h, typeof(NPC), "BeginTurnPerks", "NPC.BeginTurnPerks");
                // StopCoroutines gets a prefix that traces who called it.
                MethodInfo stop = AccessTools.Method(typeof(MatchManager), "StopCoroutines");
                if (stop != null)
                    h.Patch(stop, prefix: new HarmonyMethod(typeof(ContentCompat), "StopCoroutinesPrefix"));
                MethodInfo clear = AccessTools.Method(typeof(MatchManager), "ClearEventList");
                if (clear != null)
                    h.Patch(clear, prefix: new HarmonyMethod(typeof(ContentCompat), "ClearEventListPrefix"));
                MethodInfo endTurn = AccessTools.Method(typeof(MatchManager), "EndTurn");
                if (endTurn != null)
                    h.Patch(endTurn, prefix: new HarmonyMethod(typeof(ContentCompat), "EndTurnPrefix"));
                MethodInfo deal = AccessTools.Method(typeof(MatchManager), "DealCards");
                if (deal != null)
                    h.Patch(deal, prefix: new HarmonyMethod(typeof(ContentCompat), "DealCardsPrefix"));
                // SetEventCo gets a prefix that traces the character id and event.
                MethodInfo setEventCo = AccessTools.Method(typeof(MatchManager), "SetEventCo");
                if (setEventCo != null)
                    h.Patch(setEventCo, prefix: new HarmonyMethod(typeof(ContentCompat), "SetEventCoPrefix"));
                MethodInfo cantDraw = AccessTools.Method(typeof(NewTurn), "CantDraw");
                if (cantDraw != null)
                    h.Patch(cantDraw, prefix: new HarmonyMethod(typeof(ContentCompat), "CantDrawPrefix"));
                else Trace("[battle] NewTurn.CantDraw not found");
                MethodInfo passTurn = AccessTools.Method(typeof(NewTurn), "PassTurn");
                if (passTurn != null)
                    h.Patch(passTurn, prefix: new HarmonyMethod(typeof(ContentCompat), "PassTurnPrefix"));
                else Trace("[battle] NewTurn.PassTurn not found");
                // ActivateTrait is matched by its four-parameter signature; its prefix and postfix
                // trace entry, exit and the returned bool.
                MethodInfo activateTrait = AccessTools.Method(typeof(Character), "ActivateTrait",
                    new Type[] { typeof(Enums.EventActivation), typeof(Character), typeof(int), typeof(string) });
                if (activateTrait != null)
                {
                    h.Patch(activateTrait, prefix: new HarmonyMethod(typeof(ContentCompat), "ActivateTraitPrefix"),
                        postfix: new HarmonyMethod(typeof(ContentCompat), "ActivateTraitPostfix"));
                    Trace("[battle] ActivateTrait hooked");
                }
                else Trace("[battle] ActivateTrait not found");
                MethodInfo activateItem = AccessTools.Method(typeof(Character), "ActivateItem");
                if (activateItem != null)
                {
                    h.Patch(activateItem, prefix: new HarmonyMethod(typeof(ContentCompat), "ActivateItemPrefix"),
                        postfix: new HarmonyMethod(typeof(ContentCompat), "ActivateItemPostfix"));
                    Trace("[battle] ActivateItem hooked");
                }
                else Trace("[battle] ActivateItem not found");
                MethodInfo finishSetEvent = AccessTools.Method(typeof(Character), "FinishSetEvent");
                if (finishSetEvent != null)
                {
                    h.Patch(finishSetEvent, postfix: new HarmonyMethod(typeof(ContentCompat), "FinishSetEventPostfix"));
                    Trace("[battle] FinishSetEvent hooked");
                }
                else Trace("[battle] FinishSetEvent not found");
                // With tracing on, DoTrait dispatch is replaced as well, so the trait trace lines
                // come from TraitDoTraitReplace.
                MethodInfo doTrait = AccessTools.Method(typeof(Trait), "DoTrait");
                if (doTrait != null)
                {
                    h.Patch(doTrait, prefix: new HarmonyMethod(typeof(ContentCompat), "TraitDoTraitReplace"));
                    Trace("[battle] Trait.DoTrait replaced with delegate dispatch");
                }
                else Trace("[battle] Trait.DoTrait not found");
                // These four hooks trace only while tracingWarmaiden is set.
                MethodInfo effectCharges = AccessTools.Method(typeof(Character), "EffectCharges", new Type[] { typeof(string) });
                if (effectCharges != null)
                    h.Patch(effectCharges, prefix: new HarmonyMethod(typeof(ContentCompat), "EffectChargesPrefix"),
                        postfix: new HarmonyMethod(typeof(ContentCompat), "EffectChargesPostfix"));
                MethodInfo setAuraTrait = AccessTools.Method(typeof(Character), "SetAuraTrait",
                    new Type[] { typeof(Character), typeof(string), typeof(int), typeof(bool) });
                if (setAuraTrait != null)
                    h.Patch(setAuraTrait, prefix: new HarmonyMethod(typeof(ContentCompat), "SetAuraTraitPrefix"),
                        postfix: new HarmonyMethod(typeof(ContentCompat), "SetAuraTraitPostfix"));
                MethodInfo scroll = AccessTools.Method(typeof(CharacterItem), "ScrollCombatText",
                    new Type[] { typeof(string), typeof(Enums.CombatScrollEffectType) });
                if (scroll != null)
                    h.Patch(scroll, prefix: new HarmonyMethod(typeof(ContentCompat), "ScrollCombatTextPrefix"),
                        postfix: new HarmonyMethod(typeof(ContentCompat), "ScrollCombatTextPostfix"));
                MethodInfo playEffect = AccessTools.Method(typeof(EffectsManager), "PlayEffectAC");
                if (playEffect != null)
                    h.Patch(playEffect, prefix: new HarmonyMethod(typeof(ContentCompat), "PlayEffectACPrefix"),
                        postfix: new HarmonyMethod(typeof(ContentCompat), "PlayEffectACPostfix"));
                // Exceptions from the trait id and classic-mode lookups, GetTraitData and the
                // SourceName getter are traced as they pass through; behaviour is otherwise
                // unchanged.
                AddHopFinalizer(h, typeof(Globals), "GetCanonicalTraitId");
                AddHopFinalizer(h, typeof(HeroClassicModeManager), "GetBaseTraitId");
                AddHopFinalizer(h, typeof(HeroClassicModeManager), "IsClassicCharacter");
                AddHopFinalizer(h, typeof(HeroClassicModeManager), "IsSupported");
                AddHopFinalizer(h, typeof(HeroClassicModeManager), "IsClassicEnabled");
                AddHopFinalizer(h, typeof(HeroClassicModeManager), "EnsureClassicTraitsLoaded");
                AddHopFinalizer(h, typeof(Globals), "GetTraitData");
                AddHopFinalizer(h, typeof(Character), "get_SourceName");
                // MatchManager.Update drives the heartbeat and, through it, the isolated probes.
                MethodInfo update = AccessTools.Method(typeof(MatchManager), "Update");
                if (update != null)
                    h.Patch(update, prefix: new HarmonyMethod(typeof(ContentCompat), "MatchUpdateHeartbeat"));
                // Resume and park states of these MatchManager coroutines are traced; a coroutine
                // with no matching nested type is traced as missing.
                AttachCoroutineProbe(h, typeof(MatchManager), "Start");
                AttachCoroutineProbe(h, typeof(MatchManager), "BeginMatch");
                AttachCoroutineProbe(h, typeof(MatchManager), "NextTurnFunction");
                AttachCoroutineProbe(h, typeof(MatchManager), "NextTurnContinue");
                AttachCoroutineProbe(h, typeof(MatchManager), "NextTurnContinue2");
                AttachCoroutineProbe(h, typeof(MatchManager), "NextTurnContinue3");
                AttachCoroutineProbe(h, typeof(MatchManager), "SetEventCoAction");
                try
                {
                    // GameObject.SetActive is called very often; SetActiveProbe only traces once
                    // CoHunting is on. This hook has its own try so a failure does not stop the
                    // SetEvent hook.
                    MethodInfo setActive = AccessTools.Method(typeof(GameObject), "SetActive", new Type[] { typeof(bool) });
                    if (setActive != null)
                        h.Patch(setActive, prefix: new HarmonyMethod(typeof(ContentCompat), "SetActiveProbe"));
                    else Trace("[co] GameObject.SetActive not found");
                }
                catch (Exception e) { Trace("[co] SetActive probe failed: " + e.Message); }
                try
                {
                    // Character.SetEvent gets a prefix that traces each event with the character
                    // id.
                    MethodInfo setEvent = AccessTools.Method(typeof(Character), "SetEvent");
                    if (setEvent != null)
                        h.Patch(setEvent, prefix: new HarmonyMethod(typeof(ContentCompat), "CharacterSetEventPrefix"));
                    else Trace("[co] Character.SetEvent not found");
                }
                catch (Exception e) { Trace("[co] SetEvent probe failed: " + e.Message); }
                // Reached only when nothing above threw.
                Log.LogInfo("[trace] battle trace hooks attached (active=" + TraceEnabled() + ")");
            }
            catch (Exception e) { Log.LogWarning("[trace] attach failed: " + e.Message); }
        }

        /// <summary>
        /// Replaces Trait.DoTrait's per-call reflection dispatch with a cached
        /// delegate per (trait class, canonical id). A trait with no method is
        /// skipped, and the restricted-trait check is kept.
        /// </summary>
        private static readonly Dictionary<string, Action<Trait, Enums.EventActivation, Character, Character, int, string, Cards.CardRealtimeData, string>> TraitDispatch
            = new Dictionary<string, Action<Trait, Enums.EventActivation, Character, Character, int, string, Cards.CardRealtimeData, string>>();
        private delegate void TraitFn(Trait self, Enums.EventActivation theEvent, Character character,
            Character target, int auxInt, string auxString, Cards.CardRealtimeData castedCard, string trait);

        /// <summary>
        /// Prefix that runs in place of Trait.DoTrait: finds the trait's canonical id, calls the
        /// Trait method of that name through a cached delegate, and returns false so the original
        /// body is skipped. Only a null instance or a missing MatchManager returns true and leaves
        /// the call to the game.
        /// </summary>
        private static bool TraitDoTraitReplace(Trait __instance, string _trait, Enums.EventActivation _theEvent,
            Character _character, Character _target, int _auxInt, string _auxString,
            Cards.CardRealtimeData _castedCard, MethodBase __originalMethod)
        {
            if (__instance == null || MatchManager.Instance == null) return true;
            try
            {
                // The trait name is mapped to its canonical id for this character; the delegate
                // later receives this canonical id as its last argument, not the name passed in.
                string canonical = Globals.Instance.GetCanonicalTraitId(_trait, _character);
                HarmonyLib.Traverse tv = new HarmonyLib.Traverse(__instance);

                // The cache key is the runtime type's full name, '|', and the canonical id, so the
                // same id on a different Trait type gets its own entry.
                string key = __instance.GetType().FullName + "|" + canonical;
                Action<Trait, Enums.EventActivation, Character, Character, int, string, Cards.CardRealtimeData, string> fn;
                if (!TraitDispatch.TryGetValue(key, out fn))
                {
                    // GetMethod(string) finds a public method by exact name; the delegate is
                    // open-instance, so its first argument supplies the Trait the method runs on.
                    MethodInfo mi = __instance.GetType().GetMethod(canonical);
                    if (mi != null)
                        fn = (Action<Trait, Enums.EventActivation, Character, Character, int, string, Cards.CardRealtimeData, string>)Delegate.CreateDelegate(
                            typeof(Action<Trait, Enums.EventActivation, Character, Character, int, string, Cards.CardRealtimeData, string>), mi);
                    TraitDispatch[key] = fn; // cache the miss too (null = no method, skip)
                }
                // No method for this id: the trait does nothing and the original is still skipped.
                if (fn == null) return false;

                if (_character != null)
                {
                    // restrictedTraits is a private list on the Trait instance, read on each call.
                    List<string> restricted = tv.Field("restrictedTraits").GetValue<List<string>>();
                    // The trait is blocked only when both hold: the match has recorded the
                    // canonical id plus the source name since the last card cast (e.g. 'warmaiden'
                    // and 'Hero1' give 'warmaidenHero1'), and the id is in restrictedTraits.
                    // Without a character the check is skipped.
                    if (MatchManager.Instance.ItemTraitsActivatedSinceLastCardCast.Contains(
                            canonical + _character.SourceName) && restricted != null && restricted.Contains(canonical)) return false;
                }
                fn(__instance, _theEvent, _character, _target, _auxInt, _auxString, _castedCard, canonical);
                if (TraceEnabled()) Trace("[battle]     trait< " + _trait + " ok");
            }
            catch (Exception e)
            {
                if (TraceEnabled()) Trace("[battle]     trait!! " + _trait + " delegate failed: " + Describe(e));
                // A failing trait is swallowed, as the game's own dispatch does.
            }
            // Returned on success and on failure alike, so the original DoTrait never runs once
            // this prefix gets past its first check.
            return false;
        }
        private static void TraitDoTraitPostfix(string _trait) { if (!TraceEnabled()) return; Trace("[battle]     trait< " + _trait); }
        private static Exception TraitDoTraitFinalizer(string _trait, Exception __exception)
        {
            if (!TraceEnabled() || __exception == null) return __exception;
            Trace("[battle]     trait!! " + _trait + " threw -> " + Describe(__exception));
            return __exception;
        }

        /// <summary>
        /// These eight hooks do nothing unless tracingWarmaiden is set. Harmony binds their
        /// parameters by name and passes the return value as __result.
        /// </summary>
        private static void EffectChargesPrefix(string effect) { if (!tracingWarmaiden) return; Trace("[wm]   EffectCharges> " + effect); }
        private static void EffectChargesPostfix(string effect, int __result) { if (!tracingWarmaiden) return; Trace("[wm]   EffectCharges< " + effect + " = " + __result); }
        private static void SetAuraTraitPrefix(Character __instance, Character theCaster, string auracurse, int charges){ if (!tracingWarmaiden) return; Trace("[wm]   SetAuraTrait> " + (__instance == null ? "-" : __instance.Id) + " " + auracurse + " x" + charges); }
        private static void SetAuraTraitPostfix(Character __instance, string auracurse){ if (!tracingWarmaiden) return; Trace("[wm]   SetAuraTrait< " + (__instance == null ? "-" : __instance.Id) + " " + auracurse); }
        private static void ScrollCombatTextPrefix(string text, Enums.CombatScrollEffectType type){ if (!tracingWarmaiden) return; Trace("[wm]   ScrollCombatText> '" + text + "' " + type); }
        private static void ScrollCombatTextPostfix(string text){ if (!tracingWarmaiden) return; Trace("[wm]   ScrollCombatText< '" + text + "'"); }
        private static void PlayEffectACPrefix(string effect, bool isHero){ if (!tracingWarmaiden) return; Trace("[wm]   PlayEffectAC> " + effect + " hero=" + isHero); }
        private static void PlayEffectACPostfix(string effect){ if (!tracingWarmaiden) return; Trace("[wm]   PlayEffectAC< " + effect); }

        /// <summary>
        /// Hooks MoveNext of a compiler-generated coroutine state machine so
        /// its resume and park states show in the trace.
        /// </summary>
        private static void AttachCoroutineProbe(Harmony h, Type owner, string coroutine)
        {
            // Searches the owner's nested types for the first whose name starts with '<' +
            // coroutine + '>', patches its MoveNext with prefix, postfix and finalizer, and traces
            // the outcome; every failure is traced rather than thrown.
            try
            {
                Type sm = null;
                Type[] nested;
                try { nested = owner.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic); }
                catch { nested = new Type[0]; }
                string want = "<" + coroutine + ">";
                // Only the first match is used; for 'Start', a type starting '<Start>' matches but
                // '<StartX>' does not, because the '>' is part of the prefix.
                foreach (Type n in nested) { if (n != null && n.Name.StartsWith(want, StringComparison.Ordinal)) { sm = n; break; } }
                if (sm == null) { Trace("[co] no state machine for " + coroutine); return; }
                MethodInfo mn = sm.GetMethod("MoveNext", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (mn == null) { Trace("[co] no MoveNext on " + sm.Name); return; }
                h.Patch(mn,
                    prefix: new HarmonyMethod(typeof(ContentCompat), "CoMoveNextPrefix"),
                    postfix: new HarmonyMethod(typeof(ContentCompat), "CoMoveNextPostfix"),
                    finalizer: new HarmonyMethod(typeof(ContentCompat), "CoMoveNextFinalizer"));
                Trace("[co] probing " + sm.Name);
            }
            catch (Exception e) { Trace("[co] probe " + coroutine + " failed: " + e.Message); }
        }

        /// <summary>
        /// Reads the '&lt;&gt;1__state' field of a state machine by reflection; -999 is returned
        /// when the field is missing or cannot be read.
        /// </summary>
        private static int CoState(object inst)
        {
            try { FieldInfo f = inst.GetType().GetField("<>1__state", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (f == null) return -999; return (int)f.GetValue(inst); } catch { return -999; }
        }

        /// <summary>
        /// Traces up to the first four queued events just before the list is cleared; if reading
        /// them fails, only the bare line is traced.
        /// </summary>
        private static void ClearEventListPrefix()
        {
            if (!TraceEnabled()) return;
            try { System.Collections.IList l = new HarmonyLib.Traverse(MatchManager.Instance).Field("eventList")
                .GetValue<System.Collections.IList>(); string s = "";
                if (l != null) for (int i = 0; i < l.Count && i < 4; i++) s += l[i] + ",";
                Trace("[battle] ClearEventList [" + s + "]"); } catch { Trace("[battle] ClearEventList"); }
        }
        /// <summary>
        /// The (object) cast compares the plain reference and skips UnityEngine.Object's ==
        /// overload.
        /// </summary>
        private static void SetActiveProbe(GameObject __instance, bool value)
        {
            if (!CoHunting || (object)__instance == null) return;
            Trace("[co] SetActive(" + value + ") on '" + __instance.name + "'");
        }

        /// <summary>
        /// Postfix counterpart of CoMoveNextPrefix: traces the state the machine parked at after
        /// this step, only when it changed since the last park of that type name.
        /// </summary>
        private static void CoMoveNextPostfix(object __instance)
        {
            if (!TraceEnabled() || __instance == null) return;
            string name = __instance.GetType().Name;
            int state = CoState(__instance);
            int prev;
            if (CoParked.TryGetValue(name, out prev) && prev == state) return;
            CoParked[name] = state;
            Trace("[co] " + name + " parked #" + state);
        }

        // Logs the three calling frames of StopCoroutines.
        private static void StopCoroutinesPrefix()
        {
            // Stack frame 0 is this prefix; frames 1 to 3 are joined as 'Type.Method < ' entries.
            if (!TraceEnabled()) return;
            string w = "";
            try { System.Diagnostics.StackTrace st = new System.Diagnostics.StackTrace(true);
                for (int i = 1; i < st.FrameCount && i < 4; i++) {
                    MethodBase m = st.GetFrame(i)?.GetMethod();
                    if (m != null) w += m.DeclaringType?.Name + "." + m.Name + " < ";
                }
            } catch {}
            Trace("[battle] !! StopCoroutines (StopAllCoroutines) from " + w);
        }

        private static void CharacterSetEventPrefix(Character __instance, Enums.EventActivation theEvent)
        {
            if (!TraceEnabled() || (object)__instance == null) return;
            Trace("[co] Character.SetEvent " + __instance.Id + " " + theEvent.ToString());
        }

        private static void SetEventCoPrefix(Character theChar, Enums.EventActivation theEvent)
        {
            if (!TraceEnabled()) return;
            Trace("[battle] SetEventCo " + (theChar == null ? "-" : theChar.Id) + " " + theEvent.ToString());
        }

        // Unity exceptions, errors and asserts go into the trace.
        private static void OnUnityLogMessage(string condition, string stackTrace, UnityEngine.LogType type)
        {
            // Only Exception, Error and Assert messages are traced; the stack trace is cut to 700
            // characters and its line breaks turned into ' / ' so each message stays on one trace
            // line.
            if (!TraceEnabled()) return;
            if (type != UnityEngine.LogType.Exception && type != UnityEngine.LogType.Error && type != UnityEngine.LogType.Assert) return;
            string s = stackTrace ?? "";
            if (s.Length > 700) s = s.Substring(0, 700);
            Trace("[unity:" + type.ToString() + "] " + condition + " || " + s.Replace("\n",
 " / "));
        }

        /// <summary>
        /// The (object) null test skips UnityEngine.Object's == overload; each line shows the
        /// character id and the event.
        /// </summary>
        private static void ActivateTraitPrefix(Character __instance, Enums.EventActivation theEvent) { if (!TraceEnabled() || (object)__instance == null) return; Trace("[battle]   Trait> " + __instance.Id + " " + theEvent.ToString()); }
        private static void ActivateTraitPostfix(Character __instance, Enums.EventActivation theEvent, bool __result) { if (!TraceEnabled() || (object)__instance == null) return; Trace("[battle]   Trait< " + __instance.Id + " " + theEvent.ToString() + " ret=" + __result); }
        private static void ActivateItemPrefix(Character __instance, Enums.EventActivation theEvent) { if (!TraceEnabled() || (object)__instance == null) return; Trace("[battle]   Item> " + __instance.Id + " " + theEvent.ToString()); }
        private static void ActivateItemPostfix(Character __instance, Enums.EventActivation theEvent) { if (!TraceEnabled() || (object)__instance == null) return; Trace("[battle]   Item< " + __instance.Id + " " + theEvent.ToString()); }
        private static void FinishSetEventPostfix(Character __instance, Enums.EventActivation theEvent) { if (!TraceEnabled() || (object)__instance == null) return; Trace("[battle]   Finish< " + __instance.Id + " " + theEvent.ToString()); }

        /// <summary>
        /// Formats an exception as 'Type: message', adds type names for a TypeLoadException,
        /// appends inner exceptions after ' &lt;- ' recursively and the one-line stack trace after
        /// ' @ ', and caps the result at 700 characters.
        /// </summary>
        private static string Describe(Exception ex)
        {
            string s = ex.GetType().Name + ": " + ex.Message;
            if (ex is TypeLoadException)
            {
                try { object tn = ex.GetType().GetProperty("TypeName", BindingFlags.Instance | BindingFlags.Public)?.GetValue(ex, null);
                    if (tn != null) s += " [type " + tn + "]";
                    PropertyInfo ty = ex.GetType().GetProperty("Types");
                    if (ty != null) { Array a = ty.GetValue(ex, null) as Array; if (a != null) foreach (object o in a) s += " [type " + o + "]"; }
                } catch { }
            }
            // The inner text is itself capped at 700 before being appended, and the outer cap then
            // applies to the whole.
            if (ex.InnerException != null) s += " <- " + Describe(ex.InnerException);
            if (!string.IsNullOrEmpty(ex.StackTrace)) s += " @ " + ex.StackTrace.Replace("\r", "").Replace("\n", " / ");
            if (s.Length > 700) s = s.Substring(0, 700);
            return s;
        }

        // Opcode value -> OpCode, built from the OpCodes class.
        private static Dictionary<short, System.Reflection.Emit.OpCode> BuildOpCodeMap()
        {
            // Maps each opcode's 16-bit Value to its OpCode, from every public static field of
            // OpCodes; two-byte codes carry 0xFE in their high byte.
            Dictionary<short, System.Reflection.Emit.OpCode> m = new Dictionary<short, System.Reflection.Emit.OpCode>();
            foreach (FieldInfo f in typeof(System.Reflection.Emit.OpCodes).GetFields(
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static))
            {
                System.Reflection.Emit.OpCode oc = (System.Reflection.Emit.OpCode)f.GetValue(null);
                m[oc.Value] = oc;
            }
            return m;
        }
        /// <summary>
        /// Built once, when the class is first initialized.
        /// </summary>
        private static readonly Dictionary<short, System.Reflection.Emit.OpCode> OpCodeMap = BuildOpCodeMap();

        // Resolves every metadata token in a method's IL against its module
        // and traces the tokens that cannot be resolved.
        private static void ScanIlTokens(MethodInfo m)
        {
            // Walks the raw IL of m opcode by opcode, reads each metadata token operand and
            // resolves it against m's module with the declaring type's and m's own generic
            // arguments; tokens that resolve to null or throw are traced.
            Module mod = m.Module;
            Type[] typeArgs = m.DeclaringType == null ? Type.EmptyTypes : m.DeclaringType.GetGenericArguments();
            Type[] methodArgs = m.GetGenericArguments();
            // GetMethodBody returns null for a method with no body; the call then throws and
            // ProbeTraitIl traces that method as a crashed scan.
            byte[] il = m.GetMethodBody().GetILAsByteArray();
            int i = 0;
            while (i < il.Length)
            {
                short op = il[i];
                i++;
                // A 0xFE byte starts a two-byte opcode: bytes FE 01 give the value 0xFE01.
                if (op == 0xFE) { op = (short)(0xFE00 | il[i]); i++; }
                System.Reflection.Emit.OpCode oc;
                // An unknown value means the byte walk has lost its place, so the scan of this
                // method stops silently.
                if (!OpCodeMap.TryGetValue(op, out oc)) return; // corrupt stream, stop
                // Operand sizes follow the operand type; any type not listed, including tokens,
                // branch offsets and 32-bit values, takes 4 bytes.
                int operandSize = 4;
                switch (oc.OperandType)
                {
                    case System.Reflection.Emit.OperandType.InlineNone: operandSize = 0; break;
                    case System.Reflection.Emit.OperandType.ShortInlineVar:
                    case System.Reflection.Emit.OperandType.ShortInlineBrTarget:
                    case System.Reflection.Emit.OperandType.ShortInlineI: operandSize = 1; break;
                    case System.Reflection.Emit.OperandType.InlineVar: operandSize = 2; break;
                    case System.Reflection.Emit.OperandType.InlineI8:
                    case System.Reflection.Emit.OperandType.InlineR: operandSize = 8; break;
                    case System.Reflection.Emit.OperandType.InlineSwitch:
                        // A switch holds a 4-byte count and then 4 bytes per target: 3 targets
                        // take 4 + 12 = 16 bytes.
                        int n = BitConverter.ToInt32(il, i); operandSize = 4 + 4 * n; break;
                }
                if (oc.OperandType == System.Reflection.Emit.OperandType.InlineMethod ||
                    oc.OperandType == System.Reflection.Emit.OperandType.InlineField ||
                    oc.OperandType == System.Reflection.Emit.OperandType.InlineType ||
                    oc.OperandType == System.Reflection.Emit.OperandType.InlineTok ||
                    oc.OperandType == System.Reflection.Emit.OperandType.InlineString)
                {
                    // The token is read at i before i is advanced past the operand.
                    int token = BitConverter.ToInt32(il, i);
                    try
                    {
                        // Strings resolve through ResolveString, everything else through
                        // ResolveMember.
                        object r = oc.OperandType == System.Reflection.Emit.OperandType.InlineString ? mod.ResolveString(token) : (object)mod.ResolveMember(token, typeArgs, methodArgs);
                        if (r == null) Trace("[il] " + m.Name + " token 0x" + token.ToString("X8") + " -> NULL");
                    }
                    catch (Exception e)
                    {
                        Trace("[il] " + m.Name + " token 0x" + token.ToString("X8") + " (" + oc.Name + ") FAILED: " + Describe(e));
                    }
                }
                i += operandSize;
            }
        }

        /// <summary>
        /// Scans the IL of every method Trait declares and traces unresolvable tokens.
        /// </summary>
        private static void ProbeTraitIl()
        {
            // Scans every method Trait itself declares, static or instance, public or not; a scan
            // that throws is traced and the loop goes on, and the final count covers only scans
            // that finished.
            try
            {
                MethodInfo[] ms = typeof(Trait).GetMethods(
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                int scanned = 0;
                foreach (MethodInfo m in ms)
                {
                    try { ScanIlTokens(m); scanned++; }
                    catch (Exception e) { Trace("[il] scan " + m.Name + " crashed: " + Describe(e)); }
                }
                Trace("[il] scanned " + scanned + "/" + ms.Length + " methods");
            }
            catch (Exception e) { Trace("[il] probe crashed: " + Describe(e)); }
        }

        /// <summary>
        /// Single game calls run once, in isolation, against the first hero
        /// seen in a match.
        /// </summary>
        private static string ProbeEffectCharges(Character c) { return "EffectCharges=" + c.EffectCharges("stanzaiii"); }
        /// <summary>
        /// Applies 'powerful' with 3 charges to the hero itself through SetAuraTrait, during a live
        /// match.
        /// </summary>
        private static string ProbeSetAuraTrait(Character c) { c.SetAuraTrait(c, "powerful", 3, true); return "SetAuraTrait ok"; }
        /// <summary>
        /// Casts the hero item to CharacterItem, as Snapshot does, and shows combat text 'probe'
        /// with effect type 7.
        /// </summary>
        private static string ProbeScrollCombatText(Character c) { ((CharacterItem)c.HeroItem).ScrollCombatText("probe", (Enums.CombatScrollEffectType)7); return "ScrollCombatText ok"; }
        private static string ProbePlayEffectAC(Character c) { EffectsManager.Instance.PlayEffectAC("powerful", true, ((CharacterItem)c.HeroItem).CharImageT, false, 0f, false); return "PlayEffectAC ok"; }
        /// <summary>
        /// Calls warmaiden directly on a new Trait, bypassing DoTrait and its restriction check.
        /// </summary>
        private static string ProbeWarmaiden(Character c) { new Trait().warmaiden(Enums.EventActivation.BeginTurn, c, null, 0, "", null, "warmaiden"); return "warmaiden ok"; }
        /// <summary>
        /// Reads the 'traits_Warmaiden' text with an empty second argument.
        /// </summary>
        private static string ProbeTraitText(Character c) { return "text=" + Texts.Instance.GetText("traits_Warmaiden", ""); }

        /// <summary>
        /// Exercises Globals.GetCanonicalTraitId, GetTraitData and a reflected
        /// trait call once the content is loaded.
        /// </summary>
        private static void ProbeCanonicalWithGlobals()
        {
            // Runs once after a successful import when tracing is on; each of the three steps has
            // its own try, so all are attempted.
            Globals g = Globals.Instance;
            if (g == null) { Trace("[probe2] no globals"); return; }
            try { Trace("[probe2] canonical=" + g.GetCanonicalTraitId("warmaiden", null)); } catch (Exception e) { Trace("[probe2] GetCanonicalTraitId threw: " + Describe(e)); }
            try { TraitData td = g.GetTraitData("warmaiden", null); Trace("[probe2] traitData=" + (td == null ? "NULL" : td.Id + " activatesOnBeginTurn=" + td.ActivatesOn(Enums.EventActivation.BeginTurn))); } catch (Exception e) { Trace("[probe2] GetTraitData threw: " + Describe(e)); }
            try { Trait tInst = new Trait(); MethodInfo mw = typeof(Trait).GetMethod("warmaiden");
                Trace("[probe2] invoke warmaiden with (BeginTurn,null,...)");
                // Invoked by reflection with a null character and target; an exception from
                // warmaiden arrives wrapped in TargetInvocationException, and Describe adds the
                // inner exception after ' <- '.
                mw.Invoke(tInst, new object[] { Enums.EventActivation.BeginTurn, null, null, 0, "", null, "warmaiden" });
                Trace("[probe2] invoke ok"); } catch (Exception e) { Trace("[probe2] invoke threw: " + Describe(e)); }
        }

        /// <summary>
        /// Startup probe of trait id handling: Sanitize, GetBaseTraitId, IsClassicCharacter(null),
        /// the reflected Trait method and its parameter types, and the count of static non-public
        /// fields on HeroClassicModeManager, each traced separately.
        /// </summary>
        private static void ProbeTraitIdPath()
        {
            string id = "warmaiden";
            try { Trace("[probe] Sanitize=" + Functions.Sanitize(id, true)); }
            catch (Exception e) { Trace("[probe] Sanitize threw: " + Describe(e)); }
            try { Trace("[probe] GetBaseTraitId=" + HeroClassicModeManager.GetBaseTraitId(id)); }
            catch (Exception e) { Trace("[probe] GetBaseTraitId threw: " + Describe(e)); }
            try { Trace("[probe] IsClassicCharacter(null)=" + HeroClassicModeManager.IsClassicCharacter(null)); }
            catch (Exception e) { Trace("[probe] IsClassicCharacter threw: " + Describe(e)); }
            try
            {
                MethodInfo mi = typeof(Trait).GetMethod(id);
                Trace("[probe] Trait.GetMethod(" + id + ")=" + (mi == null ? "NULL" : "ok"));
                if (mi != null)
                    Trace("[probe] param types=" + string.Join(",", mi.GetParameters().Select(p => p.ParameterType.Name).ToArray()));
            }
            catch (Exception e) { Trace("[probe] GetMethod threw: " + Describe(e)); }
            try
            {
                Trace("[probe] classic mgr fields=" + typeof(HeroClassicModeManager).GetFields(BindingFlags.NonPublic | BindingFlags.Static).Length);
            }
            catch (Exception e) { Trace("[probe] classic mgr threw: " + Describe(e)); }
        }

        /// <summary>
        /// Asks the runtime to compile every method Trait declares with PrepareMethod before any is
        /// called, traces each method whose compile fails with the reason, and ends with the ok and
        /// fail totals.
        /// </summary>
        private static void ProbeTraitJit()
        {
            try
            {
                MethodInfo[] ms = typeof(Trait).GetMethods(
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                int ok = 0;
                int fail = 0;
                foreach (MethodInfo m in ms)
                {
                    try
                    {
                        System.Runtime.CompilerServices.RuntimeHelpers.PrepareMethod(m.MethodHandle);
                        ok++;
                    }
                    catch (Exception e)
                    {
                        fail++;
                        Trace("[jit] FAIL " + m.Name + " -> " + Describe(e));
                    }
                }
                Trace("[jit] Trait methods ok=" + ok + " fail=" + fail);
            }
            catch (Exception e) { Trace("[jit] probe crashed: " + Describe(e)); }
        }

        /// <summary>
        /// Patches Trait.DoTrait with TraitDoTraitReplace outside the battle trace; results go to
        /// the normal log instead of the trace.
        /// </summary>
        private static void AttachTraitDispatchFix(Harmony h)
        {
            try
            {
                MethodInfo orig = AccessTools.Method(typeof(Trait), "DoTrait");
                if (orig == null) { Log.LogWarning("[trait] Trait.DoTrait not found"); return; }
                h.Patch(orig, prefix: new HarmonyMethod(typeof(ContentCompat), "TraitDoTraitReplace"));
                Log.LogInfo("[trait] Trait.DoTrait dispatch replaced with cached delegates");
            }
            catch (Exception e) { Log.LogError("[trait] dispatch fix failed: " + e); }
        }

        // Retextures a cloned figure: only renderers carrying a SpriteSkin get the new sprite.
        private static void SwapSprites(GameObject root, Sprite sprite)
        {
            // Includes inactive children; renderers without a sprite are skipped.
            foreach (SpriteRenderer sr in root.GetComponentsInChildren<SpriteRenderer>(true))
            {
                if (sr == null || sr.sprite == null) continue;
                bool skinned = false;
                // SpriteSkin is matched by type name, so no reference to its assembly is needed;
                // only components on the renderer's own GameObject count.
                foreach (Component comp in sr.GetComponents<Component>())
                    if (comp != null && comp.GetType().Name == "SpriteSkin") { skinned = true; break; }
                if (skinned) sr.sprite = sprite;
            }
        }

        /// <summary>
        /// Maps the name of the folder a JSON file sits in to the type it is imported as, ignoring
        /// case; 'card' is handled separately by ImportAll.
        /// </summary>
        private static readonly Dictionary<string, Type> FolderTypes = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
        {
            { "trait", typeof(TraitData) }, { "subclass", typeof(SubClassData) }, { "perk", typeof(PerkData) },
            { "perknode", typeof(PerkNodeData) }, { "npc", typeof(NPCData) }, { "loot", typeof(LootData) },
            { "item", typeof(ItemData) }, { "cardback", typeof(CardbackData) }, { "skin", typeof(SkinData) },
            { "pack", typeof(PackData) }, { "event", typeof(EventData) }, { "requirement", typeof(EventRequirementData) },
            { "combat", typeof(CombatData) }, { "zone", typeof(ZoneData) }, { "challengetrait", typeof(ChallengeTrait) },
            { "challenge", typeof(ChallengeData) }, { "corruptionpack", typeof(CorruptionPackData) },
            { "cardplayer", typeof(CardPlayerPackData) }, { "cardplayerpairs", typeof(CardPlayerPairsPackData) },
            { "cinematic", typeof(CinematicData) }, { "keynotes", typeof(KeyNotesData) },
        };

        // The Globals dictionary each imported type is merged into.
        private static readonly Dictionary<Type, string> TypeToGlobalField = new Dictionary<Type, string>
        {
            { typeof(TraitData), "_TraitsSource" }, { typeof(SubClassData), "_SubClassSource" }, { typeof(PerkData), "_PerksSource" },
            { typeof(PerkNodeData), "_PerksNodesSource" }, { typeof(NPCData), "_NPCsSource" }, { typeof(LootData), "_LootDataSource" },
            { typeof(ItemData), "_ItemDataSource" }, { typeof(CardbackData), "_CardbackDataSource" }, { typeof(SkinData), "_SkinDataSource" },
            { typeof(PackData), "_PackDataSource" }, { typeof(EventData), "_Events" }, { typeof(EventRequirementData), "_Requirements" },
            { typeof(CombatData), "_CombatDataSource" }, { typeof(ZoneData), "_ZoneDataSource" }, { typeof(ChallengeTrait), "_ChallengeTraitsSource" },
            { typeof(ChallengeData), "_WeeklyDataSource" }, { typeof(CorruptionPackData), "_CorruptionPackDataSource" },
            { typeof(CardPlayerPackData), "_CardPlayerPackDataSource" }, { typeof(CardPlayerPairsPackData), "_CardPlayerPairsPackDataSource" },
            { typeof(CinematicData), "_Cinematics" }, { typeof(KeyNotesData), "_KeyNotes" },
        };

        private static readonly Dictionary<Type, string> ResourceFolderByType = new Dictionary<Type, string>
        {
            { typeof(TraitData), "Traits" }, { typeof(SubClassData), "SubClass" }, { typeof(PerkData), "Perks" }, { typeof(PerkNodeData), "PerkNode" },
            { typeof(NPCData), "NPCs" }, { typeof(LootData), "Loot" }, { typeof(ItemData), "Items" }, { typeof(CardbackData), "Cardbacks" },
            { typeof(SkinData), "Skins" }, { typeof(PackData), "Packs" }, { typeof(EventData), "World/Events" }, { typeof(EventRequirementData), "World/Events/Requirements" },
            { typeof(CombatData), "World/Combats" }, { typeof(ZoneData), "World/Zones" }, { typeof(ChallengeTrait), "Challenge/Traits" },
            { typeof(ChallengeData), "Challenge/Weeks" }, { typeof(CorruptionPackData), "CorruptionRewards" }, { typeof(CardPlayerPackData), "CardPlayer" },
            { typeof(CardPlayerPairsPackData), "CardPlayerPairs" }, { typeof(CinematicData), "Cinematics" }, { typeof(KeyNotesData), "KeyNotes" },
        };

        // Names that differ from the AtO field name by a JSON rename.
        private static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "stickerindifferent", "stickerindiferent" },
            { "autounlock", "initialunlock" },
            { "activation", "activations" },
            { "traitcardforallheroes", "traitcardforallheroes" },
        };

        /// <summary>
        /// Every known object keyed by id, ignoring case, with at most one object per exact runtime
        /// type; filled by LoadVanillaFromGlobals, the imports and ImportGameObjects, and read by
        /// MapFind and Inject.
        /// </summary>
        private static readonly Dictionary<string, List<object>> IdMap = new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Member references collected by Populate during the JSON pass; ResolvePending resolves
        /// and then clears them.
        /// </summary>
        private static readonly List<PendingReference> Pending = new List<PendingReference>();

        // Items written inline as JSON inside another file become their own
        // ItemData instances, cached by their JSON text. Their card references
        // are resolved after all cards are imported.
        private static readonly Dictionary<string, ItemData> EmbeddedItemsByJson = new Dictionary<string, ItemData>(StringComparer.Ordinal);
        /// <summary>
        /// The non-card overrides of the last import, used by Inject when it is called without a
        /// list.
        /// </summary>
        private static List<KeyValuePair<string, object>> _overriddenNonCards = new List<KeyValuePair<string, object>>();
        /// <summary>
        /// Embedded items that carry an id; they are registered in IdMap and Globals after the
        /// cards are imported.
        /// </summary>
        private static readonly List<KeyValuePair<string, ItemData>> EmbeddedItems = new List<KeyValuePair<string, ItemData>>();
        /// <summary>
        /// Card references held back from an embedded item's JSON: SingleId fills CardToGain and
        /// ListIds fills CardToGainList once cards exist.
        /// </summary>
        private class PendingEmbeddedItemRef { public ItemData Item; public string SingleId; public string[] ListIds; }
        private static readonly List<PendingEmbeddedItemRef> PendingEmbeddedItemRefs = new List<PendingEmbeddedItemRef>();

        // DoItemData can nest, so each call pushes its target and item.
        private static readonly Stack<ItemDamageContext> ItemDamageContexts = new Stack<ItemDamageContext>();
        /// <summary>
        /// The target and item of one DoItemData call, read by the GetModifiedValue patches while
        /// that call is running.
        /// </summary>
        private struct ItemDamageContext { public Character Target; public ItemData ItemData; }

        /// <summary>
        /// One deferred assignment: once Id resolves to an object of WantedType, it is written into
        /// Member on Target.
        /// </summary>
        private class PendingReference
        {
            public object Target;
            public MemberInfo Member;
            public string Id;          // referenced id
            public bool IsList;        // member takes a list/array
            public Type WantedType;    // narrow the resolution attempt
            public List<object> Gathered; // shared by the ids of one list member
        }
        /// <summary>
        /// Returned by ConvertToken in place of a value when a member refers to other content: Id
        /// for a single reference, Ids for every id of a list, with the element or member type in
        /// WantedType.
        /// </summary>
        private class PendingMarker { public string Id; public List<string> Ids; public bool IsList; public Type WantedType; }

        /// <summary>
        /// Resolves each deferred reference in collection order and writes it into its member; a
        /// reference that does not resolve, or whose write throws, is skipped silently and the
        /// member keeps its earlier value. The list is cleared at the end.
        /// </summary>
        private static void ResolvePending()
        {
            foreach (PendingReference p in Pending)
            {
                try
                {
                    object resolved;
                    // Audio, sprite and game-object references resolve by name through their own
                    // lookups, not through IdMap.
                    if (p.WantedType == typeof(UnityEngine.AudioClip))
                    {
                        resolved = ResolveAudio(p.Id);
                        if (resolved == null) continue;
                    }
                    else if (p.WantedType == typeof(UnityEngine.Sprite))
                    {
                        resolved = ResolveSprite(p.Id);
                        if (resolved == null) continue;
                        // Imported portraits and frames get their slot's size and pivot.
                        string slot = p.Member != null ? p.Member.Name : "";
                        resolved = ApplySlotRule((Sprite)resolved, slot);
                    }
                    else if (p.WantedType == typeof(UnityEngine.GameObject))
                    {
                        resolved = FindGameObject(p.Id);
                        if (resolved == null) continue;
                    }
                    else
                    {
                        // Other references use MapFind, which can fall back to an object of
                        // another type, so the type is checked before the write.
                        resolved = MapFind(p.Id, p.WantedType);
                        if (resolved == null) continue;

                        if (!p.WantedType.IsInstanceOfType(resolved)) continue;
                    }

                    // The member's declared type, or the marker's list flag, decides whether the
                    // value is written as a collection or as one object.
                    Type mt = GetMemberType(p.Member);
                    bool isListLike = p.IsList || mt.IsArray || (mt.IsGenericType && mt.GetGenericTypeDefinition() == typeof(List<>));
                    // A list or array member is replaced by a new collection holding only the
                    // resolved objects of its element type, those of the member's earlier ids
                    // included. One resolved card for a CardDataNew[] member gives a one-element
                    // array.
                    if (isListLike)
                    {
                        Type elem = mt.IsArray ? mt.GetElementType() : mt.GetGenericArguments().FirstOrDefault();
                        if (elem == null) continue;
                        // Example: ids 'a' and 'b' for a CardDataNew[] member share one gathered
                        // list; resolving 'a' writes [A], resolving 'b' then writes [A, B]. If 'a'
                        // never resolves, the member ends as [B].
                        List<object> gathered = p.Gathered;
                        // A resolved collection contributes all its elements of the element type;
                        // strings are IEnumerable too and are excluded so a string is never split
                        // into characters.
                        IEnumerable e = resolved as IEnumerable;
                        if (e != null && !(resolved is string))
                        {
                            foreach (object o in e) if (o != null && elem.IsInstanceOfType(o)) gathered.Add(o);
                        }
                        else if (elem.IsInstanceOfType(resolved)) gathered.Add(resolved);
                        // Nothing of the right type gathered yet: the member is left as it was.
                        if (gathered.Count == 0) continue;

                        if (mt.IsArray)
                        {
                            Array arr = Array.CreateInstance(elem, gathered.Count);
                            for (int i = 0; i < gathered.Count; i++) arr.SetValue(gathered[i], i);
                            SetMember(p.Member, p.Target, arr);
                        }
                        else
                        {
                            IList list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elem));
                            foreach (object o in gathered) list.Add(o);
                            SetMember(p.Member, p.Target, list);
                        }
                    }
                    else
                    {
                        // Single-valued member: the resolved object is written directly.
                        SetMember(p.Member, p.Target, resolved);
                    }
                }
                catch { }
            }
            // Cleared so a later import starts with no stale references.
            Pending.Clear();
        }

        // World size and pivot per sprite slot; PPU follows from the PNG width.
        private struct SlotRule
        {
            /// <summary>
            /// Only Size.x feeds the pixels-per-unit value, so the drawn height follows the PNG's
            /// aspect ratio; Size.y is not read.
            /// </summary>
            public readonly Vector2 Size;
            /// <summary>
            /// Normalized pivot, 0 to 1 on each axis; Sprite.pivot itself is in pixels.
            /// </summary>
            public readonly Vector2 Pivot;
            public SlotRule(float w, float h, float px, float py)
            { Size = new Vector2(w, h); Pivot = new Vector2(px, py); }
        }
        /// <summary>
        /// Keyed by the name of the member a sprite is assigned to, ignoring case; members not
        /// listed keep the sprite as loaded.
        /// </summary>
        private static readonly Dictionary<string, SlotRule> SlotRules = new Dictionary<string, SlotRule>(StringComparer.OrdinalIgnoreCase)
        {
            { "SpritePortrait",        new SlotRule(1.10f, 1.72f, 0.5f, 0.5f) },
            { "SpritePortraitGrande",   new SlotRule(1.40f, 2.19f, 0.5f, 0.5f) },
            { "SpriteSilueta",          new SlotRule(1.72f, 1.12f, 0.5f, 0.0f) },
            { "SpriteSiluetaGrande",    new SlotRule(5.12f, 5.12f, 0.5f, 0.0f) },
            { "SpriteBorder",          new SlotRule(1.72f, 1.12f, 0.5f, 0.0f) },
            { "SpriteBorderLocked",    new SlotRule(1.72f, 1.12f, 0.5f, 0.0f) },
        };
        /// <summary>
        /// Every sprite made from an imported PNG, rebased copies included; only these are ever
        /// rebased or resized.
        /// </summary>
        private static readonly HashSet<Sprite> CustomSprites = new HashSet<Sprite>();
        /// <summary>
        /// Sprite lookup by name, ignoring case: imported PNG names first, then vanilla card
        /// description sprites whose names are not taken.
        /// </summary>
        private static readonly Dictionary<string, Sprite> SpriteByName = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Returns a copy of an imported sprite with the slot's pixels per unit and pivot, or the
        /// sprite itself when it is not imported, the slot has no rule, the rect is under one
        /// pixel, it already matches, or creation fails.
        /// </summary>
        private static Sprite ApplySlotRule(Sprite s, string member)
        {
            if (s == null || !CustomSprites.Contains(s)) return s; // not an imported sprite - leave untouched
            if (!SlotRules.TryGetValue(member, out SlotRule rule)) return s;
            Rect r = s.rect;
            if (r.width < 1f || r.height < 1f) return s;
            float ppu = s.pixelsPerUnit;
            if (rule.Size.x > 0.01f)
            {
                // Example: a 512x800 PNG in SpritePortrait gets 512 / 1.10 ≈ 465.5 pixels per
                // unit, so it is drawn 1.10 wide and 800 / 465.5 ≈ 1.72 high. A result under 1
                // keeps the old value.
                ppu = r.width / rule.Size.x;
                if (ppu < 1f) ppu = s.pixelsPerUnit;
            }
            Vector2 pivot = rule.Pivot;
            // Sprite.pivot is in pixels, so the normalized pivot is scaled by the rect size before
            // comparing; a 512x800 sprite with pivot (256, 400) already matches the centre pivot.
            if (Math.Abs(s.pixelsPerUnit - ppu) < 0.01f && s.pivot == pivot * r.size)
                return s; // already matches
            try
            {
                // The copy shares the texture and rect; the old sprite is not destroyed and stays
                // in CustomSprites.
                Sprite rebased = Sprite.Create(s.texture, r, pivot, ppu, 0, SpriteMeshType.FullRect);
                if (rebased == null) return s;
                rebased.name = s.name;
                // Added so later checks still recognize the rebased sprite as imported.
                CustomSprites.Add(rebased);
                Log.LogInfo("[sprite] " + member + ": '" + s.name + "' rect=" + r.size
                    + " ppu " + s.pixelsPerUnit.ToString("0") + " -> ppu " + ppu.ToString("0")
                    + " pivot=" + rebased.pivot + " bounds=" + rebased.bounds.size);
                return rebased;
            }
            catch (Exception e)
            {
                Log.LogWarning("[sprite] " + member + ": rebase of '" + s.name + "' failed: " + e.Message);
                return s;
            }
        }

        /// <summary>
        /// Postfix on PlayerManager.IsHeroUnlocked: leaves a true answer alone and turns false into
        /// true only for a subclass whose InitialUnlock is set, which FixSubClassData takes from
        /// the JSON's AutoUnlock.
        /// </summary>
        private static void IsHeroUnlockedPostfix(string subclass, ref bool __result)
        {
            if (__result || string.IsNullOrEmpty(subclass)) return;
            try
            {
                Globals g = Globals.Instance;
                if (g == null) return;
                SubClassData sc = g.GetSubClassData(subclass);
                if (sc != null && sc.InitialUnlock) __result = true;
            }
            catch { }
        }

        // 1 when vanilla hero frames use a bottom pivot, so imported frames are
        // rebased to match; decided once from a vanilla subclass.
        private static int _borderPivotMode = -1;
        /// <summary>
        /// Decides once per run whether imported frames are rebased, from the first listed vanilla
        /// subclass that has a frame: its locked frame first, then its border.
        /// </summary>
        private static int BorderPivotMode()
        {
            if (_borderPivotMode >= 0) return _borderPivotMode;
            try
            {
                foreach (string id in new[] { "ranger", "warrior", "healer", "mage", "scout" })
                {
                    SubClassData sc = Globals.Instance.GetSubClassData(id);
                    if (sc == null) continue;
                    Sprite frame = sc.SpriteBorderLocked ?? sc.SpriteBorder;
                    if (frame == null) continue;
                    // Sprite.pivot is in pixels, so this holds only when the vanilla frame's pivot
                    // lies within half a pixel of its bottom edge.
                    _borderPivotMode = frame.pivot.y <= 0.5f ? 1 : 0;
                    Log.LogInfo(string.Format("[heroframe] vanilla reference '{0}': frame='{1}' rect={2} ", id, frame.name, frame.rect.size)
                        + string.Format("pivot={0} ppu={1} -> rebase-mods={2}", frame.pivot, frame.pixelsPerUnit, _borderPivotMode == 1));
                    return _borderPivotMode;
                }
                Log.LogWarning("[heroframe] no vanilla subclass frame found; mod frames left untouched");
            }
            catch (Exception e) { Log.LogWarning("[heroframe] vanilla reference failed: " + e.Message); }
            // With no usable vanilla frame, or on an error, the mode is set to 0 and kept for the
            // rest of the run.
            _borderPivotMode = 0;
            return 0;
        }

        /// <summary>
        /// Gives an imported frame sprite a bottom-centre pivot at 99 pixels per unit when vanilla
        /// frames use a bottom pivot; vanilla sprites, sprites whose pixel pivot already has y = 0
        /// and failed rebases come back unchanged.
        /// </summary>
        private static Sprite RebaseFrameSprite(Sprite s, string where)
        {
            if (s == null) return null;
            if (!CustomSprites.Contains(s)) return s;
            if (BorderPivotMode() != 1) return s;
            if (s.pivot.y == 0f) return s;
            try
            {
                Sprite rebased = Sprite.Create(s.texture, s.rect, new Vector2(0.5f, 0f), 99f, 0, SpriteMeshType.FullRect);
                rebased.name = s.name;
                CustomSprites.Add(rebased);
                Log.LogInfo(string.Format("[heroframe] {0}: rebased '{1}' pivot {2} -> {3}", where, s.name, s.pivot, rebased.pivot));
                return rebased;
            }
            catch (Exception e)
            {
                Log.LogWarning("[heroframe] " + where + ": rebase of '" + s.name + "' failed: " + e.Message);
                return s;
            }
        }

        /// <summary>
        /// One-line description for the frame logs; '(mod)' marks sprites in CustomSprites.
        /// </summary>
        private static string DescribeSprite(Sprite s)
        {
            if (s == null) return "NULL";
            return string.Format("'{0}' rect={1} pivot={2} ppu={3}", s.name, s.rect.size, s.pivot, s.pixelsPerUnit)
                + (CustomSprites.Contains(s) ? " (mod)" : "");
        }

        /// <summary>
        /// Portrait names already logged, so each portrait is reported only once per run.
        /// </summary>
        private static readonly HashSet<string> PopupPortraitsLogged = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Postfix on CharPopupMini.SetPortrait(SubClassData): logs the portrait sprite, its drawn
        /// size and scale, and the backdrop behind it; it changes nothing.
        /// </summary>
        private static void CharPopupMiniSetPortraitPostfix(CharPopupMini __instance)
        {
            try
            {
                SpriteRenderer portrait = AccessTools.Field(typeof(CharPopupMini), "portrait")?.GetValue(__instance) as SpriteRenderer;
                SpriteRenderer backdrop = AccessTools.Field(typeof(CharPopupMini), "bgGradient")?.GetValue(__instance) as SpriteRenderer;
                if (portrait == null || portrait.sprite == null) return;
                string name = portrait.sprite.name ?? "?";
                // HashSet.Add returns false for a name already seen, which ends the call before
                // any logging.
                if (!PopupPortraitsLogged.Add(name)) return;
                bool noBackdrop = backdrop == null || backdrop.sprite == null;
                Log.LogInfo(string.Format("[popup] portrait='{0}' rect={1} ppu={2:0} ", name, portrait.sprite.rect.size, portrait.sprite.pixelsPerUnit)
                    + string.Format("drawn={0} lossyScale={1} ", portrait.bounds.size, portrait.transform.lossyScale)
                    + string.Format("custom={0} ", CustomSprites.Contains(portrait.sprite))
                    + "backdrop='" + (noBackdrop ? "NULL" : backdrop.sprite.name) + "' "
                    + string.Format("backdropRect={0} ", noBackdrop ? Vector2.zero : backdrop.sprite.rect.size)
                    + string.Format("backdropDrawn={0}", backdrop == null ? Vector3.zero : backdrop.bounds.size));
            }
            catch (Exception e) { Log.LogWarning("[popup] log failed: " + e.Message); }
        }

        /// <summary>
        /// Harmony writes changes to __args back into the call, so the rebased sprites replace
        /// arguments 1 and 2 (border and locked) before SetSprite runs; argument 0, the portrait,
        /// is only logged.
        /// </summary>
        private static void HeroSelectionSetSpritePrefix(HeroSelection __instance, object[] __args)
        {
            try
            {
                // Imported border and locked frames are rebased before the game puts them on.
                for (int i = 1; i < __args.Length && i < 3; i++) __args[i] = RebaseFrameSprite(__args[i] as Sprite, i == 1 ? "border" : "locked");
                // subClassData is private and read through Traverse only to name the subclass in
                // the log.
                SubClassData sc = new HarmonyLib.Traverse(__instance).Field("subClassData").GetValue<SubClassData>();
                string sub = sc == null ? "?" : sc.Id;
                Log.LogInfo("[heroframe] SetSprite sub=" + sub
                    + " portrait=" + DescribeSprite(__args.Length != 0 ? __args[0] as Sprite : null)
                    + " border=" + DescribeSprite(__args.Length > 1 ? __args[1] as Sprite : null)
                    + " locked=" + DescribeSprite(__args.Length > 2 ? __args[2] as Sprite : null));
            }
            catch (Exception e) { Log.LogWarning("[heroframe] SetSprite prefix: " + e.Message); }
        }

        /// <summary>
        /// Logging only; the silhouette sprite is passed on unchanged.
        /// </summary>
        private static void HeroSelectionSetSpriteSiluetaPrefix(HeroSelection __instance, object[] __args)
        {
            try
            {
                SubClassData sc = new HarmonyLib.Traverse(__instance).Field("subClassData").GetValue<SubClassData>();
                Log.LogInfo("[heroframe] SetSpriteSilueta sub=" + (sc == null ? "?" : sc.Id)
                    + " silueta=" + DescribeSprite(__args.Length != 0 ? __args[0] as Sprite : null));
            }
            catch (Exception e) { Log.LogWarning("[heroframe] SetSpriteSilueta prefix: " + e.Message); }
        }

        /// <summary>
        /// Number of skin logs written; after 40 the postfix returns at once.
        /// </summary>
        private static int _setSkinLogs;
        private static void HeroSelectionSetSkinPostfix(HeroSelection __instance, string __0)
        {
            // The count only rises once spriteSR was found, so calls that warn about a null
            // renderer do not use up the 40.
            if (_setSkinLogs >= 40) return;
            try
            {
                SpriteRenderer sr = new HarmonyLib.Traverse(__instance).Field("spriteSR").GetValue<SpriteRenderer>();
                SubClassData sc = new HarmonyLib.Traverse(__instance).Field("subClassData").GetValue<SubClassData>();
                if (sr == null) { Log.LogWarning("[heroskin] spriteSR is null"); return; }
                Sprite sp = sr.sprite;
                _setSkinLogs++;
                // First SpriteMask under the selection, inactive ones included.
                SpriteMask mask = __instance.GetComponentInChildren<SpriteMask>(true);
                Log.LogInfo("[heroskin] sub=" + (sc == null ? "?" : sc.Id) + " skin='" + __0 + "' "
                    + string.Format("sprite={0} rect={1} ", sp == null ? "NULL" : sp.name, sp == null ? Vector2.zero : sp.rect.size)
                    + string.Format("pivot={0} enabled={1} ", sp == null ? Vector2.zero : sp.pivot, sr.enabled)
                    + string.Format("pos={0} scale={1} ", sr.transform.position, sr.transform.lossyScale)
                    + string.Format("sort={0}/{1} ", sr.sortingLayerName, sr.sortingOrder)
                    + "mask=" + (mask == null ? "none" : mask.name)
                    + " maskSprite=" + (mask == null || mask.sprite == null ? "NULL" : mask.sprite.name));
            }
            catch (Exception e) { Log.LogWarning("[heroskin] " + e.Message); }
        }

        /// <summary>
        /// Runs after the import: counts skins, warns for each one without a SpritePortrait, and
        /// logs details of portraits whose name contains 'portrait' without starting with
        /// 'portrait_'.
        /// </summary>
        private static void LogSkinSpriteDiagnostics(Globals g)
        {
            try
            {
                IDictionary skins = typeof(Globals).GetField("_SkinDataSource", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)
                    ?.GetValue(g) as IDictionary;
                if (skins == null) { Log.LogWarning("[skin] _SkinDataSource not found"); return; }
                int total = 0;
                int missing = 0;
                foreach (DictionaryEntry de in skins)
                {
                    SkinData sk = de.Value as SkinData;
                    if (sk == null) continue;
                    total++;
                    Sprite portrait = sk.SpritePortrait;
                    if (portrait == null)
                    {
                        missing++;
                        Log.LogWarning(string.Format("[skin] '{0}' has NO SpritePortrait (subclass={1})", de.Key, SafeSubclass(sk)));
                        continue;
                    }
                    string name = portrait.name ?? "";
                    if (name.Contains("portrait") && !name.StartsWith("portrait_", StringComparison.OrdinalIgnoreCase))
                        Log.LogInfo(string.Format("[skin] '{0}' portrait='{1}' rect={2} pivot={3} ", de.Key, name, portrait.rect.size, portrait.pivot)
                            + string.Format("bounds={0} ppu={1}", portrait.bounds.size, portrait.pixelsPerUnit));
                }
                Log.LogInfo(string.Format("[skin] skins={0} missing-portrait={1}", total, missing));
            }
            catch (Exception e) { Log.LogWarning("[skin] diagnostic failed: " + e.Message); }
        }

        /// <summary>
        /// Subclass id of a skin for the log, or '?' when it is missing or reading it throws.
        /// </summary>
        private static string SafeSubclass(SkinData sk)
        {
            try { return sk.SkinSubclass?.Id ?? "?"; }
            catch { return "?"; }
        }

        // Indexes the game's own content by normalized id so imports can find
        // and extend it, then loads the imported sprites.
        private static void LoadVanillaFromGlobals(Globals g)
        {
            // Indexes every Globals dictionary named in TypeToGlobalField under normalized keys;
            // MapAdd keeps the first object of each type per key.
            foreach (KeyValuePair<Type, string> kv in TypeToGlobalField)
            {
                try
                {
                    FieldInfo f = typeof(Globals).GetField(kv.Value, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                    if (f == null) continue;
                    IDictionary dict = f.GetValue(g) as IDictionary;
                    if (dict == null) continue;
                    foreach (DictionaryEntry de in dict)
                        if (de.Value != null && de.Key != null) MapAdd(NormalizeId(de.Key.ToString()), de.Value);
                }
                catch { }
            }
            // Runtime dictionaries are indexed too; an entry whose normalized key and exact type
            // are already indexed from a source dictionary is not added again.
            foreach (string fname in new[] { "_Traits", "_SubClass", "_AurasCurses", "_NPCs", "_Cards", "_CardsSource" })
            {
                try
                {
                    FieldInfo f = typeof(Globals).GetField(fname, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                    if (f == null) continue;
                    IDictionary dict = f.GetValue(g) as IDictionary;
                    if (dict == null) continue;
                    foreach (DictionaryEntry de in dict)
                        if (de.Value != null && de.Key != null) MapAdd(NormalizeId(de.Key.ToString()), de.Value);
                }
                catch { }
            }
            // The sprite index is rebuilt as part of vanilla indexing, so it also needs Globals.
            BuildSpriteIndex(g);
        }

        /// <summary>
        /// Loads a PNG and copies it into a new RGBA32 texture without mipmaps, bilinear and
        /// clamped. Returns null when the bytes are not a loadable image; if the copy step throws,
        /// the temporary texture is returned instead.
        /// </summary>
        private static Texture2D LoadPngTexture(string path)
        {
            Texture2D raw = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // LoadImage resizes the 2x2 placeholder to the image's size.
            if (!ImageConversion.LoadImage(raw, System.IO.File.ReadAllBytes(path))) return null;
            try
            {
                Texture2D tex = new Texture2D(raw.width, raw.height, TextureFormat.RGBA32, false, false);
                tex.SetPixels32(raw.GetPixels32());
                tex.filterMode = FilterMode.Bilinear;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.anisoLevel = 1;
                // Uploads the pixels; the texture stays readable on the CPU.
                tex.Apply(false, false);
                // The temporary texture is destroyed only on success, since it is the fallback on
                // failure.
                UnityEngine.Object.Destroy(raw);
                return tex;
            }
            catch (Exception e)
            {
                Log.LogWarning("[sprite] mip chain failed for " + System.IO.Path.GetFileName(path) + ": " + e.Message);
                return raw;
            }
        }

        // PNGs under any 'sprite' folder of Obeliskial_importing, keyed by
        // lowercase file name, plus the sprites vanilla card descriptions use.
        private static void BuildSpriteIndex(Globals g)
        {
            // Both indexes start empty on each build, so sprites from an earlier import drop out
            // of lookups even though their objects remain.
            SpriteByName.Clear();
            CustomSprites.Clear();
            try
            {
                string root = System.IO.Path.Combine(Paths.ConfigPath, "Obeliskial_importing");
                HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
                int loaded = 0;
                if (System.IO.Directory.Exists(root))
                {
                    foreach (string file in System.IO.Directory.GetFiles(root, "*.png", System.IO.SearchOption.AllDirectories))
                    {
                        // Only PNGs whose direct parent folder is named 'sprite', ignoring case,
                        // are loaded.
                        if (!string.Equals(new System.IO.DirectoryInfo(System.IO.Path.GetDirectoryName(file)).Name, "sprite", StringComparison.OrdinalIgnoreCase)) continue;
                        string name = System.IO.Path.GetFileNameWithoutExtension(file).Trim().ToLowerInvariant();
                        // Names are trimmed and lowercased; a later file with the same name is
                        // skipped, so which one wins depends on the order the file system lists
                        // them.
                        if (string.IsNullOrEmpty(name) || !seen.Add(name)) continue;
                        try
                        {
                            Texture2D tex = LoadPngTexture(file);
                            if (tex == null) { Log.LogWarning("[sprite] '" + name + "' is not an image"); continue; }
                            // Every imported sprite starts at full size with a centre pivot and
                            // 100 pixels per unit; ApplySlotRule and RebaseFrameSprite make
                            // adjusted copies later for specific slots.
                            Sprite sp = Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
                            if (sp == null)
                            {
                                Log.LogWarning(string.Format("[sprite] Sprite.Create returned null for '{0}' ({1}x{2})", name, tex.width, tex.height));
                                continue;
                            }
                            sp.name = name;
                            SpriteByName[name] = sp;
                            CustomSprites.Add(sp);
                            loaded++;
                            if (name.Contains("portrait") || name.Contains("silueta"))
                                Log.LogInfo(string.Format("[sprite] {0}: {1}x{2} pivot={3} ", name, tex.width, tex.height, sp.pivot)
                                    + string.Format("bounds={0} ppu={1} ", sp.bounds.size, sp.pixelsPerUnit)
                                    + string.Format("mips={0} filter={1}", tex.mipmapCount, tex.filterMode));
                        }
                        catch (Exception e) { Log.LogWarning("[sprite] FAILED '" + name + "': " + e.GetType().Name + ": " + e.Message); }
                    }
                }
                Log.LogInfo(string.Format("[sprite] custom png sprites loaded: {0}", loaded));
                // Card description sprites only fill gaps, so an imported PNG with the same name
                // as a vanilla sprite takes its place in lookups.
                foreach (string fname in new[] { "_CardsSource", "_Cards" })
                {
                    IDictionary dict = typeof(Globals).GetField(fname, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)
                        ?.GetValue(g) as IDictionary;
                    if (dict == null) continue;
                    foreach (DictionaryEntry de in dict)
                    {
                        CardDataNew card = de.Value as CardDataNew;
                        if (card == null) continue;
                        // description is found by reflection on the card's type or a base type.
                        Cards.Data.DescriptionData desc = FindFieldShallow(card.GetType(), "description")?.GetValue(card) as Cards.Data.DescriptionData;
                        if (desc == null || desc.Sprite == null) continue;
                        string sname = desc.Sprite.name;
                        if (!string.IsNullOrEmpty(sname) && !SpriteByName.ContainsKey(sname)) SpriteByName[sname] = desc.Sprite;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Turns a card id into the key form used by its text entries: removes 'v2', lowercases,
        /// then strips a trailing 'mnp' (unless the id contains 'cataclysm') or a trailing 'np'.
        /// Example: 'strikev2np' becomes 'strikenp' and then 'strike'.
        /// </summary>
        private static string TruncateCardId(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            s = s.Replace("v2", "").ToLowerInvariant();
            if (s.EndsWith("mnp") && !s.Contains("cataclysm")) return s.Substring(0, s.Length - 3);
            if (s.EndsWith("np")) return s.Substring(0, s.Length - 2);
            return s;
        }

        /// <summary>
        /// Sets CardName and Fluff from the 'cards' texts c_&lt;key&gt;_name and
        /// c_&lt;key&gt;_fluff; an empty or missing text leaves the field as imported.
        /// </summary>
        private static void LocalizeCard(CardRealtimeData crd)
        {
            if (crd == null) return;
            try
            {
                // Name and fluff come from the c_<id>_name / c_<id>_fluff texts
                // of the card, or of the card it upgrades from.
                string baseId = crd.Id;
                // An upgraded card uses the texts of the card it upgrades from, e.g. UpgradedFrom
                // 'strike' reads 'c_strike_name'.
                if (!string.IsNullOrEmpty(crd.UpgradedFrom)) baseId = crd.UpgradedFrom;
                string nm = Texts.Instance.GetText("c_" + TruncateCardId(baseId) + "_name", "cards");
                if (!string.IsNullOrEmpty(nm)) crd.CardName = nm;
                string fl = Texts.Instance.GetText("c_" + TruncateCardId(baseId) + "_fluff", "cards");
                if (!string.IsNullOrEmpty(fl)) crd.Fluff = fl;
            }
            catch { }
        }

        // Drops the cached description, rebuilds it through the game's own
        // builder and fixes the aura/curse sprite names in it.
        private static void ForceRebuildDescription(CardRealtimeData crd)
        {
            // Called for each imported card after PostInit, so its description is built from the
            // final card data.
            if (crd == null) return;
            try
            {
                Globals g = Globals.Instance;
                var cache = typeof(Globals).GetProperty("CardsDescriptionNormalized",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)
                    ?.GetValue(g, null) as IDictionary;
                // The cached description for this id is dropped before the rebuild.
                if (cache != null && cache.Contains(crd.Id)) cache.Remove(crd.Id);
                MethodInfo mi = typeof(Cards.Utility.CardDescriptionUtility).GetMethod(
                    "SetDescriptionNew", BindingFlags.Public | BindingFlags.Static, null,
                    new Type[] { typeof(Cards.CardRealtimeData), typeof(bool), typeof(Character), typeof(bool) }, null);
                // The builder carries the SetDescriptionNewPostfix patch, so this call already
                // applies the item and sprite-name fixes; the pass below repeats the sprite-name
                // fix and writes back only a changed text.
                if (mi != null) mi.Invoke(null, new object[] { crd, true, null, false });
                string cn = FixCurseSpriteNames(crd.DescriptionNormalized);
                if (cn != null && cn != crd.DescriptionNormalized)
                {
                    crd.DescriptionNormalized = cn;
                    if (cache != null) cache[crd.Id] = cn;
                }
            }
            catch { }
        }

        // Sprite tags naming an aura or curse by its key, Id or display name
        // are rewritten to use its lowercase Id.
        private static readonly Dictionary<string, string> CurseNameToId = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Captures everything between '&lt;sprite name=' and the next '&gt;' as group 1.
        /// </summary>
        private static readonly Regex SpriteTagRegex = new Regex(@"<sprite name=([^>]+)>", RegexOptions.Compiled);

        /// <summary>
        /// Maps every known spelling of an aura or curse (Id, dictionary key and ACName, each
        /// lowercased without spaces) to its lowercase Id; built from the runtime aura/curse
        /// dictionary before cards are injected.
        /// </summary>
        private static void BuildCurseNameMap(Globals g)
        {
            CurseNameToId.Clear();
            try
            {
                IDictionary dict = FindFieldShallow(typeof(Globals), "_AurasCurses")?.GetValue(g) as IDictionary;
                if (dict == null) return;
                foreach (DictionaryEntry de in dict)
                {
                    string key = de.Key as string;
                    AuraCurseData ac = de.Value as AuraCurseData;
                    if (ac == null) continue;
                    string id = ac.Id;
                    // An empty Id falls back to the dictionary key; with neither, the entry is
                    // skipped.
                    if (string.IsNullOrEmpty(id)) id = key;
                    if (string.IsNullOrEmpty(id)) continue;
                    CurseNameToId[NormalizeSpriteName(id)] = id.ToLowerInvariant();
                    if (!string.IsNullOrEmpty(key)) CurseNameToId[NormalizeSpriteName(key)] = id.ToLowerInvariant();
                    string acName = ac.ACName;
                    if (!string.IsNullOrEmpty(acName)) CurseNameToId[NormalizeSpriteName(acName)] = id.ToLowerInvariant();
                }
            }
            catch { }
        }

        /// <summary>
        /// Rewrites each sprite tag whose name matches a known spelling, e.g. '&lt;sprite name=Some
        /// Name&gt;' becomes '&lt;sprite name=x&gt;' when 'somename' maps to 'x'; other tags stay.
        /// While the map is empty the input comes back unchanged.
        /// </summary>
        private static string FixCurseSpriteNames(string desc)
        {
            if (string.IsNullOrEmpty(desc) || CurseNameToId.Count == 0) return desc;
            return SpriteTagRegex.Replace(desc, m =>
            {
                string id;
                if (CurseNameToId.TryGetValue(NormalizeSpriteName(m.Groups[1].Value), out id)) return "<sprite name=" + id + ">";
                return m.Value;
            });
        }

        /// <summary>
        /// Postfix on the card description builder; __0 is its first argument, the card whose
        /// description was just built.
        /// </summary>
        private static void SetDescriptionNewPostfix(CardRealtimeData __0)
        {
            if (__0 == null) return;
            SetDescriptionNewPostfixCore(__0);
        }

        /// <summary>
        /// Applies the item wording fix and the sprite-name fix, writes the text back only if it
        /// changed, and updates the card's description cache entry when one exists.
        /// </summary>
        private static void SetDescriptionNewPostfixCore(CardRealtimeData __0)
        {
            try
            {
                string desc = __0.DescriptionNormalized;
                if (string.IsNullOrEmpty(desc)) return;
                string nd = FixItemXEqualsTarget(__0, desc);
                if (CurseNameToId.Count > 0) nd = FixCurseSpriteNames(nd);
                if (nd == null || nd == desc) return;
                __0.DescriptionNormalized = nd;
                // Keep the description cache in sync with the card.
                Globals g = Globals.Instance;
                var cache = typeof(Globals).GetProperty("CardsDescriptionNormalized",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)?.GetValue(g, null) as IDictionary;
                // Only an existing cache entry is updated; no new entry is added here.
                if (cache != null && cache.Contains(__0.Id)) cache[__0.Id] = nd;
            }
            catch { }
        }

        // For items whose special value sets charges from an aura/curse, the
        // "your X" wording is swapped for the "target's X" wording.
        private static string FixItemXEqualsTarget(Cards.CardRealtimeData data, string desc)
        {
            // The enchantment item is checked first, the card's own item second.
            ItemData it = data.ItemEnchantment ?? data.Item;
            if (it == null || !UsesTargetAuraSpecialValue(it)) return desc;
            // Both texts are needed; the part of each before its first '{' is the fixed wording
            // that gets swapped.
            string q = Texts.Instance.GetText("cardsXEqualsYour", "");
            string t = Texts.Instance.GetText("cardsXEqualsTarget", "");
            if (string.IsNullOrEmpty(q) || string.IsNullOrEmpty(t)) return desc;
            int qb = q.IndexOf('{');
            int tb = t.IndexOf('{');
            string qKey = qb >= 0 ? q.Substring(0, qb) : q;
            string tKey = tb >= 0 ? t.Substring(0, tb) : t;
            if (string.IsNullOrEmpty(qKey) || qKey == tKey) return desc;
            // Example: with texts 'A {0}' and 'B {0}', every 'A ' in the description becomes 'B '.
            // Equal or empty prefixes leave it untouched. The replacement runs over the whole
            // description.
            return desc.Replace(qKey, tKey);
        }

        /// <summary>
        /// True when any of the six special values sets charges from an aura/curse.
        /// </summary>
        private static bool UsesTargetAuraSpecialValue(ItemData item)
        {
            return IsAuracurseSetCharges(item.AuracurseGain1SpecialValue)
                || IsAuracurseSetCharges(item.AuracurseGain2SpecialValue)
                || IsAuracurseSetCharges(item.AuracurseGain3SpecialValue)
                || IsAuracurseSetCharges(item.DttSpecialValues1)
                || IsAuracurseSetCharges(item.DttSpecialValues2)
                || IsAuracurseSetCharges(item.HealQuantitySpecialValue);
        }

        /// <summary>
        /// A special value counts only when it is in use and its modifier is AuracurseSetCharges.
        /// </summary>
        private static bool IsAuracurseSetCharges(SpecialValues sv)
        {
            return sv.Use && sv.Name == Enums.SpecialValueModifierName.AuracurseSetCharges;
        }

        /// <summary>
        /// Patches DoItemData to keep a stack of its target and item, and GetModifiedValue to read
        /// that stack; both are matched by full parameter lists and skipped when not found.
        /// </summary>
        private static void PatchDynamicEnchantmentX()
        {
            Type[] itemParams = new Type[] {
                typeof(Character), typeof(string), typeof(int), typeof(CardRealtimeData),
                typeof(string), typeof(ItemData), typeof(Character), typeof(int),
                typeof(CardRealtimeData), typeof(Enums.EventActivation)
            };
            MethodInfo doItemData = AccessTools.Method(typeof(Item), "DoItemData", itemParams);
            if (doItemData != null)
            {
                harmony.Patch(doItemData,
                    prefix: new HarmonyMethod(typeof(ContentCompat).GetMethod("ItemDoItemDataCapturePrefix",
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)),
                    postfix: new HarmonyMethod(typeof(ContentCompat).GetMethod("ItemDoItemDataReleasePostfix",
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)));
            }
            // GetModifiedValue(int, SpecialValues, ItemData, Character) gets a prefix that fills
            // in missing arguments and a postfix that recomputes the value.
            Type[] getParams = new Type[] { typeof(int), typeof(SpecialValues), typeof(ItemData), typeof(Character) };
            MethodInfo getModified = AccessTools.Method(typeof(ItemData), "GetModifiedValue", getParams);
            if (getModified != null)
            {
                harmony.Patch(getModified,
                    prefix: new HarmonyMethod(typeof(ContentCompat).GetMethod("ItemDataGetModifiedValueRestoreContextPrefix",
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)),
                    postfix: new HarmonyMethod(typeof(ContentCompat).GetMethod("ItemDataGetModifiedValueRoundAuracursePostfix",
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)));
            }
        }

        // Sounds that were not found at import time are looked up again when played.
        private static void PatchSoundLazyResolve()
        {
            // Adds fallback lookups to SoundData.GetSoundHit() and GetSoundRelease(Hero, NPC); any
            // failure leaves the sounds unpatched.
            try
            {
                MethodInfo getHit = AccessTools.Method(typeof(Cards.Data.SoundData), "GetSoundHit", Type.EmptyTypes);
                if (getHit != null)
                    harmony.Patch(getHit, postfix: new HarmonyMethod(typeof(ContentCompat).GetMethod("SoundDataGetSoundHitPostfix",
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)));
                MethodInfo getRelease = AccessTools.Method(typeof(Cards.Data.SoundData), "GetSoundRelease", new Type[] { typeof(Hero), typeof(NPC) });
                if (getRelease != null)
                    harmony.Patch(getRelease, postfix: new HarmonyMethod(typeof(ContentCompat).GetMethod("SoundDataGetSoundReleasePostfix",
                        BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)));
            }
            catch { }
        }

        /// <summary>
        /// Only acts when the game found no clip: resolves the name CardImporter.SoundName gives
        /// for index 0, hands the clip to CardImporter.ApplySound and returns it in place of null.
        /// </summary>
        private static void SoundDataGetSoundHitPostfix(Cards.Data.SoundData __instance, ref AudioClip __result)
        {
            if (__result != null || __instance == null) return;
            string name = CardImporter.SoundName(__instance, 0);
            if (string.IsNullOrEmpty(name)) return;
            AudioClip clip = ResolveAudio(name);
            if (clip == null) return;
            CardImporter.ApplySound(__instance, clip, null, null);
            __result = clip;
        }

        /// <summary>
        /// The same for the release sound: the female variant is tried first for a female hero
        /// subclass, or for a female NPC when there is no hero data, and the plain release clip is
        /// the fallback.
        /// </summary>
        private static void SoundDataGetSoundReleasePostfix(Cards.Data.SoundData __instance, Hero hero, NPC npc, ref AudioClip __result)
        {
            if (__result != null || __instance == null) return;
            string releaseName = CardImporter.SoundName(__instance, 1);
            string femaleName = CardImporter.SoundName(__instance, 2);
            bool female = false;
            try
            {
                if (hero != null && hero.HeroData != null && hero.HeroData.HeroSubClass != null)
                    female = hero.HeroData.HeroSubClass.Female;
                else if (npc != null && npc.NpcData != null)
                    female = npc.NpcData.Female;
            }
            catch { }
            // femaleClip is null for characters not marked female or when the female name does not
            // resolve, and then the release name is used.
            AudioClip femaleClip = female ? ResolveAudio(femaleName) : null;
            AudioClip clip = femaleClip ?? ResolveAudio(releaseName);
            if (clip == null) return;
            // Only one of the two release slots gets the clip: the female slot when a female clip
            // was found, otherwise the plain one.
            CardImporter.ApplySound(__instance, null, femaleClip == null ? clip : null, femaleClip);
            __result = clip;
        }

        /// <summary>
        /// Pushed before each DoItemData call and popped after it, so nested calls see their own
        /// context on top.
        /// </summary>
        private static void ItemDoItemDataCapturePrefix(Character target, ItemData itemData)
        {
            ItemDamageContexts.Push(new ItemDamageContext { Target = target, ItemData = itemData });
        }

        private static void ItemDoItemDataReleasePostfix()
        {
            if (ItemDamageContexts.Count > 0) ItemDamageContexts.Pop();
        }

        /// <summary>
        /// Only for AuracurseSetCharges values: fills a null itemData from the innermost DoItemData
        /// call or, failing that, the instance itself, and a null target from that call's target.
        /// The ref parameters change the arguments the original method receives.
        /// </summary>
        private static void ItemDataGetModifiedValueRestoreContextPrefix(ItemData __instance, SpecialValues specialValues, ref ItemData itemData, ref Character target)
        {
            if (!IsAuracurseSetCharges(specialValues)) return;
            // default(ItemDamageContext) has both fields null when no DoItemData call is running.
            ItemDamageContext ctx = ItemDamageContexts.Count > 0 ? ItemDamageContexts.Peek() : default(ItemDamageContext);
            if (itemData == null) itemData = ctx.ItemData ?? __instance;
            if (target == null) target = ctx.Target;
        }

        /// <summary>
        /// Overrides the result for AuracurseSetCharges values: the target's charges of the item's
        /// set aura/curse times the multiplier, rounded by Functions.FuncRoundToInt. Example: 8
        /// charges with multiplier 0.5 give 4. Without a target or a set aura/curse the game's
        /// result stays.
        /// </summary>
        private static void ItemDataGetModifiedValueRoundAuracursePostfix(ItemData __instance, SpecialValues specialValues, ItemData itemData, Character target, ref int __result)
        {
            if (!IsAuracurseSetCharges(specialValues) || target == null) return;
            ItemDamageContext ctx = ItemDamageContexts.Count > 0 ? ItemDamageContexts.Peek() : default(ItemDamageContext);
            // The item whose AuraCurseSetted is used: the argument first, then the innermost
            // DoItemData item, then the instance.
            ItemData source = itemData ?? ctx.ItemData ?? __instance;
            AuraCurseData ac = source == null ? null : source.AuraCurseSetted;
            if (ac == null) return;
            __result = Functions.FuncRoundToInt(target.GetAuraCharges(ac.Id) * specialValues.Multiplier);
        }

        /// <summary>
        /// Lowercases and removes spaces; used on both sides of every sprite-name lookup.
        /// </summary>
        private static string NormalizeSpriteName(string s)
        {
            return string.IsNullOrEmpty(s) ? s : s.ToLowerInvariant().Replace(" ", "");
        }

        /// <summary>
        /// Import key form: spaces removed and lowercased, e.g. 'Iron Will' becomes 'ironwill';
        /// null stays null. Unlike Normalize it keeps '_' and '-'.
        /// </summary>
        private static string NormalizeId(string s) { return s == null ? null : s.Replace(" ", "").ToLowerInvariant(); }

        private static string GetKey(object obj, Type type)
        {
            foreach (string name in new[] { "Id", "PackId", "TraitName", "SubClassName", "NPCName", "TierNum" })
            {
                MemberInfo mi = FindMember(type, name);
                if (mi == null) continue;
                object v = GetMember(mi, obj);
                if (v == null) continue;
                string key = v.ToString();
                if (type == typeof(SubClassData)) key = key.Replace(" ", "").ToLowerInvariant();
                return key;
            }
            return null;
        }

        /// <summary>
        /// ScriptableObjects must be created through ScriptableObject.CreateInstance; other types
        /// need a public parameterless constructor, or Activator throws.
        /// </summary>
        private static object CreateInstance(Type type)
        {
            if (typeof(ScriptableObject).IsAssignableFrom(type)) return ScriptableObject.CreateInstance(type);
            return Activator.CreateInstance(type);
        }

        // Imported subclasses are playable heroes; missing references and
        // singularity cards are taken over from the vanilla subclass.
        private static void FixSubClassData(object obj, JObject json, object vanilla, string key)
        {
            // Makes an imported subclass selectable: unblocked, a main character, with secondary
            // and third hero class from the JSON (or 'None') and an initial unlock from
            // AutoUnlock. One try covers all steps, so an exception skips the remaining ones.
            try
            {
                SetMemberByName(obj, "Blocked", false);
                SetMemberByName(obj, "MainCharacter", true);
                ForceHeroClassFromJson(obj, json, "HeroClassSecondary");
                ForceHeroClassFromJson(obj, json, "HeroClassThird");
                string source = json.Value<string>("SourceCharacterName");
                if (!string.IsNullOrEmpty(source)) SetMemberByName(obj, "SourceCharacterName", source);
                // AutoUnlock is found ignoring case; missing or null means locked. Its text must
                // convert with Convert.ToBoolean, e.g. 'true' or 'False'.
                JToken auto = json.GetValue("AutoUnlock", StringComparison.OrdinalIgnoreCase);
                bool unlock = auto != null && auto.Type != JTokenType.Null && Convert.ToBoolean(auto.ToString());
                SetMemberByName(obj, "InitialUnlock", unlock);
                ICollection singularity = GetMemberByName(obj, "CardsSingularity") as ICollection;
                // A singularity list that is missing or holds fewer than 15 entries is replaced
                // wholesale by the vanilla one.
                if ((singularity == null || singularity.Count < 15) && vanilla != null)
                {
                    object vs = GetMemberByName(vanilla, "CardsSingularity");
                    if (vs != null) SetMemberByName(obj, "CardsSingularity", vs);
                }
                // Runs last, so vanilla references fill only what is still null.
                RestoreSubClassRefs(obj, vanilla);
            }
            catch { }
        }

        /// <summary>
        /// Sets an enum member from the JSON value of the same name, ignoring case in both name and
        /// value; a missing or blank value sets 'None'. Non-enum members and parse failures leave
        /// the member alone.
        /// </summary>
        private static void ForceHeroClassFromJson(object obj, JObject json, string memberName)
        {
            try
            {
                MemberInfo mi = FindMember(obj.GetType(), memberName);
                if (mi == null) return;
                Type t = GetMemberType(mi);
                if (!t.IsEnum) return;
                string value = json.GetValue(memberName, StringComparison.OrdinalIgnoreCase)?.ToString();
                if (string.IsNullOrWhiteSpace(value)) value = "None";
                SetMember(mi, obj, Enum.Parse(t, value, true));
            }
            catch { }
        }

        /// <summary>
        /// Copies the vanilla item and trait slots that are still null, then fills cards: an empty
        /// or missing card array takes the vanilla array, otherwise each entry without a Card takes
        /// the vanilla Card at the same index.
        /// </summary>
        private static void RestoreSubClassRefs(object obj, object vanilla)
        {
            if (obj == null || vanilla == null) return;
            foreach (string name in new[] { "Item", "Trait0", "Trait1A", "Trait1B", "Trait2A", "Trait2B", "Trait3A", "Trait3B", "Trait4A", "Trait4B" })
            {
                if (GetMemberByName(obj, name) != null) continue;
                object v = GetMemberByName(vanilla, name);
                if (v != null) SetMemberByName(obj, name, v);
            }
            object cards = GetMemberByName(obj, "Cards");
            object vanillaCards = GetMemberByName(vanilla, "Cards");
            Array vanillaArr = vanillaCards as Array;
            if (vanillaArr == null) return;
            Array arr = cards as Array;
            if (arr == null || arr.Length == 0)
            {
                SetMemberByName(obj, "Cards", vanillaCards);
                return;
            }
            // Entries past the shorter array's length are not touched, e.g. 12 imported and 10
            // vanilla entries fill at most the first 10.
            int count = Math.Min(arr.Length, vanillaArr.Length);
            for (int i = 0; i < count; i++)
            {
                object entry = arr.GetValue(i);
                if (entry == null || GetMemberByName(entry, "Card") != null) continue;
                object vEntry = vanillaArr.GetValue(i);
                object card = vEntry == null ? null : GetMemberByName(vEntry, "Card");
                if (card != null) SetMemberByName(entry, "Card", card);
            }
        }

        /// <summary>
        /// Member lookup by normalized name; a missing member makes the set do nothing and the get
        /// return null.
        /// </summary>
        private static void SetMemberByName(object obj, string name, object value)
        {
            MemberInfo mi = FindMember(obj.GetType(), name);
            if (mi != null) SetMember(mi, obj, value);
        }

        private static object GetMemberByName(object obj, string name)
        {
            MemberInfo mi = FindMember(obj.GetType(), name);
            return mi != null ? GetMember(mi, obj) : null;
        }

        /// <summary>
        /// Calls a parameterless Init method if the type has one; any failure is ignored.
        /// </summary>
        private static void CallInit(object obj, Type type)
        {
            try
            {
                MethodInfo init = type.GetMethod("Init", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (init != null && init.GetParameters().Length == 0) init.Invoke(obj, null);
            }
            catch { }
        }

        // Members absent from the JSON and still unset are copied from the vanilla entry.
        private static void CopyMissingFields(object target, object vanilla, Type type, JObject json)
        {
            // JSON names are normalized and aliased the same way Populate does, so a JSON key
            // counts as set even if its value did not convert.
            HashSet<string> inJson = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (JProperty p in json.Properties())
            {
                string name = Normalize(p.Name);
                string alias;
                if (Aliases.TryGetValue(name, out alias)) name = alias;
                inJson.Add(name);
            }
            // Fields and writable properties, public or not, are considered, as in Populate.
            foreach (MemberInfo mi in type.GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (!(mi is FieldInfo))
                {
                    PropertyInfo pi = mi as PropertyInfo;
                    if (pi == null || !pi.CanWrite) continue;
                }
                if (inJson.Contains(Normalize(mi.Name))) continue;
                try
                {
                    object v = GetMember(mi, vanilla);
                    if (v == null) continue;
                    // Value-type members box to non-null and are never copied; only null reference
                    // members take the vanilla value.
                    if (GetMember(mi, target) != null) continue;
                    SetMember(mi, target, v);
                }
                catch { }
            }
        }

        /// <summary>
        /// Writes each JSON property into the field or writable property with the same normalized
        /// name, after alias mapping; unknown names are ignored and values that fail to convert are
        /// skipped. References to other content are not set here but queued in Pending.
        /// </summary>
        private static void Populate(object target, JObject json, Type type)
        {
            Dictionary<string, MemberInfo> members = new Dictionary<string, MemberInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (MemberInfo mi in type.GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (!(mi is FieldInfo))
                {
                    PropertyInfo pi = mi as PropertyInfo;
                    if (pi == null || !pi.CanWrite) continue;
                }
                // If two members normalize to the same name, the one listed later wins.
                members[Normalize(mi.Name)] = mi;
            }
            foreach (JProperty p in json.Properties())
            {
                string name = Normalize(p.Name);
                string alias;
                // Example: 'Sticker_Indifferent' normalizes to 'stickerindifferent' and the alias
                // maps it to 'stickerindiferent'.
                if (Aliases.TryGetValue(name, out alias)) name = alias;
                MemberInfo mi;
                if (!members.TryGetValue(name, out mi)) continue;
                Type mt = GetMemberType(mi);
                try
                {
                    object value = ConvertToken(p.Value, mt);
                    PendingMarker marker = value as PendingMarker;
                    if (marker != null)
                    {
                        // One gathered list is shared by every id of this member, so
                        // ResolvePending can build the final collection from all ids that resolve.
                        List<object> gathered = new List<object>();
                        foreach (string id in marker.Ids ?? new List<string> { marker.Id })
                            Pending.Add(new PendingReference { Target = target, Member = mi, Id = id, IsList = marker.IsList, WantedType = marker.WantedType, Gathered = gathered });
                        continue;
                    }
                    // A null conversion result leaves the member unchanged.
                    if (value != null) SetMember(mi, target, value);
                }
                catch { }
            }
        }

        // Converts a JSON token to the member's type; references to other
        // content come back as a PendingMarker to resolve after the import.
        private static object ConvertToken(JToken token, Type targetType)
        {
            // Conversion rules, tried in order: null; string; enum by name ignoring case; int
            // (also used for short and byte members); float, double, bool; collections; references
            // given as strings; nested objects.
            if (token == null || token.Type == JTokenType.Null) return null;
            if (targetType == typeof(string)) return token.ToString();
            if (targetType.IsEnum) return Enum.Parse(targetType, token.ToString(), true);
            if (targetType == typeof(int) || targetType == typeof(short) || targetType == typeof(byte)) return Convert.ToInt32(token.ToObject<object>());
            if (targetType == typeof(float)) return Convert.ToSingle(token.ToObject<object>());
            if (targetType == typeof(double)) return Convert.ToDouble(token.ToObject<object>());
            if (targetType == typeof(bool)) return Convert.ToBoolean(token.ToObject<object>());
            // Collections: the element type comes from the array or the first generic argument.
            if (typeof(IEnumerable).IsAssignableFrom(targetType) && targetType != typeof(string))
            {
                Type elem = targetType.IsArray ? targetType.GetElementType() : targetType.GetGenericArguments().FirstOrDefault();
                JArray arr = token as JArray;
                // A string that holds JSON, such as '["a","b"]', is parsed as the array.
                if (arr == null && token.Type == JTokenType.String)
                {
                    string text = token.ToString().Trim();
                    if (text.StartsWith("[") || text.StartsWith("{"))
                    {
                        try { arr = JToken.Parse(text) as JArray; } catch { }
                    }
                }
                if (arr == null)
                {
                    // A single value where a list of references is expected becomes a one-id list
                    // marker.
                    if (elem != null && IsReferenceType(elem))
                        return new PendingMarker { Id = token.ToString(), IsList = true, WantedType = elem };
                    // A single enum value becomes a one-element List of the enum type.
                    if (elem != null && elem.IsEnum)
                    {
                        IList single = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elem));
                        single.Add(Enum.Parse(elem, token.ToString(), true));
                        return single;
                    }
                    return null;
                }
                IList list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elem));
                List<string> ids = new List<string>();
                // Each element is converted on its own; a reference element contributes only its
                // id.
                foreach (JToken item in arr)
                {
                    object v = ConvertToken(item, elem);
                    PendingMarker pm = v as PendingMarker;
                    if (pm != null) ids.Add(pm.Id);
                    else if (v != null) list.Add(v);
                }
                // As soon as any element is a reference, only the ids are returned, in one list
                // marker, and directly converted elements are not carried in it.
                if (ids.Count > 0) return new PendingMarker { Id = ids[0], Ids = ids, IsList = true, WantedType = elem };
                // Array members get a real array copied from the list; other collections get the
                // List itself.
                if (targetType.IsArray)
                {
                    Array a = Array.CreateInstance(elem, list.Count);
                    list.CopyTo(a, 0);
                    return a;
                }
                return list;
            }
            // A string for a single reference member is normally an id to resolve later.
            if (IsReferenceType(targetType) && token.Type == JTokenType.String)
            {
                string text = token.ToString().Trim();
                if (text.StartsWith("{") || text.StartsWith("["))
                {
                    try
                    {
                        // Inline JSON is converted right away: an ItemData becomes an embedded
                        // item, any other type is converted from the parsed token; if that yields
                        // nothing usable the text is still treated as an id.
                        object inner = targetType == typeof(ItemData) ? ResolveAnyReference(token.ToString(), targetType) : ConvertToken(JToken.Parse(text), targetType);
                        if (inner != null && !(inner is PendingMarker)) return inner;
                    }
                    catch { }
                }
                return new PendingMarker { Id = token.ToString(), IsList = false, WantedType = targetType };
            }
            JObject obj = token as JObject;
            // An inline JSON object becomes a new instance populated recursively; its own
            // references are queued in Pending with the new instance as target.
            if (obj != null)
            {
                object instance = CreateInstance(targetType);
                if (instance != null)
                {
                    Populate(instance, obj, targetType);
                    return instance;
                }
            }
            // Anything else, such as a number for a reference member, converts to null and is
            // ignored.
            return null;
        }

        /// <summary>
        /// Classes and interfaces only: primitives, enums, string, decimal and all other value
        /// types are excluded.
        /// </summary>
        private static bool IsReferenceType(Type t)
        {
            return !t.IsPrimitive && !t.IsEnum && t != typeof(string) && t != typeof(decimal) && !t.IsValueType;
        }

        // Adds new entries to the Globals dictionaries and replaces the entries
        // that an import overrides, then rebuilds the runtime copies.
        private static void Inject(List<KeyValuePair<string, object>> overridden = null)
        {
            // Needs Globals; without it nothing is injected and no runtime dictionary is rebuilt.
            Globals g = Globals.Instance;
            if (g == null)
            {
                Log.LogWarning("Globals.Instance is null, injection skipped");
                return;
            }
            // Overrides grouped by type and key, so each IdMap value can be checked quickly for
            // being the one that must overwrite its Globals entry.
            Dictionary<Type, Dictionary<string, object>> byType = new Dictionary<Type, Dictionary<string, object>>();
            foreach (KeyValuePair<string, object> kv in overridden ?? _overriddenNonCards)
            {
                Type t = kv.Value.GetType();
                Dictionary<string, object> d;
                if (!byType.TryGetValue(t, out d))
                {
                    d = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    byType[t] = d;
                }
                d[kv.Key] = kv.Value;
            }
            // Every IdMap value whose exact type has a Globals dictionary is considered, vanilla
            // ones included; other types, such as cards and game objects, are skipped.
            foreach (KeyValuePair<string, List<object>> entry in IdMap)
            {
                foreach (object value in entry.Value)
                {
                    Type t = value.GetType();
                    string fieldName;
                    if (!TypeToGlobalField.TryGetValue(t, out fieldName)) continue;
                    try
                    {
                        FieldInfo f = typeof(Globals).GetField(fieldName, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                        if (f == null) continue;
                        object dict = f.GetValue(g);
                        if (dict == null) continue;
                        MethodInfo containsKey = dict.GetType().GetMethod("ContainsKey", BindingFlags.Instance | BindingFlags.Public);
                        Dictionary<string, object> d;
                        // An override must be the very object recorded for that key and type; a
                        // vanilla object under the same key does not count.
                        bool isOverride = byType.TryGetValue(t, out d) && d.ContainsKey(entry.Key) && d[entry.Key] == value;
                        // Keys already present are left alone unless this is the override, so
                        // indexed vanilla entries are not written back.
                        if (containsKey != null && (bool)containsKey.Invoke(dict, new object[] { entry.Key }) && !isOverride) continue;
                        if (isOverride)
                        {
                            // Overrides go through the indexer, replacing the old entry; Add is
                            // the path for new keys.
                            MethodInfo setItem = dict.GetType().GetMethod("set_Item", BindingFlags.Instance | BindingFlags.Public);
                            if (setItem != null)
                            {
                                setItem.Invoke(dict, new object[] { entry.Key, value });
                                continue;
                            }
                        }
                        MethodInfo add = dict.GetType().GetMethod("Add", BindingFlags.Instance | BindingFlags.Public);
                        if (add == null) continue;
                        add.Invoke(dict, new object[] { entry.Key, value });
                    }
                    catch { }
                }
            }
            try
            {
                // Trait clones are rebuilt from the updated source and the mod trait texts applied
                // to both trait dictionaries; a failure here does not stop the rebuilds below.
                g.CreateTraitClones();
                ApplyModTraitTexts();
            }
            catch { }
            // Subclasses are cloned into a cleared runtime dictionary, while aura/curse and NPC
            // entries are copied over the existing runtime ones.
            RebuildRuntime(g, "_SubClassSource", "_SubClass", true);
            CopySourceToRuntime(g, "_AurasCursesSource", "_AurasCurses");
            CopySourceToRuntime(g, "_NPCsSource", "_NPCs");
        }

        /// <summary>
        /// Clears the runtime dictionary and refills it from the source one; with instantiate set,
        /// Unity objects are cloned with Instantiate so runtime entries are separate objects, and
        /// other values are shared.
        /// </summary>
        private static void RebuildRuntime(Globals g, string sourceField, string runtimeField, bool instantiate)
        {
            try
            {
                FieldInfo sf = typeof(Globals).GetField(sourceField, BindingFlags.NonPublic | BindingFlags.Instance);
                FieldInfo rf = typeof(Globals).GetField(runtimeField, BindingFlags.NonPublic | BindingFlags.Instance);
                if (sf == null || rf == null) return;
                IDictionary source = (IDictionary)sf.GetValue(g);
                if (source == null) return;
                IDictionary runtime = (IDictionary)rf.GetValue(g);
                if (runtime == null) return;
                runtime.Clear();
                foreach (DictionaryEntry de in source)
                {
                    UnityEngine.Object uo = instantiate ? de.Value as UnityEngine.Object : null;
                    // The (object) cast tests the plain reference, so only a real null falls back
                    // to the source value.
                    runtime[de.Key] = (object)uo != null ? UnityEngine.Object.Instantiate(uo) : de.Value;
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes every source entry into the runtime dictionary under the same key without
        /// clearing it: runtime-only keys stay, and the same objects are shared.
        /// </summary>
        private static void CopySourceToRuntime(Globals g, string sourceField, string runtimeField)
        {
            try
            {
                FieldInfo sf = typeof(Globals).GetField(sourceField, BindingFlags.NonPublic | BindingFlags.Instance);
                FieldInfo rf = typeof(Globals).GetField(runtimeField, BindingFlags.NonPublic | BindingFlags.Instance);
                if (sf == null || rf == null) return;
                IDictionary source = (IDictionary)sf.GetValue(g);
                IDictionary runtime = (IDictionary)rf.GetValue(g);
                if (source == null || runtime == null) return;
                foreach (DictionaryEntry de in source) runtime[de.Key] = de.Value;
            }
            catch { }
        }

        /// <summary>
        /// Finds content by id for CardImporter and for ItemData strings: inline JSON becomes an
        /// embedded item, otherwise IdMap is tried, then the game's aura/curse or item lookup for
        /// those two types.
        /// </summary>
        private static object ResolveAnyReference(string id, Type wanted)
        {
            if (string.IsNullOrEmpty(id)) return null;
            if (wanted == typeof(ItemData))
            {
                string text = id.Trim();
                if (text.StartsWith("{") || text.StartsWith("["))
                {
                    try
                    {
                        ItemData cached;
                        // Cached by the exact, untrimmed text, so the same inline JSON in two
                        // places yields one ItemData.
                        if (EmbeddedItemsByJson.TryGetValue(id, out cached)) return cached;
                        JObject json = JToken.Parse(text) as JObject;
                        if (json == null) return null;
                        ItemData item = ParseEmbeddedItem(json);
                        EmbeddedItemsByJson[id] = item;
                        return item;
                    }
                    catch { return null; }
                }
            }
            // MapFind may return an object of another type when nothing matches wanted; callers
            // check.
            object found = MapFind(id, wanted);
            if (found != null) return found;
            Globals g = Globals.Instance;
            if (g == null || wanted == null) return null;
            try
            {
                if (wanted == typeof(AuraCurseData)) return g.GetAuraCurseData(id);
                if (wanted == typeof(ItemData)) return g.GetItemData(id);
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Builds an ItemData from inline JSON. Card fields are held back because cards are not
        /// built yet; id, activation, sound and boss-drop sprite are set directly, and the item is
        /// recorded for ResolveEmbeddedItemRefs and, when it has an id, for IdMap and Globals.
        /// </summary>
        private static ItemData ParseEmbeddedItem(JObject json)
        {
            ItemData item = CreateInstance(typeof(ItemData)) as ItemData;
            if (item == null) return null;
            // A copy without the two card fields keeps Populate from queuing them as ordinary
            // pending references.
            JObject filtered = new JObject();
            foreach (JProperty p in json.Properties())
            {
                if (p.Name.Equals("CardToGain", StringComparison.OrdinalIgnoreCase) || p.Name.Equals("CardToGainList", StringComparison.OrdinalIgnoreCase)) continue;
                filtered.Add(p.Name, p.Value.DeepClone());
            }
            Populate(item, filtered, typeof(ItemData));
            // 'ID' is checked before 'Id'; Value looks up property names case-sensitively.
            string id = json.Value<string>("ID") ?? json.Value<string>("Id");
            if (!string.IsNullOrEmpty(id)) SetMemberByName(item, "Id", id);
            string activation = json.Value<string>("Activation");
            if (!string.IsNullOrEmpty(activation))
            {
                try
                {
                    MemberInfo mi = FindMember(typeof(ItemData), "Activation");
                    if (mi != null && GetMemberType(mi).IsEnum) SetMember(mi, item, Enum.Parse(GetMemberType(mi), activation, true));
                }
                catch { }
            }
            string sound = json.Value<string>("ItemSound");
            if (!string.IsNullOrEmpty(sound))
            {
                AudioClip clip = ResolveAudio(sound);
                if (clip != null) SetMemberByName(item, "ItemSound", clip);
            }
            string drop = json.Value<string>("SpriteBossDrop");
            if (!string.IsNullOrEmpty(drop))
            {
                Sprite sp = ResolveSprite(drop);
                if (sp != null) SetMemberByName(item, "SpriteBossDrop", sp);
            }
            string single = json.Value<string>("CardToGain");
            string[] listIds = null;
            JArray arr = json.GetValue("CardToGainList", StringComparison.OrdinalIgnoreCase) as JArray;
            if (arr != null) listIds = arr.Select(t => t.ToString()).Where(s => !string.IsNullOrEmpty(s)).ToArray();
            // Recorded even without card ids; ResolveEmbeddedItemRefs then has nothing to set for
            // it.
            PendingEmbeddedItemRefs.Add(new PendingEmbeddedItemRef { Item = item, SingleId = string.IsNullOrEmpty(single) ? null : single, ListIds = listIds });
            if (!string.IsNullOrEmpty(id)) EmbeddedItems.Add(new KeyValuePair<string, ItemData>(id, item));
            return item;
        }

        /// <summary>
        /// Runs after cards are imported: sets CardToGain from the single id, and replaces
        /// CardToGainList with a new collection of the member's type holding the ids that resolve;
        /// unknown ids are dropped.
        /// </summary>
        private static void ResolveEmbeddedItemRefs()
        {
            MemberInfo listMember = FindMember(typeof(ItemData), "CardToGainList");
            Type listType = listMember == null ? null : GetMemberType(listMember);
            foreach (PendingEmbeddedItemRef r in PendingEmbeddedItemRefs)
            {
                try
                {
                    if (!string.IsNullOrEmpty(r.SingleId))
                    {
                        object card = MapFind(r.SingleId, typeof(CardDataNew));
                        if (card != null) SetMemberByName(r.Item, "CardToGain", card);
                    }
                    if (r.ListIds != null && listType != null)
                    {
                        IList list = (IList)Activator.CreateInstance(listType);
                        foreach (string cid in r.ListIds)
                        {
                            object card = MapFind(cid, typeof(CardDataNew));
                            if (card != null) list.Add(card);
                        }
                        SetMemberByName(r.Item, "CardToGainList", list);
                    }
                }
                catch { }
            }
            // Cleared so the next import starts empty.
            PendingEmbeddedItemRefs.Clear();
        }

        /// <summary>
        /// Imported and indexed sprites by name, ignoring case, first, then Resources paths in the
        /// listed folders, ending with the bare id; failures give null.
        /// </summary>
        private static Sprite ResolveSprite(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            Sprite sp;
            if (SpriteByName.TryGetValue(id, out sp)) return sp;
            try
            {
                foreach (string folder in new[] { "Sprites", "Cards", "Sprites/Cards", "" })
                {
                    Sprite loaded = Resources.Load<Sprite>(string.IsNullOrEmpty(folder) ? id : folder + "/" + id);
                    if (loaded != null) return loaded;
                }
            }
            catch { }
            return null;
        }

        // Found clips are cached; a missing clip is looked up at most
        // AudioMaxAttempts times and reported once.
        private const int AudioMaxAttempts = 3;
        /// <summary>
        /// Resolved clips by trimmed name, compared exactly.
        /// </summary>
        private static readonly Dictionary<string, AudioClip> AudioHits = new Dictionary<string, AudioClip>(StringComparer.Ordinal);
        /// <summary>
        /// Lookups started per trimmed name.
        /// </summary>
        private static readonly Dictionary<string, int> AudioAttempts = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Names already reported as missing.
        /// </summary>
        private static readonly HashSet<string> AudioLogged = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Example: for a missing 'boom', calls one to three each run LookupAudio and the first
        /// logs the warning; from the fourth call on, null comes back without any lookup.
        /// </summary>
        private static AudioClip ResolveAudio(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) return null;
            string key = id.Trim();
            // The lock guards only the dictionaries; the lookup runs outside it, so two threads
            // can look up the same name at once.
            lock (AudioHits)
            {
                AudioClip hit;
                if (AudioHits.TryGetValue(key, out hit) && hit != null) return hit;
                int attempts;
                // attempts is 0 for a new name, since TryGetValue sets it to 0 when the key is
                // absent.
                if (AudioAttempts.TryGetValue(key, out attempts) && attempts >= AudioMaxAttempts) return null;
                AudioAttempts[key] = attempts + 1;
            }
            AudioClip clip = LookupAudio(key);
            lock (AudioHits)
            {
                if (clip != null) AudioHits[key] = clip;
                else if (AudioLogged.Add(key)) Log?.LogWarning("[Content] audio clip not found: '" + key + "'");
            }
            return clip;
        }

        /// <summary>
        /// Tries, in order: AudioManager's two dictionaries by exact key, its two arrays by name
        /// ignoring case, any loaded clip, then Resources paths. Each stage swallows its exceptions
        /// so the next stage still runs.
        /// </summary>
        private static AudioClip LookupAudio(string key)
        {
            try
            {
                AudioManager am = AudioManager.Instance;
                if (am != null)
                {
                    AudioClip clip;
                    Dictionary<string, AudioClip> lib = am.audioLibrary;
                    if (lib != null && lib.TryGetValue(key, out clip) && clip != null) return clip;
                    Dictionary<string, AudioClip> libNew = am.audioLibraryNew;
                    if (libNew != null && libNew.TryGetValue(key, out clip) && clip != null) return clip;
                    clip = FindAudioInArray(am.audioArray, key) ?? FindAudioInArray(am.audioArrayNew, key);
                    if (clip != null) return clip;
                }
            }
            catch { }
            try
            {
                AudioClip loaded = FindLoadedClip(key);
                if (loaded != null) return loaded;
            }
            catch { }
            try
            {
                foreach (string folder in new[] { "Audio", "Sounds", "Audio/Sounds", "audio", "" })
                {
                    AudioClip res = Resources.Load<AudioClip>(string.IsNullOrEmpty(folder) ? key : folder + "/" + key);
                    if (res != null) return res;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// First clip whose name matches id ignoring case; null entries are skipped.
        /// </summary>
        private static AudioClip FindAudioInArray(AudioClip[] clips, string id)
        {
            if (clips == null) return null;
            for (int i = 0; i < clips.Length; i++)
            {
                AudioClip c = clips[i];
                if (c != null && string.Equals(c.name, id, StringComparison.OrdinalIgnoreCase)) return c;
            }
            return null;
        }

        // Exact name first; otherwise the first case-insensitive or
        // letters-and-digits-only match among all loaded clips.
        private static AudioClip FindLoadedClip(string key)
        {
            // FindObjectsOfTypeAll covers every loaded clip, assets included, so this can find
            // clips no AudioManager collection lists.
            AudioClip[] all = Resources.FindObjectsOfTypeAll<AudioClip>();
            if (all == null) return null;
            string norm = NormalizeAudioKey(key);
            AudioClip fallback = null;
            for (int i = 0; i < all.Length; i++)
            {
                AudioClip c = all[i];
                if (c == null || string.IsNullOrEmpty(c.name)) continue;
                if (string.Equals(c.name, key, StringComparison.Ordinal)) return c;
                if (fallback != null) continue;
                // Example: for key 'Sword_Hit 01' (normalized 'swordhit01') a clip named
                // 'swordhit01' becomes the fallback; a key with no letters or digits only matches
                // ignoring case.
                if (string.Equals(c.name, key, StringComparison.OrdinalIgnoreCase) || (norm.Length > 0 && NormalizeAudioKey(c.name) == norm))
                    fallback = c;
            }
            return fallback;
        }

        /// <summary>
        /// Keeps only letters and digits, lowercased.
        /// </summary>
        private static string NormalizeAudioKey(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            StringBuilder sb = new StringBuilder(name.Length);
            foreach (char ch in name)
                if (char.IsLetterOrDigit(ch)) sb.Append(char.ToLowerInvariant(ch));
            return sb.ToString();
        }

        // Links collected by CardImporter: rare upgrades and add-card lists.
        private static void ResolveCardReferences()
        {
            // Sets each card's upgrade.upgradesToRare to the linked rare card when both ids
            // resolve to cards and the field's type accepts it.
            foreach (KeyValuePair<string, string> link in CardImporter.PendingRareLinks)
            {
                try
                {
                    CardDataNew card = MapFind(link.Key, typeof(CardDataNew)) as CardDataNew;
                    CardDataNew rare = MapFind(link.Value, typeof(CardDataNew)) as CardDataNew;
                    if (card == null || rare == null) continue;
                    object upgrade = FindFieldShallow(card.GetType(), "upgrade")?.GetValue(card);
                    FieldInfo toRare = upgrade != null ? FindFieldShallow(upgrade.GetType(), "upgradesToRare") : null;
                    if (toRare != null && toRare.FieldType.IsInstanceOfType(rare)) toRare.SetValue(upgrade, rare);
                }
                catch { }
            }
            // Replaces each card's cardManagement.addCardList with an array of the listed cards
            // that resolve; unknown ids are left out, so an all-unknown list becomes empty.
            foreach (KeyValuePair<string, string[]> entry in CardImporter.PendingAddCardLists)
            {
                try
                {
                    CardDataNew card = MapFind(entry.Key, typeof(CardDataNew)) as CardDataNew;
                    if (card == null) continue;
                    object management = FindFieldShallow(card.GetType(), "cardManagement")?.GetValue(card);
                    FieldInfo addList = management != null ? FindFieldShallow(management.GetType(), "addCardList") : null;
                    if (addList == null) continue;
                    List<CardDataNew> found = new List<CardDataNew>();
                    foreach (string cid in entry.Value)
                    {
                        CardDataNew c = MapFind(cid, typeof(CardDataNew)) as CardDataNew;
                        if (c != null) found.Add(c);
                    }
                    CardDataNew[] arr = found.ToArray();
                    if (addList.FieldType.IsInstanceOfType(arr)) addList.SetValue(management, arr);
                }
                catch { }
            }
        }

        /// <summary>
        /// Looks for an instance field by name, public or not, on the type and then on each base
        /// type.
        /// </summary>
        private static FieldInfo FindFieldShallow(Type t, string name)
        {
            for (; t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (f != null) return f;
            }
            return null;
        }

        /// <summary>
        /// Writes the imported cards into the source and runtime card dictionaries in two passes
        /// and adds them to the card lists; nothing happens without Globals or cards.
        /// </summary>
        private static void InjectCards(Globals g, List<KeyValuePair<string, CardDataNew>> builtCards)
        {
            if (g == null || builtCards == null || builtCards.Count == 0) return;
            try
            {
                FieldInfo sourceField = typeof(Globals).GetField("_CardsSource", BindingFlags.NonPublic | BindingFlags.Instance);
                FieldInfo runtimeField = typeof(Globals).GetField("_Cards", BindingFlags.NonPublic | BindingFlags.Instance);
                IDictionary source = sourceField?.GetValue(g) as IDictionary;
                IDictionary runtime = runtimeField?.GetValue(g) as IDictionary;
                if (source == null || runtime == null) return;
                // Built before the descriptions are rebuilt, so sprite tags in them can be fixed.
                BuildCurseNameMap(g);
                foreach (KeyValuePair<string, CardDataNew> kv in builtCards)
                {
                    string id = kv.Key;
                    try
                    {
                        // A card not yet in the source dictionary counts as new and also gets its
                        // nested collections seeded.
                        EnsureCardSafe(kv.Value, !source.Contains(id));
                        CardRealtimeData crd = new CardRealtimeData(kv.Value, id);
                        // Source gets the CardDataNew and runtime a CardRealtimeData built from
                        // it, replacing any entry with the same id.
                        source[id] = kv.Value;
                        runtime[id] = crd;
                        LocalizeCard(crd);
                    }
                    catch { }
                }
                // Second pass, so every imported card is in both dictionaries before any card's
                // PostInit or description build runs.
                foreach (KeyValuePair<string, CardDataNew> kv in builtCards)
                {
                    CardRealtimeData crd = runtime[kv.Key] as CardRealtimeData;
                    if (crd == null) continue;
                    try { crd.PostInit(); } catch { }
                    ForceRebuildDescription(crd);
                }
                RegisterCardCategories(g, builtCards, runtime);
            }
            catch { }
        }

        /// <summary>
        /// Gives the card's listed sub-objects an instance when null, an empty addCardList and
        /// empty description argument arrays; new cards also have every nested collection seeded.
        /// Each step has its own try.
        /// </summary>
        private static void EnsureCardSafe(CardDataNew card, bool isNewCard = false)
        {
            if (card == null) return;
            foreach (string name in new[] { "upgrade", "description", "targetData", "repeatCast", "cardManagement", "inGameEffects", "heal", "auras", "sounds", "petData", "auraCurseDispels", "copyAurasData", "parodyData", "summon", "echoData", "selfHealthLoss", "cardSpecialValue" })
            {
                try
                {
                    FieldInfo f = FindFieldShallow(card.GetType(), name);
                    if (f == null || f.GetValue(card) != null) continue;
                    // Created with Activator, so a sub-object type without a public parameterless
                    // constructor stays null.
                    f.SetValue(card, Activator.CreateInstance(f.FieldType));
                }
                catch { }
            }
            try
            {
                object management = FindFieldShallow(card.GetType(), "cardManagement")?.GetValue(card);
                if (management != null)
                {
                    FieldInfo addList = FindFieldShallow(management.GetType(), "addCardList");
                    if (addList != null && addList.GetValue(management) == null) addList.SetValue(management, new CardDataNew[0]);
                }
            }
            catch { }
            try
            {
                object desc = FindFieldShallow(card.GetType(), "description")?.GetValue(card);
                if (desc != null)
                {
                    foreach (string name in new[] { "preDescriptionArgs", "descriptionArgs", "postDescriptionArgs" })
                    {
                        FieldInfo f = FindFieldShallow(desc.GetType(), name);
                        if (f != null && f.GetValue(desc) == null) f.SetValue(desc, new string[0]);
                    }
                }
            }
            catch { }
            // Only cards that had no source entry get the full walk.
            if (isNewCard)
            {
                try { SeedEmptyCollections(card); } catch { }
            }
        }

        // Walks the card's nested data and fills null arrays, lists and
        // SpecialValueData fields with empty instances.
        private static int SeedEmptyCollections(object root)
        {
            // Walks the object graph breadth first from root, visiting each object once. Null
            // SpecialValueData fields get new instances, null arrays empty arrays and null List<T>
            // fields empty lists; the returned count covers only the SpecialValueData instances.
            int seeded = 0;
            HashSet<object> visited = new HashSet<object>();
            Queue<object> queue = new Queue<object>();
            queue.Enqueue(root);
            while (queue.Count > 0)
            {
                object obj = queue.Dequeue();
                if (obj == null || visited.Contains(obj)) continue;
                visited.Add(obj);
                Type t = obj.GetType();
                if (t.IsPrimitive || t.IsEnum || t == typeof(string)) continue;
                // Unity objects other than the root are not entered, so references to sprites,
                // clips or other assets are not walked.
                if (obj != root && typeof(UnityEngine.Object).IsAssignableFrom(t)) continue;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    Type ft = f.FieldType;
                    object value;
                    try { value = f.GetValue(obj); }
                    catch { continue; }
                    if (value == null)
                    {
                        try
                        {
                            if (ft == typeof(Cards.SpecialValueData))
                            {
                                f.SetValue(obj, new Cards.SpecialValueData());
                                seeded++;
                            }
                            else if (ft.IsArray)
                                f.SetValue(obj, Array.CreateInstance(ft.GetElementType(), 0));
                            else if (ft.IsGenericType && ft.GetGenericArguments().Length == 1 && typeof(IEnumerable).IsAssignableFrom(ft) && ft.Name.StartsWith("List`"))
                                f.SetValue(obj, Activator.CreateInstance(typeof(List<>).MakeGenericType(ft.GetGenericArguments()[0])));
                        }
                        catch { }
                        continue;
                    }
                    string ns = ft.Namespace;
                    // Only non-null values of CardDataNew or of types in the Cards or
                    // System.Collections.Generic namespaces are walked further.
                    if ((ft == typeof(CardDataNew) || (ns != null && (ns.StartsWith("Cards", StringComparison.Ordinal) || ns.StartsWith("System.Collections.Generic", StringComparison.Ordinal))))
                        && !ft.IsPrimitive && !ft.IsEnum && ft != typeof(string))
                        queue.Enqueue(value);
                }
            }
            return seeded;
        }

        // Adds the imported cards to the class, type and cost lookup lists.
        private static void RegisterCardCategories(Globals g, List<KeyValuePair<string, CardDataNew>> builtCards, IDictionary rt)
        {
            // Each Globals list that cannot be found is skipped on its own; the rest are still
            // filled.
            FieldInfo byClassF = FindFieldShallow(typeof(Globals), "_CardListByClass");
            FieldInfo byTypeF = FindFieldShallow(typeof(Globals), "_CardListByType");
            FieldInfo notUpgradedByClassF = FindFieldShallow(typeof(Globals), "_CardListNotUpgradedByClass");
            FieldInfo byClassTypeF = FindFieldShallow(typeof(Globals), "_CardListByClassType");
            FieldInfo energyF = FindFieldShallow(typeof(Globals), "_CardEnergyCost");
            FieldInfo notUpgradedF = FindFieldShallow(typeof(Globals), "_CardListNotUpgraded");
            IDictionary byClass = byClassF?.GetValue(g) as IDictionary;
            IDictionary byType = byTypeF?.GetValue(g) as IDictionary;
            IDictionary notUpgradedByClass = notUpgradedByClassF?.GetValue(g) as IDictionary;
            IDictionary byClassType = byClassTypeF?.GetValue(g) as IDictionary;
            IDictionary energy = energyF?.GetValue(g) as IDictionary;
            List<string> notUpgraded = notUpgradedF?.GetValue(g) as List<string>;
            foreach (KeyValuePair<string, CardDataNew> kv in builtCards)
            {
                CardRealtimeData crd = rt[kv.Key] as CardRealtimeData;
                if (crd == null) continue;
                try
                {
                    // The class is kept as object so it can key the dictionaries of lists
                    // directly.
                    object cls = crd.CardClass;
                    string id = crd.Id;
                    // Energy cost is overwritten per id; the class, type and not-upgraded lists
                    // only gain ids not already present.
                    if (energy != null) energy[id] = crd.EnergyCost;
                    if (byClass != null)
                    {
                        if (!byClass.Contains(cls)) byClass[cls] = new List<string>();
                        List<string> l = (List<string>)byClass[cls];
                        if (!l.Contains(id)) l.Add(id);
                    }
                    // Only cards with CardUpgraded No go into the not-upgraded lists.
                    if (crd.CardUpgraded == Enums.CardUpgraded.No)
                    {
                        if (notUpgradedByClass != null)
                        {
                            if (!notUpgradedByClass.Contains(cls)) notUpgradedByClass[cls] = new List<string>();
                            List<string> l = (List<string>)notUpgradedByClass[cls];
                            if (!l.Contains(id)) l.Add(id);
                        }
                        if (notUpgraded != null && !notUpgraded.Contains(id)) notUpgraded.Add(id);
                    }
                    foreach (Enums.CardType ct in crd.GetCardTypes())
                    {
                        if (byType != null)
                        {
                            if (!byType.Contains(ct)) byType[ct] = new List<string>();
                            List<string> l = (List<string>)byType[ct];
                            if (!l.Contains(id)) l.Add(id);
                        }
                        if (byClassType != null)
                        {
                            // The class-type key is '<class>_<type>' from the enum names, one per
                            // card type the card has.
                            string key = crd.CardClass.ToString() + "_" + ct.ToString();
                            if (!byClassType.Contains(key)) byClassType[key] = new List<string>();
                            List<string> l = (List<string>)byClassType[key];
                            if (!l.Contains(id)) l.Add(id);
                        }
                    }
                }
                catch { }
            }
            // The flat not-upgraded list is sorted after all ids are added.
            if (notUpgraded != null) notUpgraded.Sort();
        }

        // Lowercase, without '_', ' ' and '-'.
        internal static string Normalize(string s)
        {
            // Example: 'Sticker_Indifferent' and 'sticker-indifferent' both become
            // 'stickerindifferent'. Used on JSON names, member names and alias keys alike.
            return new string(s.Where(c => c != '_' && c != ' ' && c != '-').ToArray()).ToLowerInvariant();
        }

        // First field or writable property whose normalized name matches.
        private static MemberInfo FindMember(Type type, string name)
        {
            // Fields always qualify; properties only when writable. The first matching member in
            // reflection order wins.
            string norm = Normalize(name);
            return type.GetMembers(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).FirstOrDefault(m =>
            {
                if (!(m is FieldInfo))
                {
                    PropertyInfo pi = m as PropertyInfo;
                    if (pi == null || !pi.CanWrite) return false;
                }
                return Normalize(m.Name) == norm;
            });
        }

        /// <summary>
        /// m must be a field or a property; FindMember and Populate only produce those.
        /// </summary>
        private static Type GetMemberType(MemberInfo m)
        {
            FieldInfo f = m as FieldInfo;
            return f != null ? f.FieldType : ((PropertyInfo)m).PropertyType;
        }

        private static object GetMember(MemberInfo m, object target)
        {
            FieldInfo f = m as FieldInfo;
            return f != null ? f.GetValue(target) : ((PropertyInfo)m).GetValue(target, null);
        }

        /// <summary>
        /// Field or property write; reflection converts nothing, so the value must already fit the
        /// member's type or the call throws.
        /// </summary>
        private static void SetMember(MemberInfo m, object target, object value)
        {
            FieldInfo f = m as FieldInfo;
            if (f != null) { f.SetValue(target, value); return; }
            ((PropertyInfo)m).SetValue(target, value, null);
        }

        /// <summary>
        /// Game objects by name, ignoring case; filled by BuildGameObjectIndex, FindGameObject and
        /// ImportGameObjects.
        /// </summary>
        private static readonly Dictionary<string, GameObject> GoByName = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Instance fields per type, cached for IndexGoFields; a type whose fields could not be
        /// read is cached as null and skipped.
        /// </summary>
        private static readonly Dictionary<Type, FieldInfo[]> GoFieldCache = new Dictionary<Type, FieldInfo[]>();
        /// <summary>
        /// Created on the first clone and kept across scene loads.
        /// </summary>
        private static GameObject ModPrefabRoot;

        // Game objects by name: those referenced from skins, NPCs, subclasses
        // and combats first, then every loaded object; prefab assets win over
        // scene instances of the same name.
        private static void BuildGameObjectIndex()
        {
            // Rebuilt from scratch on each import.
            GoByName.Clear();
            foreach (string fname in new[] { "_SkinDataSource", "_NPCsSource", "_SubClassSource", "_CombatDataSource" })
            {
                try
                {
                    IDictionary dict = typeof(Globals).GetField(fname, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance)
                        ?.GetValue(Globals.Instance) as IDictionary;
                    if (dict == null) continue;
                    foreach (DictionaryEntry de in dict) IndexGoFields(de.Value, 0);
                }
                catch { }
            }
            try
            {
                foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
                {
                    if (go == null || string.IsNullOrEmpty(go.name)) continue;
                    GameObject known;
                    // An entry that lives in a scene is replaced by an object of the same name
                    // that has no valid scene, such as a prefab asset; otherwise the first object
                    // seen keeps the name.
                    if (GoByName.TryGetValue(go.name, out known) && known != null && known.scene.IsValid() && !go.scene.IsValid())
                    {
                        GoByName[go.name] = go;
                        continue;
                    }
                    if (!GoByName.ContainsKey(go.name)) GoByName[go.name] = go;
                }
            }
            catch { }
        }

        /// <summary>
        /// The first object registered under a name keeps it.
        /// </summary>
        private static void AddGo(GameObject go)
        {
            if (go == null || string.IsNullOrEmpty(go.name)) return;
            if (!GoByName.ContainsKey(go.name)) GoByName[go.name] = go;
        }

        /// <summary>
        /// Collects GameObject fields from obj and from ScriptableObjects it refers to, directly or
        /// through collections. Example: GameObject fields are read on obj (depth 0), on a
        /// ScriptableObject it holds (depth 1) and on one held by that (depth 2), but not beyond.
        /// </summary>
        private static void IndexGoFields(object obj, int depth)
        {
            if (obj == null || depth > 2) return;
            Type t = obj.GetType();
            if (t.IsPrimitive || t == typeof(string) || t.IsEnum || t.IsValueType) return;
            FieldInfo[] fields;
            if (!GoFieldCache.TryGetValue(t, out fields))
            {
                try { fields = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic); }
                catch { fields = null; }
                GoFieldCache[t] = fields;
            }
            if (fields == null) return;
            foreach (FieldInfo f in fields)
            {
                object value;
                try { value = f.GetValue(obj); }
                catch { continue; }
                if (value == null) continue;
                if (f.FieldType == typeof(GameObject))
                {
                    AddGo(value as GameObject);
                    continue;
                }
                // At depth 2 only GameObject fields are read; nothing deeper is entered.
                if (depth >= 2) continue;
                if (typeof(ScriptableObject).IsAssignableFrom(f.FieldType))
                {
                    IndexGoFields(value, depth + 1);
                    continue;
                }
                IEnumerable seq = value as IEnumerable;
                if (seq == null || value is string) continue;
                int count = 0;
                foreach (object o in seq)
                {
                    if (o != null && typeof(ScriptableObject).IsAssignableFrom(o.GetType())) IndexGoFields(o, depth + 1);
                    // At most 257 elements of one collection are examined.
                    if (++count > 256) break;
                }
            }
        }

        /// <summary>
        /// Resolves a game object by name: the index first, then Resources in the listed folders
        /// (cached under id), then the shortest indexed name containing id.
        /// </summary>
        private static GameObject FindGameObject(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            GameObject go;
            if (GoByName.TryGetValue(id, out go) && go != null) return go;
            foreach (string folder in new[] { "Heroes", "GameObjects", "Characters", "Skins", "" })
            {
                try
                {
                    GameObject loaded = Resources.Load<GameObject>(string.IsNullOrEmpty(folder) ? id : folder + "/" + id);
                    if (loaded != null)
                    {
                        GoByName[id] = loaded;
                        return loaded;
                    }
                }
                catch { }
            }
            // Shortest indexed name that contains the id.
            string best = null;
            // Example: for id 'orc' with indexed names 'orc_boss' and 'orcish', 'orcish' wins as
            // the shorter; equal lengths keep the first found.
            foreach (string name in GoByName.Keys)
            {
                if (GoByName[name] == null || name.IndexOf(id, StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (best == null || name.Length < best.Length) best = name;
            }
            return best != null ? GoByName[best] : null;
        }

        // Clones are parented to a hidden, persistent root far off screen.
        private static GameObject CloneBasePrefab(GameObject baseGo, string newId)
        {
            try
            {
                // The root sits far from the playing area, so clones under it stay out of view,
                // and it survives scene loads.
                if (ModPrefabRoot == null)
                {
                    ModPrefabRoot = new GameObject("Obeliskial_ModPrefabs");
                    UnityEngine.Object.DontDestroyOnLoad(ModPrefabRoot);
                    ModPrefabRoot.transform.position = new Vector3(-50000f, -50000f, -1000f);
                }
                // worldPositionStays false places the clone relative to the root; its local
                // position and rotation are then copied from the base so it keeps the base's
                // offset.
                GameObject clone = UnityEngine.Object.Instantiate(baseGo, ModPrefabRoot.transform, false);
                if (clone == null) return null;
                clone.name = newId;
                clone.transform.localPosition = baseGo.transform.localPosition;
                clone.transform.localRotation = baseGo.transform.localRotation;
                return clone;
            }
            catch (Exception e)
            {
                Log.LogWarning("[GO] clone of '" + (baseGo != null ? baseGo.name : null) + "' for '" + newId + "' failed: " + e.Message);
                return null;
            }
        }

        // <mod>/gameObject/*.json: clones a base game object under a new id,
        // scales or flips it and optionally swaps its sprite.
        private static void ImportGameObjects(string root)
        {
            // Existing game objects are indexed first so bases can be found by name.
            BuildGameObjectIndex();
            int loaded = 0;
            foreach (string dir in System.IO.Directory.GetDirectories(root))
            {
                string goDir = System.IO.Path.Combine(dir, "gameObject");
                if (!System.IO.Directory.Exists(goDir)) continue;
                foreach (string file in System.IO.Directory.GetFiles(goDir, "*.json"))
                {
                    try
                    {
                        JObject json = JObject.Parse(System.IO.File.ReadAllText(file));
                        // NewGameObjectID defaults to the file name; BaseGameObjectID must name an
                        // existing object.
                        string newId = (json.Value<string>("NewGameObjectID") ?? System.IO.Path.GetFileNameWithoutExtension(file))?.Trim();
                        string baseId = json.Value<string>("BaseGameObjectID")?.Trim();
                        string spriteName = json.Value<string>("SpriteToUse")?.Trim();
                        float scaleX = json.Value<float?>("ScaleX") ?? 1f;
                        float scaleY = json.Value<float?>("ScaleY") ?? 1f;
                        bool flip = json.Value<bool?>("Flip") ?? false;
                        GameObject baseGo = FindGameObject(baseId);
                        if (baseGo == null || string.IsNullOrEmpty(newId))
                        {
                            Log.LogWarning("[GO] " + System.IO.Path.GetFileName(file) + ": base '" + baseId + "' not found");
                            continue;
                        }
                        GameObject clone = CloneBasePrefab(baseGo, newId);
                        if (clone == null) continue;
                        Vector3 s = clone.transform.localScale;
                        // Example: a base scale of (1, 1, 1) with ScaleX 1.2 and Flip true gives
                        // (-1.2, 1, 1); flipping negates x only.
                        clone.transform.localScale = new Vector3(s.x * scaleX * (flip ? -1f : 1f), s.y * scaleY, s.z);
                        if (!string.IsNullOrEmpty(spriteName))
                        {
                            Sprite sp = ResolveSprite(spriteName);
                            if (sp == null) Log.LogWarning("[GO] " + newId + ": sprite '" + spriteName + "' not found");
                            else SwapSprites(clone, sp);
                        }
                        // Registered in GoByName over any existing object of that name, and in
                        // IdMap, so later JSON can refer to the clone by its new id.
                        GoByName[newId] = clone;
                        MapAdd(newId, clone);
                        loaded++;
                    }
                    catch (Exception e) { Log.LogWarning("[GO] " + System.IO.Path.GetFileName(file) + ": " + e.Message); }
                }
            }
            if (loaded > 0) Log.LogInfo(string.Format("[GO] loaded {0} gameObject retexture(s)", loaded));
        }
    }
}
