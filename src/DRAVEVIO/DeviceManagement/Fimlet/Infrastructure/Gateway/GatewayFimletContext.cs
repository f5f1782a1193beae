/*
 * Bundles the configuration, the name-scoped logger and the worker thread handed to Initialize,
 * together with a mutable bag of named values. The fimlet creates one instance and passes it to
 * every node context it creates.
 */
using System.Collections.Generic;

namespace DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.Gateway
{
    internal class GatewayFimletContext
    {
        internal GatewayFimletContext(DeviceManagement.Fimlet.Interfaces.V1.Infrastructure.IConfiguration configuration, DeviceManagement.Fimlet.Interfaces.V1.Infrastructure.ILogger logger, DeviceManagement.Fimlet.Interfaces.V1.Infrastructure.IWorkerThread workerThread)
        {
            Configuration = configuration;
            Logger = logger;
            WorkerThread = workerThread;
            // Starts empty. Keys use the default string comparison, which is ordinal and
            // case-sensitive, and the dictionary has no locking of its own.
            PropertyBag = new Dictionary<string, object>();
        }

        public DeviceManagement.Fimlet.Interfaces.V1.Infrastructure.IConfiguration Configuration { get; private set; }

        public DeviceManagement.Fimlet.Interfaces.V1.Infrastructure.ILogger Logger { get; private set; }

        public DeviceManagement.Fimlet.Interfaces.V1.Infrastructure.IWorkerThread WorkerThread { get; private set; }

        public Dictionary<string, object> PropertyBag { get; private set; }
    }
}
