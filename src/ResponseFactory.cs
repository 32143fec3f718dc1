/*
 * Builds typed device responses from raw replies using a static table keyed by device and command
 * id. Both registration overloads pack the pair into one ushort, and MakeResponse packs it the
 * same way. A registered type is created through reflection with the response code and data; an
 * unknown pair yields a ByteResponse.
 */
using System;
using RennoVex.Responses;
using System.Collections.Generic;
using RennoVex.Utils;

namespace RennoVex
{
    public static class ResponseFactory
    {
        private static readonly IDictionary<ushort, Type> ResponseLookup = new Dictionary<ushort, Type>();

        public static void RegisterResponseType( DeviceCommandId dci, Type responseType )
        {
            ResponseFactory.RegisterResponseType(dci.DeviceId, dci.CommandId, responseType);
        }

        public static void RegisterResponseType( byte deviceId, byte commandId, Type responseType )
        {
            // The device id fills the high byte and the command id the low byte, so device 0x02
            // with command 0x11 gives 0x0211. A duplicate registration warns, and the new type
            // wins.
            ushort dci = (ushort)((deviceId << 8) + commandId);
            if (ResponseLookup.ContainsKey(dci)) {
                DLog.Warn("DID/CID [0x{0}/0x{1}] is already registered with the ResponseFactory to type: {2}", 
                    deviceId.ToString("X2"), 
                    commandId.ToString("X2"), 
                    responseType);
            }

            ResponseLookup[dci] = responseType;
        }

        public static DeviceResponse MakeResponse( byte responseCode, byte deviceId, byte commandId, byte[] data )
        {
            var dci = (ushort)((deviceId << 8) + commandId);
            Type type;
            if (!ResponseLookup.TryGetValue(dci, out type)) {
                DLog.Warn("Response is not registered with parser: [deviceId=0x{0}, commandId=0x{1}]", deviceId.ToString("X2"), commandId.ToString("X2"));
                return new ByteResponse(responseCode, deviceId, commandId, data);
            }

            // A registered type needs a public constructor taking the response code byte and the
            // data array, or Activator throws.
            return (DeviceResponse) System.Activator.CreateInstance(type, responseCode, data);
        }
    }
}
