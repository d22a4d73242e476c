/*
 * Plain mutable holders: one for a license transaction's id, target binding and source, one for
 * network initialization progress.
 */
namespace SchiesssportManagerW
{
    internal sealed class W6320LicenseTransactionState
    {
        public string TransactionId = "";
        /// <summary>
        /// Starts as the Empty() binding rather than null.
        /// </summary>
        public W6320LicenseBindingState TargetBinding = W6320LicenseBindingState.Empty();
        public string TargetLicenseSource = "";
    }

    internal sealed class W6320NetworkInitializationState
    {
        public bool Completed;
        public string InstallationId = "";
    }
}
