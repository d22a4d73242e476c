using System;
using System.Collections.Generic;

namespace SchiesssportManagerW
{
    /// <summary>A signed master catalogue (.sdx) as read or imported.</summary>
    internal sealed class W2103SignedCatalog
    {
    }

    internal static class W2103CatalogExchange
    {
        internal static W2103SignedCatalog Read(string path) { throw new NotImplementedException(); }
        internal static void WriteVerified(string path, W2103SignedCatalog catalog) { throw new NotImplementedException(); }
        /// <summary>Discipline profiles of the catalogue by discipline key.</summary>
        internal static Dictionary<string, DisciplineProfile> Map(W2103SignedCatalog catalog, Dictionary<string, DisciplineProfile> disciplines) { throw new NotImplementedException(); }
    }
}
