/*
 * Carries an avatar's name, body and head strings and an IsSelf flag.
 */
namespace ObleFen.Game.WorldSim;

public record struct AvatarMarker(string Name, string Body, string Head, bool IsSelf);
