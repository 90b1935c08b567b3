/*
 * Computes a running 8-bit CRC, most significant bit first, starting from zero with no final
 * inversion. reset clears it, and the result reads as a number or as two uppercase hex digits.
 */
namespace VirtualSerialForTellDevices
{
    class Crc8
    {

        private const int poly = 0xD5;

        private int crc = 0;

        public Crc8()
        {
        }

        public void update(byte[] input, int offset, int len)
        {
            for (int i = 0; i < len; i++)
                update(input[offset + i]);
        }

        public void update(byte[] input)
        {
            update(input, 0, input.Length);
        }

        private void update(byte b)
        {
            crc ^= b;
            for (int i = 0; i < 8; ++i)
            {
                if ((crc & 0x80) != 0)
                    crc = (crc << 1) ^ poly;
                else
                    crc <<= 1;
            }
            // Shifts carry bits past bit 7, so masking keeps only the low byte before the next
            // byte is folded in.
            crc &= 0xFF;
        }

        public void update(int b)
        {
            update((byte)b);
        }

        public long getValue()
        {
            return crc & 0xFF;
        }

        public string getValStr()
        {
            return (crc & 0xFF).ToString("X2");
        }

        public void reset()
        {
            crc = 0;
        }
    }
}
