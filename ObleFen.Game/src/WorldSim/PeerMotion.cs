using Arch.Core;
using ObleFen.Net.Session;
using ObleFen.Net.Wire;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace ObleFen.Game.WorldSim;

/// <summary>One nearby peer's walk-command queue and last destination.</summary>
public record struct PeerMotion(Position Destination, Queue<Position> Steps);

/// <summary>Turn buffered peer walk commands into walks, producing the same results as every other entity.</summary>
public static class PeerMotionSystem
{
    private const int TileSize = 32;

    /// <summary>Apply pending walk events, then the peer's current position; the next queued step starts once no walk is running.</summary>
    public static void Sync(World world, Entity entity, WorldPeer peer)
    {
        // The first sync seeds the destination with the current position, so only later reports
        // count as movement.
        if (!world.Has<PeerMotion>(entity))
            world.Add(entity, new PeerMotion(world.Get<Position>(entity), new()));
        // This local is a copy; Destination changes persist only through the Set at the end.
        var motion = world.Get<PeerMotion>(entity);

        // When Mode changes during a walk, Fantasia extends the current visual path instead of starting a turn.
        while (peer.PendingSteps.TryDequeue(out var directed))
            Accept(world, entity, ref motion, new(directed.NewX, directed.NewY));
        Accept(world, entity, ref motion, new(peer.X, peer.Y));
        // At most one queued step starts per Sync, and only when no walk is running.
        if (!world.Has<Walk>(entity) && motion.Steps.TryDequeue(out var next))
        {
            var position = world.Get<Position>(entity);
            // Facing comes from the drawn position; a step onto the same point faces N.
            var facing = next.X > position.X ? 'E' : next.X < position.X ? 'W' : next.Y > position.Y ? 'S' : 'N';
            world.Set(entity, new Facing(facing));
            world.Add(entity, new Walk(position.X, position.Y, next.X, next.Y));
        }
        world.Set(entity, motion);
    }

    /// <summary>Queue a step of at most one tile; a longer jump is a server placement that drops pending steps,
    /// stops the current walk and moves the entity there at once.</summary>
    private static void Accept(World world, Entity entity, ref PeerMotion motion, Position destination)
    {
        // This is Manhattan pixel distance: an orthogonal tile is 32 and a diagonal tile 64, so
        // diagonal moves count as placements.
        var travelled = Math.Abs(destination.X - motion.Destination.X) + Math.Abs(destination.Y - motion.Destination.Y);
        if (travelled == 0)
            return;
        if (travelled > TileSize)
        {
            motion.Steps.Clear();
            if (world.Has<Walk>(entity))
                world.Remove<Walk>(entity);
            world.Set(entity, destination);
        }
        else
            motion.Steps.Enqueue(destination);
        // Later reports are measured from the last reported point, not from where the entity is
        // drawn.
        motion.Destination = destination;
    }
}
