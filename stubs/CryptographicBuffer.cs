// Stands in for the Windows Runtime on this machine: Windows.Security.Cryptography.
using System;
using System.Security.Cryptography;

namespace Windows.Security.Cryptography
{
    public static class CryptographicBuffer
    {
        public static uint GenerateRandomNumber()
        {
            byte[] bytes = new byte[4];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                rng.GetBytes(bytes);
            return BitConverter.ToUInt32(bytes, 0);
        }
    }
}
