/*
 * Whether a service is missing, running or stopped; NotInstalled is zero.
 */
namespace Lantedor.Production.ApplianceDiscovery.Model
{
    public enum ServiceState
    {
        NotInstalled,
        Started,
        Stopped
    }
}
