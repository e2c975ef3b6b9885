namespace Janus.MessageHandler
{
	/// <summary>
	/// This interface is implemented by classes representing messages that have a byte encoding.
	/// </summary>
	public interface IByteEncodedMessage
	{
		/// <summary>
		/// Gets the byte encoding of this message.  This should be cached or otherwise be very fast to access.
		/// </summary>
		byte[] ByteEncoding { get; }
	}
}
