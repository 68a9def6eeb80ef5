// Stand-in for the game's Vintagestory.API.MathTools: only what the mod calls.
namespace Vintagestory.API.MathTools;

public enum EnumAxis { X, Y, Z }

public static class GameMath
{
    public const float PIHALF = MathF.PI / 2, DEG2RAD = MathF.PI / 180, RAD2DEG = 180 / MathF.PI;
}

/// <summary>
/// This is an immutable record, unlike the game's BlockPos, whose X, Y and Z can be set. Equal
/// coordinates make equal dictionary keys.
/// </summary>
public record BlockPos(int X, int Y, int Z)
{
    public BlockPos Copy() => this with { };
    public BlockPos AddCopy(BlockFacing facing) => new(X + facing.DX, Y + facing.DY, Z + facing.DZ);
}

public class BlockFacing(string code, int dx, int dy, int dz)
{
    public static readonly BlockFacing NORTH = new("north", 0, 0, -1), EAST = new("east", 1, 0, 0),
        SOUTH = new("south", 0, 0, 1), WEST = new("west", -1, 0, 0), UP = new("up", 0, 1, 0), DOWN = new("down", 0, -1, 0);
    public static readonly BlockFacing[] ALLFACES = [NORTH, EAST, SOUTH, WEST, UP, DOWN];
    public string Code => code;
    public int DX => dx;
    public int DY => dy;
    public int DZ => dz;
    public BlockFacing Opposite => ALLFACES.First(f => f.DX == -dx && f.DY == -dy && f.DZ == -dz);
}

public class Vec3d(double x = 0, double y = 0, double z = 0)
{
    public double X = x, Y = y, Z = z;
}

public class Vec3f(float x = 0, float y = 0, float z = 0)
{
    public float X = x, Y = y, Z = z;
}
