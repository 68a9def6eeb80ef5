/*
 * Defines the trash bin block itself. When the bin is placed, it turns to face the player;
 * right-clicks are routed to the block entity's lid toggle, and the help hints follow the lid
 * state. The default JSON mesh is rotated by the entity's angle. On the server, a dropped item
 * entity that hits the bin is removed with a sound and cube particles. Bins whose code needs an
 * open lid accept items only while their entity reports IsOpen. The removal is queued to the main
 * thread and checks the entity and the lid again before acting.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace Trashbin;

public sealed class BlockTrashbin : Block
{
    private static readonly AssetLocation TrashSound = new("trashbinned", "sounds/trash");

    /// <summary>
    /// Same rule as the entity's IsNormalTrashbin; other codes take items with no lid at all.
    /// </summary>
    private bool RequiresOpenLid()
    {
        string code = Code?.Path ?? string.Empty;
        return code == "trashbin" || code.StartsWith("trashbin-");
    }

    public override bool DoPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ItemStack byItemStack)
    {
        bool placed = base.DoPlaceBlock(world, byPlayer, blockSel, byItemStack);

        if (placed && world != null && byPlayer != null && blockSel != null && world.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntityTrashbin trashbin)
        {
            // Turn the bin towards the placing player, snapped to 22.5 degree steps.
            BlockPos onBlockPos = blockSel.DidOffset ? blockSel.Position.AddCopy(blockSel.Face.Opposite) : blockSel.Position;
            // Horizontal offset from the hit point to the player, so Atan2(dx, dz) gives a yaw
            // pointing at them.
            double dx = byPlayer.Entity.Pos.X - (onBlockPos.X + blockSel.HitPosition.X);
            double dz = byPlayer.Entity.Pos.Z - (onBlockPos.Z + blockSel.HitPosition.Z);
            float angle = (float)Math.Atan2(dx, dz);
            // PI/2 divided by 4 is PI/8, about 0.3927 rad.
            const float snapAngle = GameMath.PIHALF / 4f;
            // An angle of 0.5 gives 0.5/0.3927 ≈ 1.27, which rounds to 1, so the result is 0.3927.
            float snappedAngle = (int)Math.Round(angle / snapAngle) * snapAngle;

            trashbin.MeshAngle = snappedAngle;
            trashbin.MarkDirty(true);
        }

        return placed;
    }
    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        // When the entity declines, handling stays PassThrough and the base interaction runs
        // instead.
        if (RequiresOpenLid() && world.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntityTrashbin trashbin)
        {
            EnumHandling handling = EnumHandling.PassThrough;
            bool result = trashbin.OnBlockInteractStart(world, byPlayer, blockSel, ref handling);
            if (handling != EnumHandling.PassThrough)
            {
                return result;
            }
        }

        return base.OnBlockInteractStart(world, byPlayer, blockSel);
    }

    public override WorldInteraction[] GetPlacedBlockInteractionHelp(IWorldAccessor world, BlockSelection selection, IPlayer forPlayer)
    {
        // A null base result counts as no hints.
        WorldInteraction[] baseHelp = base.GetPlacedBlockInteractionHelp(world, selection, forPlayer) ?? Array.Empty<WorldInteraction>();
        if (!RequiresOpenLid())
        {
            // Bins with no lid show only the throw-away hint, which has no mouse button.
            WorldInteraction[] help = new WorldInteraction[baseHelp.Length + 1];
            if (baseHelp.Length > 0) Array.Copy(baseHelp, help, baseHelp.Length);

            help[baseHelp.Length] = new WorldInteraction
            {
                ActionLangCode = "trashbinned:blockhelp-throwaway",
                MouseButton = EnumMouseButton.None
            };
            return help;
        }

        // Counts as closed when the entity is missing.
        bool isOpen = world != null && selection != null && world.BlockAccessor.GetBlockEntity(selection.Position) is BlockEntityTrashbin trashbin && trashbin.IsOpen;

        // An open bin gets a close hint plus a throw-away hint, while a closed bin gets only an
        // open hint.
        int addedCount = isOpen ? 2 : 1;
        var lidHelp = new WorldInteraction[baseHelp.Length + addedCount];
        if (baseHelp.Length > 0) Array.Copy(baseHelp, lidHelp, baseHelp.Length);

        lidHelp[baseHelp.Length] = new WorldInteraction
        {
            ActionLangCode = isOpen ? "trashbinned:blockhelp-close" : "trashbinned:blockhelp-open",
            MouseButton = EnumMouseButton.Right
        };
        if (isOpen)
        {
            lidHelp[baseHelp.Length + 1] = new WorldInteraction
            {
                ActionLangCode = "trashbinned:blockhelp-throwaway",
                MouseButton = EnumMouseButton.None
            };
        }

        return lidHelp;
    }

    public override void OnJsonTesselation(ref MeshData sourceMesh, ref int[] lightRgbsByCorner, BlockPos pos, Block[] chunkExtBlocks, int extIndex3d)
    {
        base.OnJsonTesselation(ref sourceMesh, ref lightRgbsByCorner, pos, chunkExtBlocks, extIndex3d);

        if (api != null && api.Side == EnumAppSide.Client && pos != null && sourceMesh != null)
        {
            if (api.World.BlockAccessor.GetBlockEntity(pos) is BlockEntityTrashbin trashbin)
            {
                // Rotates a copy instead of the mesh passed in, and skips the copy when the angle
                // is 0.
                if (trashbin.MeshAngle != 0)
                {
                    sourceMesh = sourceMesh.Clone();
                    sourceMesh.Rotate(new Vec3f(0.5f, 0.5f, 0.5f), 0, trashbin.MeshAngle, 0);
                }
            }
        }
    }

    public override void OnEntityCollide(IWorldAccessor world, Entity entity, BlockPos pos, BlockFacing facing, Vec3d collideSpeed, bool isImpact)
    {
        base.OnEntityCollide(world, entity, pos, facing, collideSpeed, isImpact);

        if (world == null || entity == null) return;
        if (world.Side != EnumAppSide.Server) return;
        // Only impacts on the server count, so items resting on top or sliding along are ignored.
        if (!isImpact) return;

        if (RequiresOpenLid() && !(world.BlockAccessor.GetBlockEntity(pos) is BlockEntityTrashbin trashbin && trashbin.IsOpen))
        {
            return;
        }

        if (entity is not EntityItem entityItem)
        {
            return;
        }

        if (api is not ICoreServerAPI serverApi)
        {
            return;
        }

        // The task captures the id and a copied position and finds the entity again, since it may
        // be gone before the task runs.
        long entityId = entity.EntityId;
        BlockPos soundPos = pos.Copy();

        serverApi.Event.EnqueueMainThreadTask(() =>
        {
            var liveEntity = world.GetEntityById(entityId);
            if (liveEntity is not EntityItem liveItem) return;
            if (!liveItem.Alive) return;

            // The lid may close between the collision and the queued task, so the check runs
            // again.
            if (RequiresOpenLid() && !(world.BlockAccessor.GetBlockEntity(soundPos) is BlockEntityTrashbin liveTrashbin && liveTrashbin.IsOpen))
            {
                return;
            }

            ItemStack stack = liveItem.Itemstack;
            // Empty stacks are removed quietly, with no sound or particles.
            if (stack == null || stack.StackSize <= 0)
            {
                liveItem.Die();
                return;
            }

            liveItem.Die();

            world.PlaySoundAt(TrashSound, soundPos, 0, null, true, 32f);

            // The spawn point sits at the block centre, 0.35 up; horizontal drift stays within
            // ±0.005 and upward speed is 0.16.
            Vec3d spawnPos = new Vec3d(soundPos.X + 0.5, soundPos.Y + 0.35, soundPos.Z + 0.5);
            float vx = (float)(world.Rand.NextDouble() - 0.5) * 0.01f;
            float vy = 0.16f;
            float vz = (float)(world.Rand.NextDouble() - 0.5) * 0.01f;
            Vec3f motion = new Vec3f(vx, vy, vz);
            world.SpawnCubeParticles(spawnPos, stack, 0.25f, 18, 0.35f, null, motion);
        }, "trashbin-void-entityitem");
    }
}
