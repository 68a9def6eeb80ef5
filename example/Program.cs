// The game's part, which no game runs here: loads the mod through the stand-in in stubs/ from the
// mod's build output, acts as a player would on the server and the client, and prints what comes back.
using Trashbin;
using Vintagestory;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

// GameHost.ModFolder climbs four folders from this program's output and goes into src/bin with the
// same configuration and framework folder names. For example, root/example/bin/Debug/net8.0 gives
// root/src/bin/Debug/net8.0.
var game = new GameHost(GameHost.ModFolder);
GameWorld server = game.Server.World, client = game.Client.World;
// First throws when no server block has that path. A block's path is its type code followed by its
// variant states, joined by hyphens, as in "wallbin-up".
Block ServerBlock(string code) => server.Blocks.First(b => b.Code.Path == code);
// The cast gives null for an empty position, so reading a member of the result then throws. A
// block entity of another class makes the cast itself throw.
BlockEntityTrashbin Bin(GameWorld world, BlockPos pos) => (BlockEntityTrashbin)world.GetBlockEntity(pos);
string Deg(float rad) => $"{rad * GameMath.RAD2DEG:0.#}°";
// A click on the centre of the block's top face. Given to BlockGroundAndSideAttachable, Face UP
// selects the "up" orientation variant.
BlockSelection OnTop(BlockPos pos) => new() { Position = pos, Face = BlockFacing.UP, HitPosition = new Vec3d(0.5, 1, 0.5), DidOffset = true };

Console.WriteLine("1. Load");
// One line per loaded variant, with the class the mod registered for it, or Block when its type
// names no class.
foreach (var block in server.Blocks) Console.WriteLine($"   {block.Code} -> {block.GetType().Name}");

Console.WriteLine("2. Place, turned toward the player at (5.5, 1, 3.5)");
var player = new Player();
player.Entity.Pos = new Vec3d(5.5, 1, 3.5);
BlockPos lidded = new(0, 1, 0), lidless = new(2, 1, 0), ground = new(4, 1, 0), wall = new(6, 1, 0);
// The server's SetBlock also sets the matching client block. On each side it creates and
// initializes a block entity when the block has an entityClass.
ServerBlock("trashbin").DoPlaceBlock(server, player, OnTop(lidded), null);
ServerBlock("openbin").DoPlaceBlock(server, player, OnTop(lidless), null);
string failure = "";
// TryPlaceBlock goes through the attachable block's choice of orientation, which DoPlaceBlock
// above skips.
ServerBlock("wallbin-up").TryPlaceBlock(server, player, null, OnTop(ground), ref failure);
// A click on a north face selects the variant whose orientation state is "north".
ServerBlock("wallbin-up").TryPlaceBlock(server, player, null, new() { Position = wall, Face = BlockFacing.NORTH, HitPosition = new Vec3d(0.5, 0.5, 0), DidOffset = true }, ref failure);
foreach (var pos in new[] { lidded, lidless, ground, wall })
{
    Console.WriteLine($"   {server.GetBlock(pos).Code} at {pos.X},{pos.Y},{pos.Z}: MeshAngle {Deg(Bin(server, pos).MeshAngle)}");
    game.Tesselate(pos); // the client draws what was placed
}

Console.WriteLine("3. Lid: right-click on the client, then on the server");
// Fetched once, this becomes stale whenever the client's block entity is replaced, so it is
// fetched again after loading.
var lidAnimation = Bin(client, lidded).GetBehavior<BEBehaviorAnimatable>()!.animUtil;
// Interact runs the block's OnBlockInteractStart on the client first and then on the server, and
// gives only the server's result. The running count includes only active codes that the shape
// defines.
void Click() => Console.WriteLine($"   click taken by the bin: {game.Interact(player, OnTop(lidded))}; open: server {Bin(server, lidded).IsOpen}, client {Bin(client, lidded).IsOpen}; " +
    $"client animations: [{string.Join(",", lidAnimation.activeAnimationsByAnimCode.Keys)}], running {lidAnimation.animator.ActiveAnimationCount}");
Click();
Click();
player.InventoryManager.ActiveHotbarSlot.Itemstack = new ItemStack(ServerBlock("openbin"));
Console.WriteLine("   with an item in the hand (the block's own handling runs):");
Click();
player.InventoryManager.ActiveHotbarSlot.Itemstack = null;

