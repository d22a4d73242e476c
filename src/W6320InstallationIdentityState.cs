/*
 * Records an installation identifier, its network initialization phase and whether it uses a
 * legacy format.
 */
namespace SchiesssportManagerW
{
    internal sealed class W6320InstallationIdentityState
    {
        public W6320NetworkInitializationPhase NetworkStateInitialization;
        public bool LegacyFormat;
        public string InstallationId = "";
    }
}
