// Stand-in for the game itself, which no registry serves: it loads a mod from its folder and runs a
// server and a client side, each with its own world. Only what the mod and its example need.
using System.Reflection;
using System.Text.Json.Nodes;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace Vintagestory;

public class GameHost
{
    public readonly ServerCoreAPI Server;
    public readonly CoreAPI Client;

    /// <summary>Reads modinfo.json (its modid is the asset domain), starts the mod's systems on both
    /// sides and builds one block per variant of each of its block types.</summary>
    public GameHost(string modFolder)
    {
        string domain = (string)JsonNode.Parse(File.ReadAllText(Path.Combine(modFolder, "modinfo.json")))!["modid"]!;
        Lang.ModFolder = modFolder;
        Client = new CoreAPI(EnumAppSide.Client, modFolder);
        Server = new ServerCoreAPI(modFolder, Client.World);
        var systems = Directory.GetFiles(modFolder, "*.dll").SelectMany(dll => Assembly.LoadFrom(dll).GetTypes())
            .Where(t => t.IsSubclassOf(typeof(ModSystem)) && !t.IsAbstract).ToList();
        foreach (CoreAPI api in new[] { Server, Client })
        {
            foreach (var system in systems) ((ModSystem)Activator.CreateInstance(system)!).Start(api);
            foreach (var file in Directory.GetFiles(Path.Combine(modFolder, "assets", domain, "blocktypes"), "*.json").Order())
                api.LoadBlockType(domain, JsonNode.Parse(File.ReadAllText(file))!);
        }
    }

    /// <summary>Where the game would look for the mod: here its build output beside this program's
    /// (src/bin/&lt;configuration&gt;/&lt;framework&gt;).</summary>
    public static string ModFolder
    {
        get
        {
            var output = new DirectoryInfo(AppContext.BaseDirectory);
            return Path.Combine(output.Parent!.Parent!.Parent!.Parent!.FullName, "src", "bin", output.Parent.Name, output.Name);
        }
    }

    /// <summary>A right-click, handled on the client and then on the server; gives the server's answer.</summary>
    public bool Interact(IPlayer player, BlockSelection selection)
    {
        bool handled = false;
        foreach (var world in new[] { Client.World, Server.World })
            handled = world.GetBlock(selection.Position).OnBlockInteractStart(world, player, selection);
        return handled;
    }

    /// <summary>The server's physics: an entity falls onto the top of the block at pos.</summary>
    public void Collide(Entity entity, BlockPos pos, bool isImpact = true) =>
        Server.World.GetBlock(pos).OnEntityCollide(Server.World, entity, pos, BlockFacing.UP, new Vec3d(0, -0.3, 0), isImpact);

    /// <summary>Runs the server's queued main-thread tasks.</summary>
    public void Tick()
    {
        while (Server.Queue.TryDequeue(out var task)) task();
    }

    /// <summary>Draws one position on the client as chunk drawing does, and hands back what was added.</summary>
    public List<MeshData> Tesselate(BlockPos pos)
    {
        var pool = new MeshPool();
        if (Client.World.GetBlockEntity(pos)?.OnTesselation(pool, pool) != true)
        {
            Block block = Client.World.GetBlock(pos);
            MeshData mesh = block.DefaultMesh;
            int[] light = new int[24];
            block.OnJsonTesselation(ref mesh, ref light, pos, [], 0);
            pool.AddMeshData(mesh);
        }
        return pool.Added;
    }

    private sealed class MeshPool : ITerrainMeshPool, ITesselatorAPI
    {
        public readonly List<MeshData> Added = new();
        public void AddMeshData(MeshData data, int lodLevel = 1) => Added.Add(data);
        public object GetTextureSource(Block block) => block;
    }
}

public class CoreAPI : ICoreAPI
{
    public readonly string ModFolder;
    public readonly GameWorld World;
    private readonly Dictionary<string, Type> blockClasses = new(), blockEntityClasses = new();

    public CoreAPI(EnumAppSide side, string modFolder, GameWorld client = null)
    {
        Side = side;
        ModFolder = modFolder;
        World = new GameWorld(this, client);
    }

    public EnumAppSide Side { get; }
    IWorldAccessor ICoreAPI.World => World;
    public void RegisterBlockClass(string className, Type blockType) => blockClasses[className] = blockType;
    public void RegisterBlockEntityClass(string className, Type blockEntityType) => blockEntityClasses[className] = blockEntityType;

