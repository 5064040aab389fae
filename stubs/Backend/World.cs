// Stand-in for the game host's library (NFMWorldLibrary): the world's fixed ground plane.
namespace NFMWorldLibrary;

public static class World
{
    /// <summary>The ground's y. Y points down: height above the ground is Ground - Y.</summary>
    public static int Ground { get; } = 0;
}
