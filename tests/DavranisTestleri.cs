using CY.Arayuz;
using FasonBant;
using Xunit;

namespace FasonBant.Tests;

/// <summary>The behaviour tests that FbTestler registers, each run through the launcher's runner.</summary>
public class DavranisTestleri
{
    public static IEnumerable<object[]> Adlar() => Ortam.Kayitlar().Testler.Select(t => new object[] { t.Ad });

    [Theory]
    [MemberData(nameof(Adlar))]
    public void DavranisTesti(string ad)
    {
        var sonuc = Assert.Single(Baslat.Sina(Ortam.Kayitlar(), yalniz: ad));
        Assert.True(sonuc.Hata is null, sonuc.Hata);
    }
}
