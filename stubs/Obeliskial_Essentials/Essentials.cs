// Stand-in for the Obeliskial Essentials plug-in: the mod registry that content plug-ins call.
using System.Collections.Generic;
using BepInEx.Logging;

namespace Obeliskial_Essentials
{
    public static class Essentials
    {
        private static readonly ManualLogSource Log = new ManualLogSource("Obeliskial Essentials");
        // Names of the registered mods, in order.
        public static readonly List<string> RegisteredMods = new List<string>();

        public static void RegisterMod(string _name, string _author, string _description, string _version, int _date,
            string _link, string[] _contentFolders, string _type, int _priority, string[] _tags, string _comment, bool _enabled)
        {
            RegisteredMods.Add(_name);
            Log.LogInfo("Registered mod: " + _name + " " + _version + " by " + _author + " (" + string.Join(", ", _tags ?? new string[0]) + ")");
        }
    }
}
