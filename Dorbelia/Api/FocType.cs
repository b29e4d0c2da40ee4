/*
 * Defines a closed set of FOC kinds: the private constructor allows only the static instances,
 * each pairing a display name with the name stored in SharePoint. SelectFOCType maps a display
 * name back to its instance.
 */
using System.Collections.Generic;
using System.Linq;

namespace Dorbelia.Api
{
    public class FOCType
    {
        private FOCType ()
        {}

        public string DisplayName { get; private set; }

        public string SPName { get; private set; }

        public static FOCType WARRANTY = new FOCType()
        {
            DisplayName = "Warranty",
            SPName = "Warranty"
        };

        public static readonly FOCType COMMERCIAL_GOODWILL = new FOCType()
        {
            DisplayName = "Commercial Goodwill",
            SPName = "Commercial Goodwill"
        };

        public static readonly List<FOCType> ALL = new List<FOCType>() { WARRANTY, COMMERCIAL_GOODWILL};

        public static FOCType SelectFOCType(string displayName)
        {
            // Single throws when no entry, or more than one, has that exact display name. For
            // example, "warranty" in lower case fails.
            return ALL.Single(f => f.DisplayName == displayName);
        }
    }
}
