using CY.Veri;

namespace FasonBant;

/// <summary>Demo atölyesi.</summary>
public static class FbDemo
{
    public static void Yukle(Uygulama app) => throw new NotImplementedException();
}
