using System.Text;

namespace ManagedCPPDLL
{
    // The 64-bit MurmurHash (MurmurHash64A, seed 0) of a string's UTF-16 bytes, that HashGenerator keys paths with.
    public class MurWrapper
    {
        private const ulong m = 0xc6a4a7935bd1e995UL;
        private const int r = 47;

        public ulong CalculateMurmurHash(string input)
        {
            return Hash(Encoding.Unicode.GetBytes(input));
        }

        // isLower: hash the lower-case form of the input.
        public ulong CalculateMurmurHash(string input, bool isLower)
        {
            return CalculateMurmurHash(isLower ? input.ToLowerInvariant() : input);
        }

        private static ulong Hash(byte[] data)
        {
            int length = data.Length;
            ulong h = (ulong)length * m;
            int blocks = length / 8;
            for (int i = 0; i < blocks; i++)
            {
                ulong k = System.BitConverter.ToUInt64(data, i * 8);
                k *= m;
                k ^= k >> r;
                k *= m;
                h ^= k;
                h *= m;
            }
            int tail = blocks * 8;
            switch (length & 7)
            {
                case 7: h ^= (ulong)data[tail + 6] << 48; goto case 6;
                case 6: h ^= (ulong)data[tail + 5] << 40; goto case 5;
                case 5: h ^= (ulong)data[tail + 4] << 32; goto case 4;
                case 4: h ^= (ulong)data[tail + 3] << 24; goto case 3;
                case 3: h ^= (ulong)data[tail + 2] << 16; goto case 2;
                case 2: h ^= (ulong)data[tail + 1] << 8; goto case 1;
                case 1: h ^= data[tail]; h *= m; break;
            }
            h ^= h >> r;
            h *= m;
            h ^= h >> r;
            return h;
        }
    }
}
