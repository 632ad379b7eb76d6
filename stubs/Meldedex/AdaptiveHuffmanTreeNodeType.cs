namespace Meldedex.Compression
{
	internal enum AdaptiveHuffmanTreeNodeType
	{
		/// <summary>
		/// This node represents another index being incremented
		/// </summary>
		NYT = 0,

		/// <summary>
		/// Marks the end of the stream; it has to stay distinct from every Value node.
		/// </summary>
		EndOfStream,

		/// <summary>
		/// This node simply represents a character value
		/// </summary>
		Value,

		/// <summary>
		/// This node represents an internal node in the tree and does not contain any value.
		/// It is simply a way of connecting other nodes together in the tree.
		/// </summary>
		Internal
	}
}
