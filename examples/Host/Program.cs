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
            if (args.Length != 1 || !System.IO.Directory.Exists(args[0]))
            {
                Console.Error.WriteLine("usage: Host <BepInEx folder>");
                return 2;
            }
            Paths.BepInExRootPath = System.IO.Path.GetFullPath(args[0]);
            Globals globals = new GameObject("Globals").AddComponent<Globals>();
            new GameObject("BepInEx_Manager").AddComponent<ObeliskialContentCompat.ContentCompat>();
            Coroutine content = globals.CreateGameContent();
            while (content.Routine.MoveNext()) { }
            PrintGlobals(globals);
            return 0;
        }

        private static IDictionary Dict(Globals g, string field)
        {
            return (IDictionary)typeof(Globals).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(g);
        }

        private static void PrintGlobals(Globals g)
        {
            foreach (FieldInfo f in typeof(Globals).GetFields(BindingFlags.NonPublic | BindingFlags.Instance).Where(f => f.Name.StartsWith("_") && typeof(IDictionary).IsAssignableFrom(f.FieldType)))
            {
                IDictionary dict = (IDictionary)f.GetValue(g);
                foreach (DictionaryEntry de in dict)
                    Console.WriteLine(f.Name + "[" + de.Key + "] " + Describe(de.Value));
            }
        }

        private static string Describe(object o)
        {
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
