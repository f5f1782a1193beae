using DRAVEVIO.DeviceManagement.Fimlet.Helpers;


namespace DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.Gateway.ConnectorFactories
{
}
