/*
 * STAND-IN for the Windows app store, which these machines lack. It is not the store: it keeps
 * only what StoreLicense asks of it. The trial counts from the first start, recorded in
 * tienda.txt under the local application data folder FenviVio, and lasts TrialDays; after that
 * the licence has expired. A purchase request always answers not purchased. Only test code sets
 * PaidByTests.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;

namespace Windows.Services.Store
{
    internal sealed class StoreContext
    {
        public const int TrialDays = 30;
        /// <summary>Set by the tests alone, to try the bought state.</summary>
        internal static bool PaidByTests;
        private static readonly StoreContext Default = new StoreContext();

        public static StoreContext GetDefault() { return Default; }

        private static string RecordPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                    "FenviVio", "tienda.txt");
            }
        }

        public Task<StoreAppLicense> GetAppLicenseAsync()
        {
            string path = RecordPath;
            DateTime first;
            if (!File.Exists(path) || !DateTime.TryParse(File.ReadAllText(path).Trim(), CultureInfo.InvariantCulture,
                                                         DateTimeStyles.RoundtripKind, out first))
            {
                first = DateTime.UtcNow;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, first.ToString("o", CultureInfo.InvariantCulture));
            }
            TimeSpan left = first.ToUniversalTime().AddDays(TrialDays) - DateTime.UtcNow;
            return Task.FromResult(new StoreAppLicense
            {
                IsTrial = !PaidByTests,
                IsActive = PaidByTests || left > TimeSpan.Zero,
                TrialTimeRemaining = left > TimeSpan.Zero ? left : TimeSpan.Zero
            });
        }

        public Task<StorePurchaseStatus> RequestPurchaseAsync()
        {
            return Task.FromResult(StorePurchaseStatus.NotPurchased);
        }
    }

    internal sealed class StoreAppLicense
    {
        public bool IsActive, IsTrial;
        public TimeSpan TrialTimeRemaining;
    }

    internal enum StorePurchaseStatus { Succeeded, AlreadyPurchased, NotPurchased }
}