Console.WriteLine("4. Throw items away");
void Throw(BlockPos pos, string what)
{
    // SpawnEntity numbers entities by count plus one, so the first thrown item gets id 1.
    var item = server.SpawnEntity(new EntityItem { Itemstack = new ItemStack(ServerBlock("openbin"), 4) });
    // Collide calls the block's OnEntityCollide on the server, as an impact from above at a speed
    // of 0.3 downward. Tick then runs any tasks queued with EnqueueMainThreadTask, so the check
    // below sees their effect. GetEntityById gives null for a dead entity, which prints as "gone".
    game.Collide(item, pos);
    game.Tick();
    Console.WriteLine($"   on the {what}: item {(server.GetEntityById(item.EntityId) == null ? "gone" : "stays")}");
}
Throw(lidded, "closed lidded bin");
Click();
Throw(lidded, "open lidded bin");
// [^1] reads the last sound recorded on the server world and throws if none was recorded. Missing
// is true when no .ogg file exists at that path in the mod's assets.
var (sound, soundPos, missing) = server.Sounds[^1];
var particles = server.Particles[^1];
Console.WriteLine($"   sound {sound} at {soundPos.X},{soundPos.Y},{soundPos.Z} ({(missing ? "missing" : "found in the mod's assets")}); {particles.Quantity} cube particles of {particles.Stack.Collectible.Code}");
Throw(lidless, "lidless bin");
Throw(wall, "wall bin");

Console.WriteLine("5. Hints");
// The hints are asked on the client. Lang.Get looks each code up in its domain's lang/en.json and
// falls back to the code itself.
void Hints(BlockPos pos, string what) => Console.WriteLine($"   {what}: " +
    string.Join(" | ", client.GetBlock(pos).GetPlacedBlockInteractionHelp(client, OnTop(pos), player).Select(h => Lang.Get(h.ActionLangCode))));
Hints(lidded, "open lidded bin");
Click();
Hints(lidded, "closed lidded bin");
Hints(lidless, "lidless bin");
Hints(wall, "wall bin");

Console.WriteLine("6. Keep and sync state");
Bin(server, lidded).MeshAngle = 90 * GameMath.DEG2RAD;
Bin(server, lidded).IsOpen = true;
// MarkDirty here writes the server entity's tree straight into the client's entity at the same
// position.
Bin(server, lidded).MarkDirty(true);
Console.WriteLine($"   after the server's MarkDirty the client has angle {Deg(Bin(client, lidded).MeshAngle)}, open {Bin(client, lidded).IsOpen}");
var saved = new TreeAttribute();
Bin(server, lidded).ToTreeAttributes(saved);
// The client's block entity is replaced by a new one. FromTreeAttributes runs before Initialize,
// and Initialize gives the Animatable behaviour a new animUtil.
var loaded = (BlockEntityTrashbin)client.LoadBlockEntity(lidded, saved);
lidAnimation = loaded.GetBehavior<BEBehaviorAnimatable>()!.animUtil;
Console.Write($"   saved and loaded on the client: angle {Deg(loaded.MeshAngle)}, open {loaded.IsOpen}, lid animating: {lidAnimation.activeAnimationsByAnimCode.Count > 0}");
game.Tesselate(lidded);
Console.WriteLine($", once drawn: {lidAnimation.activeAnimationsByAnimCode.Count > 0}");

Console.WriteLine("7. Draw on the client (first corner of each mesh)");
void Draw(BlockPos pos, string what)
{
    // Tesselate adds the block entity's own meshes. When there is no block entity or its
    // OnTesselation returns false, it adds the block's DefaultMesh after OnJsonTesselation. A unit
    // box gives 24 floats, which is 8 vertices.
    var meshes = game.Tesselate(pos);
    Console.WriteLine($"   {what} at {Deg(Bin(client, pos).MeshAngle)}: {meshes.Count} mesh(es)" + string.Concat(meshes.Select(m => $", {m.xyz.Length / 3} vertices, first ({m.xyz[0]:0.###}, {m.xyz[1]:0.###}, {m.xyz[2]:0.###})")));
}
Draw(lidded, "open lidded bin, lid animating");
Click();
Draw(lidded, "closed lidded bin");
Draw(lidless, "lidless bin");
Draw(ground, "ground bin");

Console.WriteLine("8. Turn with a schematic by 90°");
Click();
// TreeAttribute gives 0 or false when a key is absent or holds a value of another type.
var schematic = new TreeAttribute();
Bin(server, lidded).ToTreeAttributes(schematic);
Console.Write($"   stored angle {Deg(schematic.GetFloat("meshAngle"))}, open {schematic.GetBool("isOpen")}");
((IRotatable)Bin(server, lidded)).OnTransformed(server, schematic, 90, null, null, null);
// OnTransformed was given the tree, a 90° turn, no id mappings and no flip axis. These values are
// read back from the tree.
Console.WriteLine($" -> {Deg(schematic.GetFloat("meshAngle"))}, open {schematic.GetBool("isOpen")}");

Console.WriteLine("9. Carry the wall bin in the left hand");
var wallBin = ServerBlock("wallbin-up");
var leftHand = new ItemSlot { Itemstack = new ItemStack(wallBin) };
// Asks for the left hand explicitly, and null prints as "none".
string Pose() => wallBin.GetHeldTpIdleAnimation(leftHand, player.Entity, EnumHand.Left) ?? "none";
Console.WriteLine($"   pose: {Pose()}");
// For IsAnimationActive, putting a code into the set is enough to make it active. The set is
// cleared afterwards so the next question is asked without it.
player.Entity.AnimManager.ActiveAnimations.Add("wave");
Console.WriteLine($"   while waving: {Pose()}");
player.Entity.AnimManager.ActiveAnimations.Clear();
// The main hand is the active hotbar slot, which is separate from leftHand.
player.InventoryManager.ActiveHotbarSlot.Itemstack = new ItemStack(wallBin);
Console.WriteLine($"   with a wall bin in the main hand, which has its own idle pose: {Pose()}");
