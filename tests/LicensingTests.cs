using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Galvonix.RtpSender.Tests;

public class LicensingTests
{
    [Fact]
    public void TheFirstLicensingStartsAFourteenDayTrialThatLaterOnesReadBack()
    {
        DataFolder.Fresh();
        var first = new Licensing();
        Assert.InRange(first.TrialExpiry!.Value - DateTimeOffset.UtcNow, TimeSpan.FromDays(14) - TimeSpan.FromMinutes(1), TimeSpan.FromDays(14));
        Assert.True(first.CanStream());
        Assert.False(first.Licensed);
        Assert.Equal(first.TrialExpiry, new Licensing().TrialExpiry);
    }

    [Fact]
    public void AnExpiredTrialCannotStream()
    {
        var folder = DataFolder.Fresh();
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "trial"), DateTimeOffset.UtcNow.AddMinutes(-1).ToString("O", CultureInfo.InvariantCulture));
        Assert.False(new Licensing().CanStream());
    }

    [Fact]
    public void ALicenceSignedWithAnotherKeyIsRefused()
    {
        var folder = DataFolder.Fresh();
        var licensing = new Licensing();
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var body = "Product: galvonix-rtp-sender-1\nCustomer: Example Studio\n";
        var signature = otherKey.SignData(Encoding.UTF8.GetBytes(body), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        var licence = body + "Signature: " + Convert.ToBase64String(signature) + "\n";

        Assert.Throws<InvalidDataException>(() => licensing.Import(licence));
        Assert.False(licensing.Licensed);
        Assert.False(File.Exists(Path.Combine(folder, "licence.lic")));
        // The same text put in place by hand counts as no licence either.
        File.WriteAllText(Path.Combine(folder, "licence.lic"), licence);
        Assert.False(new Licensing().Licensed);
    }
}
