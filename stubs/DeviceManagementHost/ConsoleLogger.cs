// Stands in for the DRAVEVIO device-management host: the logger it hands to the fimlet.
using System;
using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Infrastructure;

namespace DeviceManagementHost
{
    /// <summary>
    /// Writes Info and Error to the console's error stream, prefixed with the sub-logger names;
    /// Debug is dropped.
    /// </summary>
    public sealed class ConsoleLogger : ILogger
    {
        private readonly string _name;

        public ConsoleLogger(string name)
        {
            _name = name;
        }

        public ILogger CreateSubLogger(string name)
        {
            return new ConsoleLogger(_name + "." + name);
        }

        public void Debug(Func<string> message)
        {
        }

        public void Info(Func<string> message)
        {
            Console.Error.WriteLine($"[{_name}] {message()}");
        }

        public void Error(Func<string> message, Exception exception = null)
        {
            Console.Error.WriteLine($"[{_name}] ERROR {message()}" + (exception == null ? "" : ": " + exception.Message));
        }
    }
}
