using System;
namespace unitChanels
{
    /// <summary>
    /// Работает очень примитивно.
    /// </summary>
    public class TAverager
    {
        /// <summary>
        /// Removes from each channel the running mean of its last Size samples, in place. The
        /// history starts zeroed, but the sum is always divided by the full Size.
        /// </summary>
        int ChannelsCount;
        int Size;
        int Pos;
        Int16[][] Buffer;
        Int32[] AverageSums;

        public TAverager(int pChannelsCount,int pSize)
        {
            ChannelsCount=pChannelsCount;
            Size = pSize;
            Buffer = new Int16[ChannelsCount][];
            for (int C = 0; C < ChannelsCount; C++)
            {
                Buffer[C] = new Int16[Size];
            }
            AverageSums = new int[ChannelsCount];
            Pos = 0;
        }
        public void ProcessSamplesBuffer(byte[] BA)
        {
            // BA holds little-endian Int16 values, channels interleaved per sample. Trailing bytes
            // short of a full sample are left unchanged.
            int Sample_Count = (BA.Length >> 1) / ChannelsCount;
            for (int j = 0; j < Sample_Count; j++)
            {
                for (int CH = 0; CH < ChannelsCount; CH++)
                {
                    int i = (j * ChannelsCount + CH) << 1;
                    Int16 S = (Int16)(BA[i] | (BA[i + 1] << 8));
                    AverageSums[CH] -= Buffer[CH][Pos];
                    AverageSums[CH] += S;
                    Buffer[CH][Pos] = S;

                    // Integer division truncates the mean toward zero.
                    S -= (Int16)(AverageSums[CH] / Size);
                    BA[i] = (byte)(S & 0xFF);
                    BA[i + 1] = (byte)((S >> 8) & 0xFF);
                }
                Pos++;
                if (Pos >= Size)
                {
                    Pos = 0;
                }
            }
        }
    }
}
