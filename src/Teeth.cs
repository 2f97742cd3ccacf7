namespace BrideTro.Perio;

/// <summary>The permanent teeth, numbered 1 to 32: 1 to 16 upper, 17 to 32 lower.</summary>
public static class Teeth
{
    public static IReadOnlyList<int> All { get; } = [.. Enumerable.Range(1, 32)];

    public static bool IsValid(int tooth) => tooth is >= 1 and <= 32;

    /// <summary>Throws for a tooth number outside 1 to 32.</summary>
    public static void Require(int tooth)
    {
        if (!IsValid(tooth))
            throw new ArgumentOutOfRangeException(nameof(tooth), tooth, "Teeth are numbered 1 to 32.");
    }

    public static bool IsMaxillary(int tooth) => tooth is >= 1 and <= 16;

    /// <summary>The molars: 1-3 and 14-16 upper, 17-19 and 30-32 lower.</summary>
    public static bool IsMolar(int tooth) => tooth is (>= 1 and <= 3) or (>= 14 and <= 19) or (>= 30 and <= 32);

    /// <summary>The quadrant, 1 to 4: 1-8, 9-16, 17-24, 25-32.</summary>
    public static int QuadrantOf(int tooth) => (tooth - 1) / 8 + 1;
}
