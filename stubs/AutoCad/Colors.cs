// Stand-in for AutoCAD's Autodesk.AutoCAD.Colors API (AutoCAD itself can't be had here).
namespace Autodesk.AutoCAD.Colors;

/// <summary>
/// Only four colour methods exist in this stub; AutoCAD's enum also has others, such as ByPen and
/// None.
/// </summary>
public enum ColorMethod : byte { ByLayer = 0xC0, ByBlock = 0xC1, ByColor = 0xC2, ByAci = 0xC3 }

public sealed class Color
{
    readonly byte r, g, b;
    readonly short aci;
    Color(ColorMethod m, short i, byte r, byte g, byte b) { ColorMethod = m; aci = i; this.r = r; this.g = g; this.b = b; }

    public ColorMethod ColorMethod { get; }
    public static Color FromColorIndex(ColorMethod method, short index)
    {
        if (method == ColorMethod.ByLayer || method == ColorMethod.ByAci && index == 256) return new(ColorMethod.ByLayer, 256, 255, 255, 255);
        if (method == ColorMethod.ByBlock || method == ColorMethod.ByAci && index == 0) return new(ColorMethod.ByBlock, 0, 255, 255, 255);
        if (index < 1 || index > 255) throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "indice de culoare " + index);
        var (r, g, b) = Rgb(index);
        return new(ColorMethod.ByAci, index, r, g, b);
    }
    public static Color FromRgb(byte red, byte green, byte blue) => new(ColorMethod.ByColor, Apropiat(red, green, blue), red, green, blue);

    public short ColorIndex => aci;
    public bool IsByAci => ColorMethod == ColorMethod.ByAci;
    public bool IsByLayer => ColorMethod == ColorMethod.ByLayer;
    public bool IsByBlock => ColorMethod == ColorMethod.ByBlock;
    internal bool IsByColor => ColorMethod == ColorMethod.ByColor;
    public byte Red => r;
    public byte Green => g;
    public byte Blue => b;

    public override string ToString() => ColorMethod switch
    {
        ColorMethod.ByLayer => "BYLAYER",
        ColorMethod.ByBlock => "BYBLOCK",
        ColorMethod.ByAci => aci.ToString(),
        _ => $"{r},{g},{b}",
    };
    public override bool Equals(object? o) => o is Color c && c.ColorMethod == ColorMethod && c.aci == aci && c.r == r && c.g == g && c.b == b;
    public override int GetHashCode() => ((int)ColorMethod << 24 | Rgb24) ^ aci;
    // 0xRRGGBB, as DXF group 420 holds it
    internal int Rgb24 => r << 16 | g << 8 | b;
    internal static Color DinRgb24(int v) => FromRgb((byte)(v >> 16), (byte)(v >> 8), (byte)v);

    // AutoCAD colour index → RGB: 1-9 fixed, 10-249 24 hues × 5 shades × (full | half saturation), 250-255 greys.
    internal static (byte, byte, byte) Rgb(int i)
    {
        switch (i)
        {
            case 1: return (255, 0, 0); case 2: return (255, 255, 0); case 3: return (0, 255, 0); case 4: return (0, 255, 255);
            case 5: return (0, 0, 255); case 6: return (255, 0, 255); case 7: return (255, 255, 255);
            case 8: return (128, 128, 128); case 9: return (192, 192, 192);
        }
        if (i >= 250) { var v = (byte)(51 + (i - 250) * 40.8); return (v, v, v); }
        double h = (i / 10 - 1) * 15 / 60.0, f = h - Math.Floor(h);
        var (x, y, z) = ((int)h % 6) switch
        {
            0 => (1.0, f, 0.0), 1 => (1 - f, 1.0, 0.0), 2 => (0.0, 1.0, f),
            3 => (0.0, 1 - f, 1.0), 4 => (f, 0.0, 1.0), _ => (1.0, 0.0, 1 - f),
        };
        double val = new[] { 1, 0.65, 0.5, 0.3, 0.15 }[i % 10 / 2];
        byte C(double c) => (byte)(255 * val * (i % 2 == 1 ? 0.5 + c / 2 : c));
        return (C(x), C(y), C(z));
    }
    static short Apropiat(byte r, byte g, byte b)
    {
        short best = 7; int min = int.MaxValue;
        for (short i = 1; i < 256; i++)
        {
            var (x, y, z) = Rgb(i);
            int d = (x - r) * (x - r) + (y - g) * (y - g) + (z - b) * (z - b);
            if (d < min) { min = d; best = i; }
        }
        return best;
    }
}

// by layer (the default) or by alpha
public readonly struct Transparency
{
    public Transparency(byte alpha) { Alpha = alpha; IsByAlpha = true; }
    internal byte Alpha { get; }
    internal bool IsByAlpha { get; }
}
