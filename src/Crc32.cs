namespace IPDU_Config_Tool
{
    #region Crc32
    public static class Crc32
    {
        /// <summary>
        /// The standard CRC-32 (IEEE 802.3) of the data, as the firmware image stores it.
        /// </summary>
        public static uint Compute(byte[] data)
        {
            return System.IO.Hashing.Crc32.HashToUInt32(data);
        }
    }
    #endregion
}
