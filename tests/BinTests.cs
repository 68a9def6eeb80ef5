/*
 * Drives the trash bin blocks through a GameHost that runs a server world and a client world side
 * by side. The constructor places four bins, and each test then interacts, collides items, ticks,
 * tessellates or saves and loads trees, and checks the results on one or both worlds. Throw is the
 * common path for items: it spawns an EntityItem on the server and makes it collide with a bin.
 * The tests that check item removal call game.Tick before they assert, and they read the outcome
 * from the sounds and particles the server world records.
 */
using Vintagestory;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;
using Xunit;

namespace Trashbin.Tests;

/// <summary>Each test starts from the mod as the stand-in loads it, with the four bins placed by a
/// player standing at (5.5, 1, 3.5) and the lidded one drawn once on the client.</summary>
public class BinTests
{
    /// <summary>
    /// xUnit builds a new BinTests for every test, so each test gets its own host, player and
    /// freshly placed bins.
    /// </summary>
    private readonly GameHost game = new(GameHost.ModFolder);
    private readonly Player player = new();
    /// <summary>
    /// Four bin positions two blocks apart along x, all at y 1.
    /// </summary>
    private static readonly BlockPos Lidded = new(0, 1, 0), Lidless = new(2, 1, 0), Ground = new(4, 1, 0), Wall = new(6, 1, 0);
    private GameWorld Server => game.Server.World;
    private GameWorld Client => game.Client.World;

    public BinTests()
    {
        // The player's position fixes the angles the placed bins turn toward, as listed in the
        // angle test.
        player.Entity.Pos = new Vec3d(5.5, 1, 3.5);
        string failure = "";
        // The two free-standing bins are placed with DoPlaceBlock directly, while the wall bin
        // goes through TryPlaceBlock, which receives the clicked face.
        Block("trashbin").DoPlaceBlock(Server, player, OnTop(Lidded), null);
        Block("openbin").DoPlaceBlock(Server, player, OnTop(Lidless), null);
        Block("wallbin-up").TryPlaceBlock(Server, player, null, OnTop(Ground), ref failure);
        // Clicking the north face of Wall with the hit point at z 0 yields the "north" orientation
        // variant checked in the angle test.
        Block("wallbin-up").TryPlaceBlock(Server, player, null, new() { Position = Wall, Face = BlockFacing.NORTH, HitPosition = new Vec3d(0.5, 0.5, 0), DidOffset = true }, ref failure);
        // Loading a bin entity leaves the lid animations empty until the bin is tessellated, as
        // the save and load test shows, so the lid is drawn once here before the tests read
        // LidAnimation.
        game.Tesselate(Lidded);
    }

    /// <summary>
    /// Single throws when no block, or more than one block, has the code.
    /// </summary>
    private Block Block(string code) => Server.Blocks.Single(b => b.Code.Path == code);
    private static BlockSelection OnTop(BlockPos pos) => new() { Position = pos, Face = BlockFacing.UP, HitPosition = new Vec3d(0.5, 1, 0.5), DidOffset = true };
    /// <summary>
    /// The cast throws when the position holds no BlockEntityTrashbin.
    /// </summary>
    private static BlockEntityTrashbin Bin(GameWorld world, BlockPos pos) => (BlockEntityTrashbin)world.GetBlockEntity(pos);
    /// <summary>
    /// Reads the lid animation from the client copy of the lidded bin.
    /// </summary>
    private BlockEntityAnimationUtil LidAnimation => Bin(Client, Lidded).GetBehavior<BEBehaviorAnimatable>()!.animUtil;
    /// <summary>
    /// Any placeable stack serves as trash; a size of 0 gives the empty-stack case.
    /// </summary>
    private ItemStack Stack(int size = 4) => new(Block("openbin"), size);
    /// <summary>
    /// Rounding to three decimals lets float radians compare exactly, so PIHALF reads as 90.
    /// </summary>
    private static float Degrees(float rad) => MathF.Round(rad * GameMath.RAD2DEG, 3);

    /// <summary>
    /// With impact false the item only rests on the bin; lidless and wall bins then keep it alive,
    /// as the closed-lid test checks.
    /// </summary>
    private EntityItem Throw(BlockPos pos, ItemStack stack, bool impact = true)
    {
        var item = Server.SpawnEntity(new EntityItem { Itemstack = stack });
        game.Collide(item, pos, impact);
        return item;
    }

    /// <summary>
    /// Asks the wall bin, held in the left hand, which third-person idle animation the player
    /// should play.
    /// </summary>
    private string Pose() =>
        Block("wallbin-up").GetHeldTpIdleAnimation(new ItemSlot { Itemstack = new ItemStack(Block("wallbin-up")) }, player.Entity, EnumHand.Left);

    [Fact]
    public void LoadsTheBinsWithTheirClassesAndPlacesTheLiddedOne()
    {
        Assert.IsType<BlockTrashbin>(Block("trashbin"));
        Assert.IsType<BlockTrashbin>(Block("openbin"));
        // The attachable variants must load in this order: up first, then the four sides.
        Assert.Equal(["up", "north", "east", "south", "west"], Server.Blocks.OfType<BlockTrashbinAttachable>().Select(b => b.Variant["orientation"]));
        foreach (var world in new[] { Server, Client })
            Assert.NotNull(Bin(world, Lidded).GetBehavior<BEBehaviorAnimatable>());
    }

