/*
 * Declares an empty internal class in the LorraVia namespace.
 */
namespace LorraVia
{
    internal class Class1
    {
    }
}
