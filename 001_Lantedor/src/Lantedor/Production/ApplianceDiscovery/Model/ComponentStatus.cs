/*
 * Four component status levels; Other is the zero default.
 */
namespace Lantedor.Production.ApplianceDiscovery.Model
{
    public enum ComponentStatus
    {
        Other,
        Ok,
        Warning,
        Error,
    }
}
