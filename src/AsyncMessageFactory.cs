/*
 * Builds typed async message objects from raw device bytes, using a shared static table of
 * registered types. MakeAsyncMessage looks up the command id, creates the registered type through
 * reflection with the data array, and falls back to a ByteAsyncMessage when no type is registered.
 */
using System;
using System.Collections.Generic;
using RennoVex.Utils;
using RennoVex.AsyncMessages;

namespace RennoVex
{
    public static class AsyncMessageFactory
    {
        private static readonly IDictionary<AsyncMessage.AsyncId, Type> MessageLookup = new Dictionary<AsyncMessage.AsyncId, Type>();

        public static void RegisterAsyncMessageType( AsyncMessage.AsyncId asyncId, Type messageType )
        {
            if (MessageLookup.ContainsKey(asyncId)) {
                DLog.Warn("AsyncMessage Id {0} is already registered with the AsyncMessageFactory to type {1}", asyncId, messageType);
            }

            // Registering an id twice only logs a warning, and the later type replaces the earlier
            // one.
            MessageLookup[asyncId] = messageType;
        }

        public static AsyncMessage MakeAsyncMessage( byte deviceId, byte commandId, byte[] data )
        {
            // Only the command id keys the lookup. The device id is used just for logging and for
            // the fallback message.
            var asyncId = (AsyncMessage.AsyncId) commandId;

            Type type;
            if (!MessageLookup.TryGetValue(asyncId, out type)) {
                DLog.Warn("Response is not registered with parser: [deviceId=0x{0}, commandId=0x{1}]", deviceId.ToString("X2"), commandId.ToString("X2"));
                return new ByteAsyncMessage(deviceId, commandId, data);
            }

            return (AsyncMessage) System.Activator.CreateInstance(type, data);
        }
    }
}
