using System;
using System.Threading.Tasks;
using Windows.Services.Store;

namespace FenviVio
{
    // Licencia de la tienda: prueba, prueba vencida o comprada.
    internal static class StoreLicense
    {
        internal enum State { Trial, Expired, Full }

        public static State Current { get; private set; } = State.Expired;
        /// <summary>Whole days left in the trial, a part day counting as one.</summary>
        public static int DaysLeft { get; private set; }
        /// <summary>Raised when a purchase changes the licence.</summary>
        public static event Action Changed;

        /// <summary>Asks the store for the app's licence; owner is the window its dialogs belong to.</summary>
        public static async Task RefreshAsync(IntPtr owner)
        {
            StoreAppLicense lic = await StoreContext.GetDefault().GetAppLicenseAsync();
            DaysLeft = (int)Math.Ceiling(lic.TrialTimeRemaining.TotalDays);
            Current = !lic.IsActive ? State.Expired : lic.IsTrial ? State.Trial : State.Full;
        }

        /// <summary>True only when the purchase went through.</summary>
        public static async Task<bool> PurchaseAsync(IntPtr owner)
        {
            StorePurchaseStatus status = await StoreContext.GetDefault().RequestPurchaseAsync();
            if (status != StorePurchaseStatus.Succeeded && status != StorePurchaseStatus.AlreadyPurchased) return false;
            await RefreshAsync(owner);
            Changed?.Invoke();
            return true;
        }
    }
}
