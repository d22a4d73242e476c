/*
 * Per-entrant record holding key, name, club, start number, team, person key and a result flag.
 */
namespace SchiesssportManagerW
{
    internal sealed class WPEntrant
    {
        internal string Key;
        internal string Name;
        internal string Club;
        internal string StartNumber;
        internal string Team;
        internal string PersonKey;
        internal bool HasResult;
    }
}
