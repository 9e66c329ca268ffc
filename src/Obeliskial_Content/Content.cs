/*
 * Exposes one static, program-wide list of strings, starting empty.
 */
using System.Collections.Generic;

namespace Obeliskial_Content
{
    public static class Content
    {
        /// <summary>
        /// Any code can mutate or reassign this list.
        /// </summary>
        public static List<string> medsCustomTraitsSource = [];
    }
}
