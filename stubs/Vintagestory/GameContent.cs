// Stand-in for the game's Vintagestory.GameContent: the attachable block, the animatable behaviour
// and its animation state. Nothing is drawn; the renderer only keeps whether it would draw.
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent;

/// <summary>A block that can be turned or mirrored with a schematic.</summary>
public interface IRotatable
{
    void OnTransformed(IWorldAccessor worldAccessor, ITreeAttribute tree, int degreeRotation, Dictionary<int, AssetLocation> oldBlockIdMapping, Dictionary<int, AssetLocation> oldItemIdMapping, EnumAxis? flipAxis);
}

/// <summary>Places its "orientation" variant for the clicked face: up on a top face, the face's code on a side.</summary>
public class BlockGroundAndSideAttachable : Block
{
    public override bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, ref string failureCode)
    {
        if (blockSel.Face == BlockFacing.DOWN)
        {
            failureCode = "requireattachable";
            return false;
        }
        string orientation = blockSel.Face == BlockFacing.UP ? "up" : blockSel.Face.Code;
        string type = Code.Path.Split('-')[0];
        Block variant = world.Blocks.First(b => b.Code.Path.Split('-')[0] == type
            && b.Variant.All(v => v.Value == (v.Key == "orientation" ? orientation : Variant[v.Key])));
        return variant.DoPlaceBlock(world, byPlayer, blockSel, itemstack);
    }
}

public class BEBehaviorAnimatable(BlockEntity blockentity) : BlockEntityBehavior(blockentity)
{
    public BlockEntityAnimationUtil animUtil;

    public override void Initialize(ICoreAPI api) => animUtil = new BlockEntityAnimationUtil(api);
}

public class BlockEntityAnimationUtil(ICoreAPI api)
{
    public Dictionary<string, AnimationMetaData> activeAnimationsByAnimCode = new();
    public Animator animator;
    public AnimatorRenderer renderer;

    /// <summary>Gives the shape's mesh, unrotated; the renderer, on the client only, would draw it turned by rotation (degrees).</summary>
    public MeshData InitializeAnimator(string cacheDictKey, Shape shape, object texSource, Vec3f rotation)
    {
        animator = new Animator(shape, activeAnimationsByAnimCode);
        if (api.Side == EnumAppSide.Client) renderer = new AnimatorRenderer();
        return new MeshData(shape.Elements.SelectMany(e => MeshData.Box(e.From.Select(c => c / 16).ToArray(), e.To.Select(c => c / 16).ToArray()).xyz).ToArray());
    }

    public bool StartAnimation(AnimationMetaData animation) => activeAnimationsByAnimCode.TryAdd(animation.Code, animation);
    public void StopAnimation(string code) => activeAnimationsByAnimCode.Remove(code);
}

public class Animator(Shape shape, Dictionary<string, AnimationMetaData> active)
{
    /// <summary>The active codes that the shape defines.</summary>
    public int ActiveAnimationCount => active.Keys.Count(code => shape.Animations.Any(a => a.Code == code));
}

public class AnimatorRenderer
{
    public bool ShouldRender;
}
