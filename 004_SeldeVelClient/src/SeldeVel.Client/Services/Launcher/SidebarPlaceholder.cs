/*
 * Produces the short text shown in place of a simulator icon: fixed abbreviations for the listed
 * catalog ids, and otherwise initials built from the display name, or from the id when no catalog
 * entry exists.
 */
using SeldeVel.Shared.Setups;

namespace SeldeVel.Client.Services.Launcher
{
    public static class SidebarPlaceholder
    {
        public static string Initials(string catalogId)
        {
            var entry = SimulatorCatalog.Get(catalogId);
            return catalogId switch
            {
                CatalogId.Assetto => "AC",
                CatalogId.Acc => "ACC",
                CatalogId.IRacing => "IR",
                CatalogId.Lmu => "LMU",
                CatalogId.Ams2 => "AM",
                CatalogId.F123 => "F23",
                CatalogId.F124 => "F24",
                CatalogId.F125 => "F25",
                _ => InitialsFromName(entry?.DisplayName ?? catalogId),
            };
        }

        /// <summary>
        /// Two or more words give the first letters of the first two words, so "rally cross"
        /// becomes RC. A single word gives its first two characters in upper case, and a blank name
        /// gives an empty string.
        /// </summary>
        private static string InitialsFromName(string name)
        {
            var parts = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2)
                return $"{parts[0][0]}{parts[1][0]}".ToUpperInvariant();
            var trimmed = name.Trim();
            return trimmed.Length >= 2 ? trimmed[..2].ToUpperInvariant() : trimmed.ToUpperInvariant();
        }
    }
}