    [Fact]
    public void PlacedBinsTurnTowardThePlacerIn22_5DegreeStepsExceptOnAWall()
    {
        // Toward the player: 59° snaps to 67.5°, 45° stays, 18.4° snaps to 22.5°, and -21.8° on the wall is cleared.
        Assert.Equal([67.5f, 45f, 22.5f, 0f], new[] { Lidded, Lidless, Ground, Wall }.Select(pos => Degrees(Bin(Server, pos).MeshAngle)));
        // The wall bin keeps its facing through the orientation variant, while its mesh angle is
        // cleared to 0.
        Assert.Equal("north", Server.GetBlock(Wall).Variant["orientation"]);
    }

    [Fact]
    public void RightClickWithAnEmptyHandOpensAndClosesTheLidOnBothSides()
    {
        Assert.True(game.Interact(player, OnTop(Lidded)));
        Assert.True(Bin(Server, Lidded).IsOpen && Bin(Client, Lidded).IsOpen);
        // On the client, opening starts exactly one lid animation.
        Assert.Equal(1, LidAnimation.animator.ActiveAnimationCount);
        game.Interact(player, OnTop(Lidded));
        Assert.False(Bin(Server, Lidded).IsOpen || Bin(Client, Lidded).IsOpen);
        Assert.Empty(LidAnimation.activeAnimationsByAnimCode);
    }

    [Fact]
    public void AHeldItemLeavesTheLidAlone()
    {
        player.InventoryManager.ActiveHotbarSlot.Itemstack = Stack();
        // Interact returns false when the hand holds an item, so the lid stays shut on both
        // worlds.
        Assert.False(game.Interact(player, OnTop(Lidded)));
        Assert.False(Bin(Server, Lidded).IsOpen || Bin(Client, Lidded).IsOpen);
    }

    [Fact]
    public void AnItemLandingInTheOpenLiddedBinIsDestroyedWithSoundAndParticles()
    {
        game.Interact(player, OnTop(Lidded));
        var stack = Stack();
        var item = Throw(Lidded, stack);
        game.Tick();
        Assert.False(item.Alive);
        // One sound, played at the bin with the third tuple value false.
        Assert.Equal((new AssetLocation("trashbinned:sounds/trash"), Lidded, false), Server.Sounds.Single());
        // The particles reuse the destroyed stack and number 18.
        Assert.Equal((stack, 18), (Server.Particles.Single().Stack, Server.Particles.Single().Quantity));
    }

    [Fact]
    public void ItemsStayOnAClosedLidWithoutAnImpactAndOtherEntitiesStayAlways()
    {
        var onClosedLid = Throw(Lidded, Stack());
        var resting = new[] { Lidless, Wall }.Select(pos => Throw(pos, Stack(), impact: false)).ToList();
        var notAnItem = Server.SpawnEntity(new Entity());
        game.Collide(notAnItem, Lidless);
        game.Collide(notAnItem, Wall);
        // Resting items and non-item entities leave nothing queued on the server.
        Assert.Empty(game.Server.Queue);
        game.Tick();
        Assert.True(onClosedLid.Alive && resting.All(item => item.Alive) && notAnItem.Alive);
        Assert.Empty(Server.Sounds);
    }

    [Fact]
    public void LidlessAndWallBinsTakeItemsWhateverTheLid()
    {
        var items = new[] { Lidless, Ground, Wall }.Select(pos => Throw(pos, Stack())).ToList();
        game.Tick();
        Assert.All(items, item => Assert.False(item.Alive));
        // Only sounds not flagged Missing are counted: one for each of the three bins.
        Assert.Equal(3, Server.Sounds.Count(sound => !sound.Missing));
        Assert.All(Server.Particles, particles => Assert.Equal(18, particles.Quantity));
    }

    [Fact]
    public void DeadItemsAndEmptyStacksGoQuietly()
    {
        foreach (var pos in new[] { Lidless, Wall })
        {
            // An item already dead before landing plays no sound and spawns no particles.
            Throw(pos, Stack()).Die();
            var emptyStack = Throw(pos, Stack(0));
            var noStack = Throw(pos, null);
            game.Tick();
            // Empty or absent stacks are still removed, but silently.
            Assert.False(emptyStack.Alive || noStack.Alive);
        }
        Assert.Empty(Server.Sounds);
        Assert.Empty(Server.Particles);
    }

    [Fact]
    public void HintsFollowTheLid()
    {
        // Collects the language codes of the hints shown for the bin at a position.
        string[] Hints(BlockPos pos) => Client.GetBlock(pos).GetPlacedBlockInteractionHelp(Client, OnTop(pos), player).Select(h => h.ActionLangCode).ToArray();
        Assert.Equal(["trashbinned:blockhelp-open"], Hints(Lidded));
        game.Interact(player, OnTop(Lidded));
        Assert.Equal(["trashbinned:blockhelp-close", "trashbinned:blockhelp-throwaway"], Hints(Lidded));
        Assert.Equal(["trashbinned:blockhelp-throwaway"], Hints(Lidless));
        Assert.Equal(["trashbinned:blockhelp-throwaway"], Hints(Wall));
    }

