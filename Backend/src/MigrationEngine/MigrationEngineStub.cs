/*
 * Declares an empty public class in the MigrationEngine namespace.
 */
namespace MigrationEngine
{
    public class MigrationEngineStub
    {
    }
}
