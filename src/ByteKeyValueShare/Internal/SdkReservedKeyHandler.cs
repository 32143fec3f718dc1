/*
 * Routes key-value messages whose key is 200 or higher to handlers registered per key. The
 * handlers are kept in one dictionary on a lazily created single instance. Keys below 200 are left
 * to the caller, a reserved key needs a registered handler before any message for it arrives, and
 * each key can hold only one handler.
 */
using RennoVex.Utils;
using System.Collections.Generic;

namespace RennoVex.ByteKeyValueShare.Internal
{
    class SdkReservedKeyHandler : LazySingleton<SdkReservedKeyHandler>
    {
        /// <summary>
        /// Keys from this value up to 255 make up the reserved range; in the hex used by the error
        /// messages, this value prints as C8.
        /// </summary>
        internal const byte SdkReservedStartKey = 200;

        private readonly Dictionary<byte, IReservedMessageHandler> _handlersForMessages =
            new Dictionary<byte, IReservedMessageHandler>();

        /// <summary>
        /// Returns false for a key below 200 so the caller can handle it, and returns true once a
        /// registered handler has run. A reserved key with no handler throws
        /// InvalidOperationException.
        /// </summary>
        internal bool ParseKeyValuePairForSdkReservation(byte key, byte[] value, LeDeviceRole destination)
        {
            DLog.Verbose("Parsing for sdk reservation");
            if (key < SdkReservedStartKey)
            {
                return false;
            }

            IReservedMessageHandler handler;
            if (_handlersForMessages.TryGetValue(key, out handler))
            {
                handler.HandleReservedMessage(key, value);
                return true;
            }

            throw new System.InvalidOperationException(
                "Received an sdk reserved byte key value message for a key that is unregistered: " + key.ToString("X2"));
        }

        /// <summary>
        /// A key below 200 is rejected with ArgumentOutOfRangeException. A key that already has a
        /// handler is rejected with ArgumentException, which names the existing handler's type, so
        /// each key can be registered only once.
        /// </summary>
        internal void RegisterHandlerForKey(byte key, IReservedMessageHandler handler)
        {
            if (key < SdkReservedStartKey)
            {
                throw new System.ArgumentOutOfRangeException(
                    string.Format("Cannot add handler for sdk reserved key {0}, sdk reservations must be greater than or equal to {1}", 
                    key.ToString("X2"), 
                    SdkReservedStartKey.ToString("X2")));
            }

            if (_handlersForMessages.ContainsKey(key))
            {
                throw new System.ArgumentException(
                    string.Format("Cannot add handler for sdk reserved key {0}, key is already reserved by type {1}",
                    key.ToString("X2"), 
                    _handlersForMessages[key].GetType()));
            }

            _handlersForMessages.Add(key, handler);
        }
    }
}
