/*
 * One shooter's aggregated results per discipline and weapon: count, average, best, last score and
 * latest date.
 */
namespace SchiesssportManagerW
{
    /// <summary>Performance observation from imported SSV-M files.</summary>
    public sealed partial class WV2PerformanceRow
    {
        public string MemberId, Shooter, Discipline, Weapon, Profile, Unit, Direction;
        public int Count; public decimal Average, Best, Last; public System.DateTime Latest;
    }
}
