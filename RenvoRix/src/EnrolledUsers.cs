using System.Runtime.InteropServices;

namespace RenvoRix
{
    public enum CredentialIdentityTypes : uint
    {
        CredIdentityTypeLocalUser = 1
    }

    /// <summary>
    /// One enrolled record of the fingerprint service.
    /// </summary>
    public class EnrolledUsers
    {
        public uint identityType;   // A CredentialIdentityTypes value
        public string UserName;     // The account's SID in string form, "S-1-5-21-..."
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct LARGE_INTEGER
    {
        public int LowPart;
        public int HighPart;
    }
}
