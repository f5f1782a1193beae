// Stands in for the DRAVEVIO device-management host's plug-in interface assembly: only the members
// that the fimlet and the host stand-in use.
using System;

namespace DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Infrastructure
{
    /// <summary>
    /// Logger handed to the fimlet by the host; messages are built only when they are written.
    /// </summary>
    public interface ILogger
    {
        ILogger CreateSubLogger(string name);

        void Debug(Func<string> message);

        void Info(Func<string> message);

        void Error(Func<string> message, Exception exception = null);
    }

    /// <summary>
    /// The host's configuration of the fimlet.
    /// </summary>
    public interface IConfiguration
    {
    }

    /// <summary>
    /// The one thread on which the host calls the fimlet.
    /// </summary>
    public interface IWorkerThread
    {
        /// <summary>
        /// Throws when called from any other thread.
        /// </summary>
        void AssertThreadAffinity();
    }

    /// <summary>
    /// Base of the failures that a fimlet reports to the host.
    /// </summary>
    public class FimletException : Exception
    {
        public FimletException(string message, Exception innerException = null)
            : base(message, innerException)
        {
        }
    }
}
