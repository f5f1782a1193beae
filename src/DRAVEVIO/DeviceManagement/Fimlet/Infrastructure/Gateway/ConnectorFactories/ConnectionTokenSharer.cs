

namespace DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.Gateway.ConnectorFactories
{
}
