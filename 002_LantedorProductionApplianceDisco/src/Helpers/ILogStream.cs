/*
 * Declares a sink that accepts whole text lines through one WriteLine method.
 */
namespace Lantedor.Production.ApplianceDiscovery.Lib.Helpers
{
    public interface ILogStream
    {
        void WriteLine(string message);
    }
}
