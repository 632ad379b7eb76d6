// Stand-in for the adaptive-Huffman compressor of the Meldedex library (not served by any
// registry), written from its callers: Compress and Decompress of byte arrays. It codes with an
// adaptive Huffman tree (the FGK method): coder and decoder start from a tree holding only the
// "not yet transmitted" node, a byte seen for the first time is sent as that node's code followed by
// the byte in 9 bits, and after each symbol both update the tree in the same way. The end of the
// data is a symbol of its own.
using System;
using System.Collections.Generic;
using System.IO;

namespace Meldedex.Compression
{
    public static class AdaptiveHuffmanProvider
    {
        private const int EndOfStream = 256;
        private const int SymbolBits = 9;

        public static byte[] Compress(byte[] data)
        {
            Tree tree = new Tree();
            List<byte> output = new List<byte>();
            int bitCount = 0;
            Action<bool> write = delegate(bool bit)
                {
                    if (bitCount % 8 == 0)
                        output.Add(0);
                    if (bit)
                        output[output.Count - 1] |= (byte) (0x80 >> (bitCount % 8));
                    bitCount++;
                };

            foreach (byte value in data)
                tree.Encode(value, write);
            tree.Encode(EndOfStream, write);
            return output.ToArray();
        }

        public static byte[] Decompress(byte[] data)
        {
            Tree tree = new Tree();
            List<byte> output = new List<byte>();
            int bitIndex = 0;
            Func<bool> read = delegate
                {
                    if (bitIndex >= data.Length * 8)
                        throw new InvalidDataException("The compressed data ends before its end-of-stream mark.");
                    bool bit = (data[bitIndex / 8] & (0x80 >> (bitIndex % 8))) != 0;
                    bitIndex++;
                    return bit;
                };

            for (int symbol = tree.Decode(read); symbol != EndOfStream; symbol = tree.Decode(read))
                output.Add((byte) symbol);
            return output.ToArray();
        }

        private class Node
        {
            public AdaptiveHuffmanTreeNodeType Type;
            public int Symbol;
            public long Weight;
            public Node Parent;
            public Node Left;
            public Node Right;
        }

        /// <summary>
        /// The tree with its nodes listed by number, highest (the root) first, so that weights
        /// never grow along the list.
        /// </summary>
        private class Tree
        {
            private readonly List<Node> _order = new List<Node>();
            private readonly Dictionary<int, Node> _leaves = new Dictionary<int, Node>();
            private Node _notYetTransmitted;

            public Tree()
            {
                _notYetTransmitted = new Node { Type = AdaptiveHuffmanTreeNodeType.NYT };
                _order.Add(_notYetTransmitted);
            }

            public void Encode(int symbol, Action<bool> write)
            {
                Node leaf;
                if (_leaves.TryGetValue(symbol, out leaf))
                {
                    WriteCode(leaf, write);
                }
                else
                {
                    WriteCode(_notYetTransmitted, write);
                    for (int bit = SymbolBits - 1; bit >= 0; bit--)
                        write(((symbol >> bit) & 1) != 0);
                }
                Update(symbol);
            }

            public int Decode(Func<bool> read)
            {
                Node node = _order[0];
                while (node.Type == AdaptiveHuffmanTreeNodeType.Internal)
                    node = read() ? node.Right : node.Left;

                int symbol = node.Symbol;
                if (node.Type == AdaptiveHuffmanTreeNodeType.NYT)
                {
                    symbol = 0;
                    for (int bit = 0; bit < SymbolBits; bit++)
                        symbol = (symbol << 1) | (read() ? 1 : 0);
                }
                Update(symbol);
                return symbol;
            }

            private static void WriteCode(Node node, Action<bool> write)
            {
                List<bool> bits = new List<bool>();
                for (; node.Parent != null; node = node.Parent)
                    bits.Add(node.Parent.Right == node);
                for (int i = bits.Count - 1; i >= 0; i--)
                    write(bits[i]);
            }

            /// <summary>
            /// Counts the symbol: a new symbol splits the NYT node into a new NYT node and the
            /// symbol's leaf; then, from the leaf up, each node changes place with the highest-
            /// numbered node of its weight (unless that is its parent) before its weight grows.
            /// </summary>
            private void Update(int symbol)
            {
                Node node;
                if (!_leaves.TryGetValue(symbol, out node))
                {
                    Node parent = _notYetTransmitted;
                    node = new Node
                        {
                            Type = symbol == EndOfStream ? AdaptiveHuffmanTreeNodeType.EndOfStream : AdaptiveHuffmanTreeNodeType.Value,
                            Symbol = symbol,
                            Parent = parent
                        };
                    _notYetTransmitted = new Node { Type = AdaptiveHuffmanTreeNodeType.NYT, Parent = parent };
                    parent.Type = AdaptiveHuffmanTreeNodeType.Internal;
                    parent.Right = node;
                    parent.Left = _notYetTransmitted;
                    _order.Add(node);
                    _order.Add(_notYetTransmitted);
                    _leaves[symbol] = node;
                }

                for (; node != null; node = node.Parent)
                {
                    Node leader = _order.Find(candidate => candidate.Weight == node.Weight);
                    if (leader != node && leader != node.Parent)
                        Swap(node, leader);
                    node.Weight++;
                }
            }

            private void Swap(Node first, Node second)
            {
                int firstIndex = _order.IndexOf(first);
                int secondIndex = _order.IndexOf(second);
                _order[firstIndex] = second;
                _order[secondIndex] = first;

                Node firstParent = first.Parent;
                Node secondParent = second.Parent;
                bool firstIsRight = firstParent.Right == first;
                bool secondIsRight = secondParent.Right == second;
                if (firstIsRight) firstParent.Right = second; else firstParent.Left = second;
                if (secondIsRight) secondParent.Right = first; else secondParent.Left = first;
                first.Parent = secondParent;
                second.Parent = firstParent;
            }
        }
    }
}
