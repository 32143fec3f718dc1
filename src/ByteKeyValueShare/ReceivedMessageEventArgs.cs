/*
 * Event data that carries one received key and its byte array value.
 */
using System;

namespace RennoVex.ByteKeyValueShare
{
    [Serializable]
    public sealed class ReceivedMessageEventArgs : EventArgs
	{
		public byte Key { get; set; }
		public byte[] Value { get; set; }
	}
}
