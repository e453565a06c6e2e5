// Stand-in for Jotunn's extension methods (Jotunn.Extensions): the namespace is imported by the mod, none of its methods are used.
namespace Jotunn.Extensions
{
    public static class GameObjectExtensions
    {
    }
}
