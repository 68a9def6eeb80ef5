/*
 * Handles a trash bin block that stands on the ground or hangs on a wall, and destroys dropped
 * items that hit it. Ground placement stores a yaw toward the player, snapped to 22.5° steps, on
 * the block entity, and client tessellation reads it back to rotate the mesh. On the server, an
 * item impact queues a main-thread task that re-checks the entity, kills it, and plays a sound
 * with cube particles.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace Trashbin
{
    public sealed class BlockTrashbinAttachable : BlockGroundAndSideAttachable
    {
        private static readonly AssetLocation TrashSound = new AssetLocation("trashbinned", "sounds/trash");
        /// <summary>
        /// Returns null, leaving the pose to other sources, while a listed emote or bow animation
        /// plays. For the left hand it also returns null while the active hotbar item has its own
        /// right-hand idle animation, or a non-knap hit animation with the left mouse held.
        /// Otherwise the bin is carried under the arm.
        /// </summary>
        public override string GetHeldTpIdleAnimation(ItemSlot activeHotbarSlot, Entity forEntity, EnumHand hand)
        {
            var player = (forEntity as EntityPlayer)?.Player;

            if (forEntity.AnimManager.IsAnimationActive(
                    "sleep", "wave", "cheer", "shrug", "cry", "nod", "facepalm", "bow", "laugh", "rage", "scythe",
                    "bowaim", "bowhit"))
            {
                return null;
            }

            if (player?.InventoryManager?.ActiveHotbarSlot != null
                && !player.InventoryManager.ActiveHotbarSlot.Empty
                && hand == EnumHand.Left)
            {
                var mainStack = player.InventoryManager.ActiveHotbarSlot.Itemstack;

                if (mainStack?.Collectible?.GetHeldTpIdleAnimation(
                        player.InventoryManager.ActiveHotbarSlot,
                        forEntity,
                        EnumHand.Right) != null)
                {
                    return null;
                }

                if (player?.Entity?.Controls.LeftMouseDown == true)
                {
                    var hitAnim = mainStack?.Collectible?.GetHeldTpHitAnimation(
                        player.InventoryManager.ActiveHotbarSlot,
                        forEntity);

                    if (hitAnim != null && hitAnim != "knap")
                    {
                        return null;
                    }
                }
            }

            return "holdunderarm";
        }

        public override WorldInteraction[] GetPlacedBlockInteractionHelp(
            IWorldAccessor world,
            BlockSelection selection,
            IPlayer forPlayer)
        {
            var baseHelp = base.GetPlacedBlockInteractionHelp(world, selection, forPlayer)
                           ?? Array.Empty<WorldInteraction>();

            var throwAwayInteraction = new WorldInteraction
            {
                ActionLangCode = "trashbinned:blockhelp-throwaway",
                MouseButton = EnumMouseButton.None
            };

            // Base entries keep their order and the throw-away hint goes last: with two base
            // entries the new array has three, and the hint sits at index 2.
            var extended = new WorldInteraction[baseHelp.Length + 1];
            if (baseHelp.Length > 0)
            {
                Array.Copy(baseHelp, extended, baseHelp.Length);
            }

            extended[baseHelp.Length] = throwAwayInteraction;
            return extended;
        }

        public override bool TryPlaceBlock(
            IWorldAccessor world,
            IPlayer byPlayer,
            ItemStack itemstack,
            BlockSelection blockSel,
            ref string failureCode)
        {
            var ok = base.TryPlaceBlock(world, byPlayer, itemstack, blockSel, ref failureCode);

            if (ok && world != null && byPlayer != null && blockSel != null
                && world.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntityTrashbin be)
            {
                var placed = world.BlockAccessor.GetBlock(blockSel.Position);
                // Wall-mounted variants, meaning any orientation other than up, keep angle zero;
                // only an upright bin is turned toward the player.
                if (placed?.Variant != null && placed.Variant.TryGetValue("orientation", out var ori)
                    && ori != "up")
                {
                    be.MeshAngle = 0;
                    be.MarkDirty(true);
                    return ok;
                }

                // When the placement was offset from the clicked block, stepping back across the
                // face gives the block the hit position is measured from.
                var onBlockPos = blockSel.DidOffset
                    ? blockSel.Position.AddCopy(blockSel.Face.Opposite)
                    : blockSel.Position;

                var ox = byPlayer.Entity.Pos.X - (onBlockPos.X + blockSel.HitPosition.X);
                var oz = byPlayer.Entity.Pos.Z - (onBlockPos.Z + blockSel.HitPosition.Z);
                // Atan2 of the X and Z offsets gives the yaw from the hit point toward the player;
                // for example, ox = oz = 1 gives 45°.
                var angle = (float)Math.Atan2(ox, oz);

                var snap = 22.5f * GameMath.DEG2RAD;
                // Rounds to the nearest 22.5° step: a 30° angle gives 30/22.5 ≈ 1.33, which rounds
                // to 1, so 22.5° is stored.
                var snapped = (float)Math.Round(angle / snap) * snap;

                be.MeshAngle = snapped;
                be.MarkDirty(true);
            }
            return ok;
        }

        public override void OnJsonTesselation(ref MeshData sourceMesh, ref int[] lightRgbsByCorner, BlockPos pos, Block[] chunkExtBlocks,
            int extIndex3d)
        {
            base.OnJsonTesselation(ref sourceMesh, ref lightRgbsByCorner, pos, chunkExtBlocks, extIndex3d);

            // Rotation is visual only, so the server, and calls without a position or mesh, keep
            // the base mesh.
            if (api == null || api.Side != EnumAppSide.Client || pos == null || sourceMesh == null)
            {
                return;
            }

            if (api.World.BlockAccessor.GetBlockEntity(pos) is BlockEntityTrashbin be && be.MeshAngle != 0)
            {
                // The clone is rotated about the block centre on the Y axis, leaving the incoming
                // mesh untouched, and the ref parameter returns the turned copy.
                sourceMesh = sourceMesh.Clone();
                sourceMesh.Rotate(new Vec3f(0.5f, 0.5f, 0.5f), 0, be.MeshAngle, 0);
            }
        }

        public override void OnEntityCollide(
            IWorldAccessor world,
            Entity entity,
            BlockPos pos,
            BlockFacing facing,
            Vec3d collideSpeed,
            bool isImpact)
        {
            base.OnEntityCollide(world, entity, pos, facing, collideSpeed, isImpact);

            if (world == null || entity == null || world.Side != EnumAppSide.Server || !isImpact)
            {
                return;
            }

            if (entity is not EntityItem)
            {
                return;
            }

            if (api is not ICoreServerAPI serverApi)
            {
                return;
            }

            var entityId = entity.EntityId;
            // The id and a copied position are captured because the task runs later, when the
            // entity may be gone and the passed position reused.
            var soundPos = pos.Copy();

            serverApi.Event.EnqueueMainThreadTask(() =>
            {
                // Looking the entity up again skips items that were removed or picked up before
                // the task ran.
                var liveEntity = world.GetEntityById(entityId);
                if (liveEntity is not EntityItem entityItem)
                {
                    return;
                }

                if (!entityItem.Alive)
                {
                    return;
                }

                var vanishedStack = entityItem.Itemstack;

                // Empty stacks are removed silently, with no sound or particles.
                if (vanishedStack == null || vanishedStack.StackSize <= 0)
                {
                    entityItem.Die();
                    return;
                }

                entityItem.Die();

                world.PlaySoundAt(TrashSound, soundPos, 0);

                // Effects start at the block's horizontal centre, slightly above its base, with
                // horizontal jitter of at most ±0.005 and a fixed upward push of 0.16.
                var vanishCenter = new Vec3d(soundPos.X + 0.5, soundPos.Y + 0.35, soundPos.Z + 0.5);

                var offX = (float)(world.Rand.NextDouble() - 0.5) * 0.01f;
                var up = 0.16f;
                var offZ = (float)(world.Rand.NextDouble() - 0.5) * 0.01f;
                var velAdd = new Vec3f(offX, up, offZ);

                world.SpawnCubeParticles(vanishCenter, vanishedStack, 0.25f, 18, 0.35f, null, velAdd);

            }, "trashbin-void-entityitem");
        }
    }
}
