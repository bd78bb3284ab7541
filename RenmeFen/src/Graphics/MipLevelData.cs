/*
 * Plain holder pairing a mip level's byte data with its block pitch and block height.
 */
namespace RenmeFen.Graphics
{
    class MipLevelData
    {
        public int blockPitch, blockHeight;
        public byte[] data;

        public MipLevelData(int blockPitch, int blockHeight, byte[] data)
        {
            this.blockPitch = blockPitch;
            this.blockHeight = blockHeight;
            this.data = data;
        }
    }
}
