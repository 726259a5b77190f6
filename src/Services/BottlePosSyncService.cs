using System;
using System.Threading.Tasks;

namespace OBRENEX.Services
{
    /// <summary>
    /// Sends the BottlePOS registration info to the server, handing on to RegistrationSyncService,
    /// which keeps unsynced rows and retries them.
    /// </summary>
    public class BottlePosSyncService
    {
        private readonly RegistrationSyncService _registrationSync;

        public event Action<string> OnSyncSuccess;
        public event Action<string> OnSyncFailed;
        public event Action<string> OnSyncQueued;

        /// <summary>
        /// Null uses the shared RegistrationSyncService.
        /// </summary>
        public BottlePosSyncService(RegistrationSyncService? registrationSync)
        {
            _registrationSync = registrationSync ?? RegistrationSyncService.Instance;
        }

        public async Task SyncNow()
        {
            try
            {
                if (await _registrationSync.SyncPendingRegistrationsAsync().ConfigureAwait(false))
                    OnSyncSuccess?.Invoke("BottlePOS info synced");
                else
                    OnSyncQueued?.Invoke("BottlePOS info kept locally; sync will retry");
            }
            catch (Exception ex)
            {
                OnSyncFailed?.Invoke("BottlePOS info sync failed: " + ex.Message);
            }
        }
    }
}
