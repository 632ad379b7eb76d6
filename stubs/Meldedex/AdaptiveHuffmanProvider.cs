// Stand-in for the adaptive-Huffman compressor of the Meldedex library (not served by any
// registry), written from its callers: Compress and Decompress of byte arrays. Coder and decoder
// keep the same model: before each symbol a Huffman code is built from the counts of the symbols
// seen so far (every count starts at 1), and the symbol's count goes up after it is coded. An
// end-of-stream symbol closes the data.
using System;
using System.Collections.Generic;
using System.IO;

namespace Meldedex.Compression
{
    public static class AdaptiveHuffmanProvider
    {
        private const int EndOfStream = 256;
        private const int SymbolCount = 257;

        public static byte[] Compress(byte[] data)
        {
            Model model = new Model();
            List<byte> output = new List<byte>();
            int bitCount = 0;
            foreach (int symbol in Symbols(data))
            {
                foreach (bool bit in model.Code(symbol))
                {
                    if (bitCount % 8 == 0)
                        output.Add(0);
                    if (bit)
                        output[output.Count - 1] |= (byte) (0x80 >> (bitCount % 8));
                    bitCount++;
                }
            }
            return output.ToArray();
        }

        public static byte[] Decompress(byte[] data)
        {
            Model model = new Model();
            List<byte> output = new List<byte>();
            int bitIndex = 0;
            while (true)
            {
                int symbol = model.Decode(delegate
                    {
                        if (bitIndex >= data.Length * 8)
                            throw new InvalidDataException("The compressed data ends before its end-of-stream mark.");
                        bool bit = (data[bitIndex / 8] & (0x80 >> (bitIndex % 8))) != 0;
                        bitIndex++;
                        return bit;
                    });
                if (symbol == EndOfStream)
                    return output.ToArray();
                output.Add((byte) symbol);
            }
        }

        private static IEnumerable<int> Symbols(byte[] data)
        {
            foreach (byte value in data)
                yield return value;
            yield return EndOfStream;
        }

        private class Model
        {
            private readonly long[] _counts = new long[SymbolCount];
            private readonly int[] _left = new int[2 * SymbolCount];
            private readonly int[] _right = new int[2 * SymbolCount];
            private readonly int[] _parent = new int[2 * SymbolCount];
            private int _root;

            public Model()
            {
                for (int symbol = 0; symbol < SymbolCount; symbol++)
                    _counts[symbol] = 1;
            }

            /// <summary>
            /// The bits of the symbol's current code, then the symbol is counted.
            /// </summary>
            public IEnumerable<bool> Code(int symbol)
            {
                Build();
                List<bool> bits = new List<bool>();
                for (int node = symbol; node != _root; node = _parent[node])
                    bits.Add(_right[_parent[node]] == node);
                bits.Reverse();
                _counts[symbol]++;
                return bits;
            }

            public int Decode(Func<bool> nextBit)
            {
                Build();
                int node = _root;
                while (node >= SymbolCount)
                    node = nextBit() ? _right[node] : _left[node];
                _counts[node]++;
                return node;
            }

            /// <summary>
            /// Builds the Huffman tree of the current counts: leaves 0..256, inner nodes from 257.
            /// Ties go to the lower symbol and to leaves before inner nodes, so both sides build
            /// the same tree.
            /// </summary>
            private void Build()
            {
                int[] leaves = new int[SymbolCount];
                for (int symbol = 0; symbol < SymbolCount; symbol++)
                    leaves[symbol] = symbol;
                Array.Sort(leaves, (a, b) => _counts[a] != _counts[b] ? _counts[a].CompareTo(_counts[b]) : a.CompareTo(b));

                long[] weights = new long[2 * SymbolCount];
                Array.Copy(_counts, weights, SymbolCount);
                int nextLeaf = 0, nextInner = SymbolCount, newNode = SymbolCount;
                Func<int> takeSmallest = delegate
                    {
                        bool takeLeaf = nextLeaf < SymbolCount && (nextInner == newNode || weights[leaves[nextLeaf]] <= weights[nextInner]);
                        return takeLeaf ? leaves[nextLeaf++] : nextInner++;
                    };

                while (newNode < 2 * SymbolCount - 1)
                {
                    int left = takeSmallest();
                    int right = takeSmallest();
                    _left[newNode] = left;
                    _right[newNode] = right;
                    _parent[left] = newNode;
                    _parent[right] = newNode;
                    weights[newNode] = weights[left] + weights[right];
                    newNode++;
                }
                _root = newNode - 1;
            }
        }
    }
}
