/*
 * Maps a card's JSON onto CardDataNew by reflection, matching each property to a field by its
 * ContentCompat.Normalize form, first on the card itself and then inside its nested data blocks.
 * ContentCompat sets the static callbacks before Import runs; when one is null, the fields it
 * would fill are left alone and counted as not converted. Each Import resets the per-card link
 * state and then moves it into the Pending dictionaries, so ContentCompat can link rare upgrades
 * and added cards once every card exists. Sound names that found no clip go into a weak table,
 * which SoundName reads later. The skip counters add up across all imports until Report logs them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace ObeliskialContentCompat
{
    /// <summary>
    /// Writes a card's JSON onto the new card model: each property goes to the field of the card,
    /// or of one of its nested data blocks, whose name matches after Normalize. References are
    /// resolved through the callbacks ContentCompat sets; rare upgrades and added cards wait for
    /// every card and are linked by ContentCompat.
    /// </summary>
    internal static class CardImporter
    {
        internal static ManualLogSource Log;
        internal static Func<string, Type, object> FindReference;
        internal static Func<string, AuraCurseData> GetAuraCurse;
        internal static Func<string, Sprite> GetSprite;
        internal static Func<string, AudioClip> GetAudio;

        // Card id -> the id of its rare upgrade, and card id -> the ids of the cards it adds.
        internal static readonly Dictionary<string, string> PendingRareLinks = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        internal static readonly Dictionary<string, string[]> PendingAddCardLists = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

        // Sound names that did not resolve at import, per SoundData: hit, release, female release.
        private static readonly ConditionalWeakTable<Cards.Data.SoundData, string[]> SoundNames = new ConditionalWeakTable<Cards.Data.SoundData, string[]>();
        /// <summary>
        /// The index of a name here is the slot that SoundName and the names array use: 0 hit, 1
        /// release, 2 female release.
        /// </summary>
        private static readonly string[] SoundSlots = { "soundhit", "soundrelease", "soundreleasefemale" };

        // The links of the card being imported, wherever its JSON writes them.
        private static string rareLink;
        /// <summary>
        /// Static and reset by each Import, so imports must run one at a time.
        /// </summary>
        private static string[] addCardLinks;
        /// <summary>
        /// These counters are never reset, so Report prints the totals for every import so far.
        /// </summary>
        private static int skippedUnknown;
        private static int skippedUnconverted;

        internal static CardDataNew Import(JObject json, CardDataNew existing)
        {
            // Importing onto an existing card keeps every field the JSON does not mention.
            CardDataNew card = existing ?? ScriptableObject.CreateInstance<CardDataNew>();
            rareLink = null;
            addCardLinks = null;
            foreach (JProperty p in json.Properties())
            {
                object owner;
                FieldInfo f = FindField(card, ContentCompat.Normalize(p.Name), out owner);
                if (f == null) { skippedUnknown++; continue; }
                if (!Assign(owner, f, p.Value)) skippedUnconverted++;
            }
            // The id is checked only after all properties are written, so the links are kept
            // whatever the property order is. A card without an id drops its links.
            if (!string.IsNullOrEmpty(card.id))
            {
                if (!string.IsNullOrEmpty(rareLink)) PendingRareLinks[card.id] = rareLink;
                if (addCardLinks != null) PendingAddCardLists[card.id] = addCardLinks;
            }
            // Falls back to the id; if the JSON gave no id either, name stays null.
            if (card.name == null) card.name = card.id;
            return card;
        }

        internal static void Report(string summary)
        {
            Log?.LogInfo("[cards] " + summary + "; properties skipped: " + skippedUnknown + " unknown, " + skippedUnconverted + " not converted");
        }

        internal static string SoundName(Cards.Data.SoundData sound, int slot)
        {
            string[] names;
            // Gives null when nothing was recorded for this SoundData, or when its slot never
            // missed.
            return sound != null && SoundNames.TryGetValue(sound, out names) ? names[slot] : null;
        }

        internal static void ApplySound(Cards.Data.SoundData sound, AudioClip hit, AudioClip release, AudioClip female)
        {
            // Only non-null clips replace, so a partial later lookup keeps clips that are already
            // set.
            if (hit != null) sound.soundHit = hit;
            if (release != null) sound.soundRelease = release;
            if (female != null) sound.soundReleaseFemale = female;
        }

        private static string[] Ids(JToken token)
        {
            // An array loses its empty strings, e.g. ["a","","b"] gives [a,b]. A scalar always
            // gives one id, even an empty one.
            if (token is JArray arr) return arr.Select(t => t.ToString()).Where(s => s.Length > 0).ToArray();
            return new[] { token.ToString() };
        }

        // A field of the card itself, else of a nested data block (created when null).
        private static FieldInfo FindField(CardDataNew card, string name, out object owner)
        {
            owner = card;
            // A field on the card wins over a block field with the same normalized name. Among the
            // blocks, the first in reflection order wins.
            FieldInfo f = FieldByName(typeof(CardDataNew), name);
            if (f != null) return f;
            foreach (FieldInfo block in Fields(typeof(CardDataNew)).Where(b => IsBlock(b.FieldType)))
            {
                f = FieldByName(block.FieldType, name);
                if (f == null) continue;
                // The block is created and stored as soon as a name matches, even if the value
                // then fails to convert.
                owner = block.GetValue(card) ?? Activator.CreateInstance(block.FieldType);
                block.SetValue(card, owner);
                return f;
            }
            return null;
        }

        private static IEnumerable<FieldInfo> Fields(Type t) { return t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic); }

        private static FieldInfo FieldByName(Type t, string normalized) { return Fields(t).FirstOrDefault(f => ContentCompat.Normalize(f.Name) == normalized); }

        private static bool IsBlock(Type t)
        {
            // A block is a plain class: strings, arrays, collections and Unity objects are
            // excluded, so UpgradeData counts as one but CardDataNew[] does not.
            return t.IsClass && t != typeof(string) && !t.IsArray && !typeof(IEnumerable).IsAssignableFrom(t) && !typeof(UnityEngine.Object).IsAssignableFrom(t);
        }

        private static bool Assign(object owner, FieldInfo f, JToken token)
        {
            if (token.Type == JTokenType.Null) { f.SetValue(owner, null); return true; }
            // These cards may not be imported yet: ContentCompat links them after every card.
            string field = ContentCompat.Normalize(f.Name);
            // These names are checked before any type handling, so they are caught both as
            // top-level properties and inside an "upgrade" or "cardManagement" object. An empty
            // rare id is later ignored by Import.
            if (field == "upgradestorare") { rareLink = token.ToString(); return true; }
            if (field == "addcardlist") { addCardLinks = Ids(token); return true; }
            // A nested JSON object is matched only against its own block's fields and recurses
            // through Assign, so the link and sound rules still apply inside it.
            if (IsBlock(f.FieldType) && token is JObject obj)
            {
                object block = f.GetValue(owner) ?? Activator.CreateInstance(f.FieldType);
                f.SetValue(owner, block);
                foreach (JProperty p in obj.Properties())
                {
                    FieldInfo inner = FieldByName(f.FieldType, ContentCompat.Normalize(p.Name));
                    if (inner == null) { skippedUnknown++; continue; }
                    if (!Assign(block, inner, p.Value)) skippedUnconverted++;
                }
                return true;
            }
            if (f.FieldType == typeof(AudioClip) && owner is Cards.Data.SoundData sound)
            {
                int slot = Array.IndexOf(SoundSlots, field);
                // With no GetAudio callback, or no clip by that name yet, the name is kept for
                // later instead of the field being set.
                AudioClip clip = GetAudio?.Invoke(token.ToString());
                if (clip != null) { f.SetValue(owner, clip); return true; }
                // An AudioClip field outside the three known slots has nowhere to keep its name,
                // so it counts as not converted.
                if (slot < 0) return false;
                // The first miss for a SoundData creates its three-slot array; later misses fill
                // the other slots.
                SoundNames.GetValue(sound, s => new string[SoundSlots.Length])[slot] = token.ToString();
                return true;
            }
            object value;
            if (!TryConvert(token, f.FieldType, out value)) return false;
            f.SetValue(owner, value);
            return true;
        }

        private static bool TryConvert(JToken token, Type t, out object value)
        {
            value = null;
            try
            {
                if (t.IsArray || (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)))
                {
                    Type elem = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                    // A single value for a list field becomes a one-element list, e.g. "attack"
                    // for CardType[] gives [Attack]. If any element fails, the whole field fails.
                    IEnumerable<JToken> items = token is JArray arr ? arr : new[] { token };
                    IList list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elem));
                    foreach (JToken item in items)
                    {
                        object v;
                        if (!TryConvert(item, elem, out v)) return false;
                        list.Add(v);
                    }
                    if (t.IsArray)
                    {
                        Array a = Array.CreateInstance(elem, list.Count);
                        list.CopyTo(a, 0);
                        value = a;
                    }
                    else value = list;
                    return true;
                }
                // An object token is passed on as compact JSON text, for the enum parse or the
                // reference lookups to handle.
                string text = token.Type == JTokenType.Object ? token.ToString(Formatting.None) : token.ToString();
                if (t == typeof(string)) value = text;
                else if (t.IsEnum) value = Enum.Parse(t, text, true);
                else if (t.IsPrimitive) value = Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
                else if (t == typeof(AuraCurseData)) value = GetAuraCurse?.Invoke(text);
                else if (t == typeof(Sprite)) value = GetSprite?.Invoke(text);
                else if (t == typeof(AudioClip)) value = GetAudio?.Invoke(text);
                else value = FindReference?.Invoke(text, t);
                // A reference lookup may hand back an entry of another type.
                return value != null && t.IsInstanceOfType(value);
            }
            catch { return false; }
        }
    }
}
