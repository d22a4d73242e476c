/*
 * Holds an installation identifier alongside a hash of legacy network settings.
 */
using System.Security.Cryptography;

namespace SchiesssportManagerW
{
    internal sealed class W6320IdentityBootstrapState
    {
        public string InstallationId = "";
        public string LegacyNetworkSettingsHash = "";
    }
}
