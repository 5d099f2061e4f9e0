// Stand-in for the Arch ECS package: the game imports Arch.Core.Extensions but uses nothing from it.
// A namespace reaches other assemblies only through a type, hence this empty class.
namespace Arch.Core.Extensions;

public static class EntityExtensions;
