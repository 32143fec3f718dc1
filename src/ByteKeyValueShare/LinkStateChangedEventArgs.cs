/*
 * Event data that carries the ConnectionState a link has moved to.
 */
using System;

namespace RennoVex.ByteKeyValueShare
{
    [Serializable]
    public sealed class LinkStateChangedEventArgs : EventArgs
	{
		public ConnectionState State { get; set; }
	}
}
