// Stand-in for the game's Vintagestory.API.Client: meshes as plain vertex positions, and the hints'
// data. No renderer runs; what would be drawn is handed back to the caller.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Client;

public enum EnumMouseButton { None, Left, Right }

public class WorldInteraction
{
    public string ActionLangCode;
    public EnumMouseButton MouseButton;
}

public interface ITerrainMeshPool
{
    void AddMeshData(MeshData data, int lodLevel = 1);
}

public interface ITesselatorAPI
{
    /// <summary>The stand-in draws no textures: the block itself stands for its texture source.</summary>
    object GetTextureSource(Block block);
}

public class MeshData(float[] xyz)
{
    /// <summary>Vertex positions, x, y and z after each other, in block units.</summary>
    public float[] xyz = xyz;

    /// <summary>The eight corners of a box from one corner to the other.</summary>
    public static MeshData Box(double[] from, double[] to) =>
        new(Enumerable.Range(0, 8).SelectMany(i => new[] { (i & 1) == 0 ? from : to, (i & 2) == 0 ? from : to, (i & 4) == 0 ? from : to }
            .Select((corner, axis) => (float)corner[axis])).ToArray());

    public MeshData Clone() => new((float[])xyz.Clone());

    public MeshData Rotate(Vec3f origin, float radX, float radY, float radZ)
    {
        static void Turn(ref double a, ref double b, double rad) =>
            (a, b) = (a * Math.Cos(rad) - b * Math.Sin(rad), a * Math.Sin(rad) + b * Math.Cos(rad));
        for (int i = 0; i < xyz.Length; i += 3)
        {
            double x = xyz[i] - origin.X, y = xyz[i + 1] - origin.Y, z = xyz[i + 2] - origin.Z;
            Turn(ref y, ref z, radX);
            Turn(ref z, ref x, radY);
            Turn(ref x, ref y, radZ);
            (xyz[i], xyz[i + 1], xyz[i + 2]) = ((float)x + origin.X, (float)y + origin.Y, (float)z + origin.Z);
        }
        return this;
    }
}
