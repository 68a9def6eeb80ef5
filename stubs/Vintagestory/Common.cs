// Stand-in for the game's Vintagestory.API.Common: only the types and members the mod calls, written
// from its callers, plus the few that the stand-in's own loading and world need.
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.API.Common;

public enum EnumAppSide { Server, Client }
public enum EnumHandling { PassThrough, PreventDefault }
public enum EnumHand { Left, Right }

public abstract class ModSystem
{
    public virtual void Start(ICoreAPI api) { }
}

public interface ICoreAPI
{
    EnumAppSide Side { get; }
    IWorldAccessor World { get; }
    void RegisterBlockClass(string className, Type blockType);
    void RegisterBlockEntityClass(string className, Type blockEntityType);
}

public interface IWorldAccessor
{
    EnumAppSide Side { get; }
    IBlockAccessor BlockAccessor { get; }
    List<Block> Blocks { get; }
    Random Rand { get; }
    Entity GetEntityById(long entityId);
    void PlaySoundAt(AssetLocation location, BlockPos pos, double yOffset, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1);
    void SpawnCubeParticles(Vec3d pos, ItemStack stack, float radius, int quantity, float scale = 1, IPlayer dualCallByPlayer = null, Vec3f velocity = null);
}

public interface IBlockAccessor
{
    Block GetBlock(BlockPos pos);
    BlockEntity GetBlockEntity(BlockPos pos);
    void SetBlock(Block block, BlockPos pos);
}

public interface IPlayer
{
    PlayerInventoryManager InventoryManager { get; }
    EntityPlayer Entity { get; }
}

public class PlayerInventoryManager
{
    public ItemSlot ActiveHotbarSlot = new();
}

public class ItemSlot
{
    public ItemStack Itemstack;
    public bool Empty => Itemstack == null;
}

public class ItemStack(CollectibleObject collectible, int stackSize = 1)
{
    public CollectibleObject Collectible = collectible;
    public int StackSize = stackSize;
}

/// <summary>A domain and a path, written "domain:path"; the stand-in finds each in the mod's assets.</summary>
public record AssetLocation(string Domain, string Path)
{
    public AssetLocation(string code) : this(code.Contains(':') ? code.Split(':')[0] : "game", code.Split(':')[^1]) { }
    public AssetLocation WithPathPrefixOnce(string prefix) => Path.StartsWith(prefix) ? this : this with { Path = prefix + Path };
    public string ToShortString() => Domain == "game" ? Path : ToString();
    public override string ToString() => Domain + ":" + Path;
    public string FileIn(string modFolder) => System.IO.Path.Combine(modFolder, "assets", Domain, Path);
}

public class BlockSelection
{
    public BlockPos Position;
    public BlockFacing Face;
    public Vec3d HitPosition = new();
    public bool DidOffset;
}

public class AnimationMetaData
{
    public string Animation, Code;
    public float AnimationSpeed = 1, EaseInSpeed = 1, EaseOutSpeed = 1;
}

public class CollectibleObject
{
    public AssetLocation Code;
    public string HeldTpIdleAnimation, HeldTpHitAnimation;

    public virtual string GetHeldTpIdleAnimation(ItemSlot activeHotbarSlot, Entity forEntity, EnumHand hand) => HeldTpIdleAnimation;
    public virtual string GetHeldTpHitAnimation(ItemSlot slot, Entity byEntity) => HeldTpHitAnimation;
}

public class Block : CollectibleObject
{
    public ICoreAPI api;
    public Dictionary<string, string> Variant = new();
    public string EntityClass;
    public string[] EntityBehaviors = [];
    /// <summary>A unit cube stands in for the block's own model, shared by all positions.</summary>
    public MeshData DefaultMesh = MeshData.Box([0, 0, 0], [1, 1, 1]);

    /// <summary>
    /// Unlike the game's Block, which checks CanPlaceBlock first and can report a failure code,
    /// this stub places at once and never sets failureCode.
    /// </summary>
    public virtual bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, ref string failureCode) =>
        DoPlaceBlock(world, byPlayer, blockSel, itemstack);

    public virtual bool DoPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ItemStack byItemStack)
    {
        world.BlockAccessor.SetBlock(this, blockSel.Position);
        return true;
    }

    public virtual bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) => false;
    public virtual WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer) => [];
    public virtual void OnJsonTesselation(ref MeshData sourceMesh, ref int[] lightRgbsByCorner, BlockPos pos, Block[] chunkExtBlocks, int extIndex3d) { }
    public virtual void OnEntityCollide(IWorldAccessor world, Entity entity, BlockPos pos, BlockFacing facing, Vec3d collideSpeed, bool isImpact) { }
}

public abstract class BlockEntityBehavior(BlockEntity blockentity)
{
    public BlockEntity Blockentity = blockentity;
    public virtual void Initialize(ICoreAPI api) { }
}

public abstract class BlockEntity
{
    public ICoreAPI Api;
    public Block Block;
    public BlockPos Pos;
    public List<BlockEntityBehavior> Behaviors = new();

    public virtual void Initialize(ICoreAPI api)
    {
        Api = api;
        foreach (var behavior in Behaviors) behavior.Initialize(api);
    }

    public T GetBehavior<T>() where T : class => Behaviors.OfType<T>().FirstOrDefault();
    public virtual void ToTreeAttributes(ITreeAttribute tree) { }
    public virtual void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving) { }
    public virtual bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tesselator) => false;

    /// <summary>On the server, hands this entity's tree to the client's entity at the same position.</summary>
    public void MarkDirty(bool redrawOnClient = false)
    {
        // Here the client's block entity is filled directly and redrawOnClient is ignored. The
        // game instead marks the block entity dirty so the server sends it to clients, and with
        // redrawOnClient it also redraws the block.
        if (Api?.World is GameWorld { Client: { } client } && client.GetBlockEntity(Pos) is { } mirror)
        {
            var tree = new TreeAttribute();
            ToTreeAttributes(tree);
            mirror.FromTreeAttributes(tree, client);
        }
    }
}

/// <summary>Something the player can click; the bin's block entity is one.</summary>
public interface IInteractable
{
    bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref EnumHandling handling);
}

/// <summary>A shape file: its elements' boxes (in 1/16 block) and its animations' codes.</summary>
public class Shape
{
    public ShapeElement[] Elements { get; set; } = [];
    public ShapeAnimation[] Animations { get; set; } = [];

    public static Shape TryGet(ICoreAPI api, string path)
    {
        string file = new AssetLocation(path).FileIn(((CoreAPI)api).ModFolder);
        return File.Exists(file) ? System.Text.Json.JsonSerializer.Deserialize<Shape>(File.ReadAllText(file), new System.Text.Json.JsonSerializerOptions(System.Text.Json.JsonSerializerDefaults.Web)) : null;
    }
}

public class ShapeElement
{
    public double[] From { get; set; }
    public double[] To { get; set; }
}

public class ShapeAnimation
{
    public string Code { get; set; }
}