    /// <summary>One block per combination of the variant groups' states; a class name that nothing registered fails.</summary>
    public void LoadBlockType(string domain, JsonNode type)
    {
        IEnumerable<Dictionary<string, string>> variants = [new()];
        foreach (var group in type["variantgroups"]?.AsArray() ?? [])
            variants = variants.SelectMany(v => group!["states"]!.AsArray().Select(state => new Dictionary<string, string>(v) { [(string)group["code"]!] = (string)state! }));
        foreach (var variant in variants)
        {
            var block = (Block)Activator.CreateInstance(type["class"] is { } name ? blockClasses[(string)name!] : typeof(Block))!;
            block.Code = new AssetLocation(domain, string.Join("-", variant.Values.Prepend((string)type["code"]!)));
            block.Variant = variant;
            block.api = this;
            block.EntityClass = (string)type["entityClass"];
            block.EntityBehaviors = type["entityBehaviors"]?.AsArray().Select(b => (string)b!["name"]!).ToArray() ?? [];
            World.Blocks.Add(block);
        }
    }

    /// <summary>Creates the block entity of the block's entityClass with its behaviours, as a chunk holds it.</summary>
    public BlockEntity CreateBlockEntity(Block block, BlockPos pos)
    {
        var entity = (BlockEntity)Activator.CreateInstance(blockEntityClasses[block.EntityClass])!;
        entity.Block = block;
        entity.Pos = pos;
        foreach (string behavior in block.EntityBehaviors)
            entity.Behaviors.Add(behavior == "Animatable" ? new BEBehaviorAnimatable(entity) : throw new InvalidOperationException("No block entity behaviour " + behavior));
        return entity;
    }
}

public class ServerCoreAPI(string modFolder, GameWorld client) : CoreAPI(EnumAppSide.Server, modFolder, client), ICoreServerAPI, IServerEventAPI
{
    public readonly Queue<Action> Queue = new();
    public IServerEventAPI Event => this;
    public void EnqueueMainThreadTask(Action action, string code) => Queue.Enqueue(action);
}

/// <summary>One side's world: blocks and block entities by position, entities by id, and a record of
/// the sounds and particles asked for. What the server sets is set on the client too.</summary>
public class GameWorld(CoreAPI api, GameWorld client) : IWorldAccessor, IBlockAccessor
{
    public readonly GameWorld Client = client;
    private readonly Dictionary<BlockPos, Block> blocks = new();
    private readonly Dictionary<BlockPos, BlockEntity> blockEntities = new();
    private readonly Dictionary<long, Entity> entities = new();
    public readonly List<(AssetLocation Location, BlockPos Pos, bool Missing)> Sounds = new();
    public readonly List<(Vec3d Pos, ItemStack Stack, int Quantity, Vec3f Velocity)> Particles = new();

    public EnumAppSide Side => api.Side;
    public IBlockAccessor BlockAccessor => this;
    public List<Block> Blocks { get; } = new();
    public Random Rand { get; } = new();

    public Block GetBlock(BlockPos pos) => blocks.GetValueOrDefault(pos);
    public BlockEntity GetBlockEntity(BlockPos pos) => blockEntities.GetValueOrDefault(pos);

    public void SetBlock(Block block, BlockPos pos)
    {
        blocks[pos] = block;
        blockEntities.Remove(pos);
        if (block.EntityClass != null)
        {
            var entity = blockEntities[pos] = api.CreateBlockEntity(block, pos);
            entity.Initialize(api);
        }
        Client?.SetBlock(Client.Blocks.First(b => b.Code == block.Code), pos);
    }

    /// <summary>Loads a saved block entity for the block at pos, as loading a chunk does.</summary>
    public BlockEntity LoadBlockEntity(BlockPos pos, ITreeAttribute tree)
    {
        var entity = blockEntities[pos] = api.CreateBlockEntity(blocks[pos], pos);
        entity.FromTreeAttributes(tree, this);
        entity.Initialize(api);
        return entity;
    }

    public T SpawnEntity<T>(T entity) where T : Entity
    {
        entity.EntityId = entities.Count + 1;
        return (T)(entities[entity.EntityId] = entity);
    }

    public Entity GetEntityById(long entityId) => entities.GetValueOrDefault(entityId) is { Alive: true } entity ? entity : null;

    public void PlaySoundAt(AssetLocation location, BlockPos pos, double yOffset, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1) =>
        Sounds.Add((location, pos, !File.Exists(location.FileIn(api.ModFolder) + ".ogg")));

    public void SpawnCubeParticles(Vec3d pos, ItemStack stack, float radius, int quantity, float scale = 1, IPlayer dualCallByPlayer = null, Vec3f velocity = null) =>
        Particles.Add((pos, stack, quantity, velocity));
}

public class Player : IPlayer
{
    public Player() => Entity.Player = this;
    public PlayerInventoryManager InventoryManager { get; } = new();
    public EntityPlayer Entity { get; } = new();
}
