using System;
using System.IO;
using FenviVio;
using Windows.Services.Store;
using Xunit;

public class LicenceTests
{
    static string Record => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenviVio", "tienda.txt");

    [Fact]
    public void TrialExpiresAndOnlyTestsMakeItPaid()
    {
        File.Delete(Record);
        StoreLicense.RefreshAsync(IntPtr.Zero).Wait();
        Assert.Equal(StoreLicense.State.Trial, StoreLicense.Current);
        Assert.Equal(StoreContext.TrialDays, StoreLicense.DaysLeft);
        Assert.False(StoreLicense.PurchaseAsync(IntPtr.Zero).Result);

        File.WriteAllText(Record, DateTime.UtcNow.AddDays(-StoreContext.TrialDays - 1).ToString("o"));
        StoreLicense.RefreshAsync(IntPtr.Zero).Wait();
        Assert.Equal(StoreLicense.State.Expired, StoreLicense.Current);

        StoreContext.PaidByTests = true;
        try
        {
            StoreLicense.RefreshAsync(IntPtr.Zero).Wait();
            Assert.Equal(StoreLicense.State.Full, StoreLicense.Current);
        }
        finally { StoreContext.PaidByTests = false; File.Delete(Record); }
    }
}
