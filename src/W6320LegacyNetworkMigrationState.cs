/*
 * Tracks whether legacy network migration finished, keeping the installation identifier and
 * settings hash.
 */
namespace SchiesssportManagerW
{
    internal sealed class W6320LegacyNetworkMigrationState
    {
        public bool Completed;
        public string InstallationId = "";
        public string LegacyNetworkSettingsHash = "";
    }
}