    [Fact]
    public void AngleAndLidSyncToTheClientAndSurviveSaveAndLoad()
    {
        var bin = Bin(Server, Lidded);
        (bin.MeshAngle, bin.IsOpen) = (1, true);
        // MarkDirty(true) pushes the new angle and lid state to the client copy.
        bin.MarkDirty(true);
        Assert.Equal((1f, true), (Bin(Client, Lidded).MeshAngle, Bin(Client, Lidded).IsOpen));
        var saved = new TreeAttribute();
        bin.ToTreeAttributes(saved);
        var loaded = (BlockEntityTrashbin)Client.LoadBlockEntity(Lidded, saved);
        Assert.Equal((1f, true), (loaded.MeshAngle, loaded.IsOpen));
        // Loading alone starts no animation; the next tessellation starts "lidopen" for the open
        // lid.
        Assert.Empty(LidAnimation.activeAnimationsByAnimCode);
        game.Tesselate(Lidded);
        Assert.Contains("lidopen", LidAnimation.activeAnimationsByAnimCode.Keys);
    }

    [Fact]
    public void MissingKeysInALoadedTreeKeepTheCurrentValues()
    {
        var bin = Bin(Server, Lidded);
        bin.IsOpen = true;
        // An empty tree holds neither key, so the placed 67.5° angle and the open lid both stay.
        bin.FromTreeAttributes(new TreeAttribute(), Server);
        Assert.Equal((67.5f, true), (Degrees(bin.MeshAngle), bin.IsOpen));
    }

    [Fact]
    public void TheClientDrawsTheBinsTurnedByTheirAngleAndNothingWhileTheLidAnimates()
    {
        var centre = new Vec3f(0.5f, 0.5f, 0.5f);
        var lidded = game.Tesselate(Lidded).Single();
        // Sixteen vertices at three floats each give 48 coordinates.
        Assert.Equal(16 * 3, lidded.xyz.Length);
        // The body's first corner (2, 0, 2)/16, turned by the bin's angle.
        Assert.Equal(new MeshData([0.125f, 0, 0.125f]).Rotate(centre, 0, Bin(Client, Lidded).MeshAngle, 0).xyz, lidded.xyz[..3]);
        foreach (var pos in new[] { Lidless, Ground })
        {
            var block = Client.GetBlock(pos);
            Assert.Equal(block.DefaultMesh.Clone().Rotate(centre, 0, Bin(Client, pos).MeshAngle, 0).xyz, game.Tesselate(pos).Single().xyz);
            // The default mesh itself stays unrotated, since only its clone is turned.
            Assert.Equal(0, block.DefaultMesh.xyz[0]);
        }
        game.Interact(player, OnTop(Lidded));
        // While the lid is open, tessellation returns no mesh for the lidded bin.
        Assert.Empty(game.Tesselate(Lidded));
    }

    [Fact]
    public void TurningWithASchematicChangesTheStoredAngleAndKeepsTheLid()
    {
        var bin = Bin(Server, Lidless);
        (bin.MeshAngle, bin.IsOpen) = (GameMath.PIHALF, true);
        var tree = new TreeAttribute();
        bin.ToTreeAttributes(tree);
        // Closing the live bin after saving shows that the transform takes the lid state from the
        // tree, which stays open.
        bin.IsOpen = false;
        ((IRotatable)bin).OnTransformed(Server, tree, 90, null, null, null);
        Assert.Equal((0f, true), (Degrees(tree.GetFloat("meshAngle")), tree.GetBool("isOpen")));
    }

    [Fact]
    public void TheWallBinIsCarriedUnderTheLeftArm() => Assert.Equal("holdunderarm", Pose());

    [Fact]
    public void TheCarriedPoseGivesWayToEmotesAndToTheMainHandsOwnAnimations()
    {
        // A running emote such as "wave" suppresses the under-arm pose.
        player.Entity.AnimManager.ActiveAnimations.Add("wave");
        Assert.Null(Pose());
        player.Entity.AnimManager.ActiveAnimations.Clear();
        // A main-hand item with its own idle animation also suppresses the pose.
        var mainHand = new CollectibleObject { HeldTpIdleAnimation = "holdbothhands" };
        player.InventoryManager.ActiveHotbarSlot.Itemstack = new ItemStack(mainHand);
        Assert.Null(Pose());
        (mainHand.HeldTpIdleAnimation, mainHand.HeldTpHitAnimation, player.Entity.Controls.LeftMouseDown) = (null, "knap", true);
        Assert.Equal("holdunderarm", Pose());
        // Changing that hit animation to "smash" suppresses the pose again.
        mainHand.HeldTpHitAnimation = "smash";
        Assert.Null(Pose());
    }
}
