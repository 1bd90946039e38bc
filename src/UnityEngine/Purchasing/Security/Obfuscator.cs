using System;

namespace UnityEngine.Purchasing.Security
{
    /// <summary>
    /// Hides a secret in generated code, so that it cannot be read from the built game as it is.
    /// </summary>
    internal static class Obfuscator
    {
        private const int k_SliceLength = 20;

        /// <summary>
        /// Returns the data with its 20-byte slices shuffled, order[i] being the slice of data put in
        /// place i, and every byte XORed with key. The caller gives one order slot per slice: one per
        /// 20 bytes plus one for the rest, which may be empty.
        /// </summary>
        public static byte[] Obfuscate(byte[] data, int[] order, out int key)
        {
            var random = new Random();
            for (int i = 0; i < order.Length; i++)
            {
                order[i] = i;
            }
            for (int i = order.Length - 1; i > 0; i--)
            {
                int j = random.Next(i + 1);
                int slice = order[i];
                order[i] = order[j];
                order[j] = slice;
            }
            key = random.Next(1, 256);

            byte[] result = new byte[data.Length];
            int position = 0;
            foreach (int slice in order)
            {
                int start = slice * k_SliceLength;
                int length = Math.Min(k_SliceLength, data.Length - start);
                for (int i = 0; i < length; i++)
                {
                    result[position++] = (byte)(data[start + i] ^ key);
                }
            }
            return result;
        }
    }
}
