using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace RenvoRix
{
    public partial class ServiceViewModel
    {
        // The service's record layout, as this class assumes it (the service's own header is not
        // in this repository): GetEnrolledUsersData hands back recordDataSize bytes at recordData,
        // the records back to back, each a UInt32 identity type (CredentialIdentityTypes)
        // followed by the account's binary SID in a zero-padded 68-byte buffer
        // (SECURITY_MAX_SID_SIZE), the buffer that GetRecordData and DeleteUserRecord copy.
        const int SID_BUFFER_SIZE = 68;
        const int RECORD_SIZE = sizeof(uint) + SID_BUFFER_SIZE;

        /// <summary>
        /// Reads the enrolled records when a client is open; with none, or when the service
        /// fails, the list is empty. uiRetCode gets the service's code.
        /// </summary>
        List<EnrolledUsers> GetEnrolledUsers(ref uint uiRetCode)
        {
            List<EnrolledUsers> enrolledUsers = new List<EnrolledUsers>();
            if (rpcClient == IntPtr.Zero)
                return enrolledUsers;

            recordDataSize = 0;
            recordData = IntPtr.Zero;
            uiRetCode = (uint)GetEnrolledUsersData(rpcClient, ref recordDataSize, ref recordData);
            if (uiRetCode != 0 || recordData == IntPtr.Zero)
                return enrolledUsers;

            byte[] sid = new byte[SID_BUFFER_SIZE];
            for (int offset = 0; offset + RECORD_SIZE <= recordDataSize; offset += RECORD_SIZE)
            {
                Marshal.Copy(IntPtr.Add(recordData, offset + sizeof(uint)), sid, 0, SID_BUFFER_SIZE);
                EnrolledUsers user = new EnrolledUsers();
                user.identityType = (uint)Marshal.ReadInt32(recordData, offset);
                user.UserName = SidToString(sid);
                enrolledUsers.Add(user);
            }
            return enrolledUsers;
        }

        /// <summary>
        /// The string form of a binary SID: "S-", the revision, the 48-bit big-endian identifier
        /// authority, then each 32-bit little-endian sub-authority, as ConvertStringSidToSid reads it.
        /// </summary>
        static string SidToString(byte[] sid)
        {
            long authority = 0;
            for (int i = 2; i < 8; i++)
                authority = (authority << 8) | sid[i];

            StringBuilder text = new StringBuilder("S-").Append(sid[0]).Append('-').Append(authority);
            for (int i = 0; i < sid[1] && 12 + 4 * i <= sid.Length; i++)
                text.Append('-').Append(BitConverter.ToUInt32(sid, 8 + 4 * i));
            return text.ToString();
        }
    }
}
