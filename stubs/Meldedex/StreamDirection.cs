namespace Meldedex.IO
{
	/// <summary>
	/// Backed by int with Read = 0 and Write = 1.
	/// </summary>
	public enum StreamDirection : int
	{
		/// <summary>
		/// Data will be read from the underlying stream
		/// </summary>
		Read,

		/// <summary>
		/// Data will be written to the underlying stream
		/// </summary>
		Write
	}
}
