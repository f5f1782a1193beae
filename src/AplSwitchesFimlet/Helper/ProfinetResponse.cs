/*
 * Wraps a gateway XML reply to a PROFINET request. It is successful only when no exception was
 * recorded. A null reply, a parse giving no response codes, or any nonzero code marks failure,
 * with the parsed data and codes still kept.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using DRAVEVIO.DeviceManagement.Fimlet.Infrastructure.ProtocolHelpers;

namespace AplSwitchesFimlet.Helper
{
    class ProfinetResponse
    {
        public bool Success => this.Exception == null;
        public byte[] ResponseData { get; }
        public byte[] ResponseCodes { get; }
        public Exception Exception { get; }

        public ProfinetResponse()
        {
            Exception =new Exception("No response received!");
        }

        public ProfinetResponse(Exception ex)
        {
            Exception = ex;
        }

        public ProfinetResponse(XElement response)
        {
            if (response == null)
            {
                Exception = new Exception("No response received!");
                return;
            }
           
            ProfinetProtocol.ParseReceiveDataElement(response, out var data, out var responseCodes);
            ResponseData = data ?? new byte[0];
            ResponseCodes = responseCodes ?? new byte[0];

            // For example, codes [0, 0, 0, 0] mean success, while an empty code array or any
            // nonzero byte means failure.
            bool hasErrors = ResponseCodes.Length == 0 || ResponseCodes.Any(b => b != 0);
            if (hasErrors)
            {
                Exception = new Exception($"Error response received {response}");
            }
        }

        /// <summary>
        /// Matches one exact four-byte response code. Any other length or value gives false, and so
        /// do replies built from null or an exception, where ResponseCodes is null.
        /// </summary>
        public bool IsRpcTimeoutError()
        {
            return ResponseCodes != null && ResponseCodes.Length == 4 && ResponseCodes[0] == 0x81 && ResponseCodes[1] == 0x81 && ResponseCodes[2] == 0x45 && ResponseCodes[3] == 0x03;
        }
    }
}
