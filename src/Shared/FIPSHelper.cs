using System.Security.Cryptography;

namespace ValteMex.Sftp.Shared
{
    public static class FIPSHelper
    {
        /// <summary>True when the system's policy allows only FIPS-certified algorithms.</summary>
        public static bool FIPSRestrictionEnabled => CryptoConfig.AllowOnlyFipsAlgorithms;
    }
}
