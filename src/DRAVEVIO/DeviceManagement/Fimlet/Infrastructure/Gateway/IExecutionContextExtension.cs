/*
 * Single-request helpers over the batch TransferAsync: the request is wrapped in a one-element
 * array and the single response is unwrapped. The first overload cancels through the operation
 * context's token, the second through the given token.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;
using DRAVEVIO.DeviceManagement.Fimlet.Interfaces.V1.Gateway;

namespace DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.Gateway
{
    internal static class IExecutionContextExtension
    {
        public static async Task<XElement> TransferAsync(this IExecutionContext executionContext, XElement requestElement)
        {
            IEnumerable<XElement> results = await executionContext.TransferAsync(new[]
            {
                requestElement
            }, executionContext.OperationContext.CancellationToken);

            // Single throws InvalidOperationException if the transfer yields no response or more
            // than one.
            XElement result = results.Single();

            return result;
        }
        public static async Task<XElement> TransferAsync(this IExecutionContext executionContext, XElement requestElement, System.Threading.CancellationToken cancellationToken)
        {
            IEnumerable<XElement> results = await executionContext.TransferAsync(new[]
            {
                requestElement
            }, cancellationToken);

            XElement result = results.Single();

            return result;
        }
    }
}
