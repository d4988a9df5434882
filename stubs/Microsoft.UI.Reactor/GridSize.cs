// Stand-in for Microsoft.UI.Reactor (not served by any registry here): written from the project's callers only.
namespace Microsoft.UI.Reactor;

public enum GridUnit { Auto, Pixel, Star }

/// <summary>A grid row height or column width.</summary>
public readonly record struct GridSize(double Value, GridUnit Unit)
{
    public static GridSize Auto => new(1, GridUnit.Auto);
    public static GridSize Star(double weight = 1) => new(weight, GridUnit.Star);
    public static GridSize Px(double pixels) => new(pixels, GridUnit.Pixel);
    public static implicit operator GridSize(double weight) => Star(weight);
}

/// <summary>A value that may be left unset (the control then keeps its own).</summary>
public readonly record struct Optional<T>(bool HasValue, T Value)
{
    public static Optional<T> Of(T value) => new(true, value);
}
