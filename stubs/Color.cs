// Stand-in for the Maxine.Extensions.Mathematics library: an RGBA colour with byte components.
namespace Maxine.Extensions.Mathematics;

public readonly record struct Color(byte R, byte G, byte B, byte A)
{
    public Color(int r, int g, int b, int a = 255) : this((byte)r, (byte)g, (byte)b, (byte)a)
    {
    }
}
