using System;

namespace RenvoRix
{
    /// <summary>
    /// Common device information that the page keeps from the RPC service's replies.
    /// </summary>
    public class CDevInfo
    {
        /// <summary>
        /// The requests that the page queues and the service calls that answer them. The page
        /// casts each code to UInt32 and matches the replies by it.
        /// </summary>
        public enum ecSynItemCode : uint
        {
            ecWB_IOCTL_START_RPC_SVC = 1,
            ecWB_IOCTL_STOP_RPC_SVC,
            ecWB_IOCTL_GET_COMMON_DATA_PBA,
            ecWB_IOCTL_SET_COMMON_DATA_PBA,
            ecWB_IOCTL_GET_COMMON_DATA_SSO,
            ecWB_IOCTL_SET_COMMON_DATA_SSO,
            ecWB_IOCTL_GET_REC_COUNT,
            ecWB_IOCTL_ERASEREC_ALL,
            ecWB_IOCTL_ERASEREC_BYID
        }

        /// <summary>
        /// One queued device request.
        /// </summary>
        public struct StItemCode
        {
            public ecSynItemCode ecSynItemCode;
            public UInt32 uiParameter;
        }

        public string usUserName;       // Display name of the signed-in user
        public UInt32 uiRecCount;       // Number of enrolled users listed
        public UInt32 uiPBAState;       // Pre-boot authentication, 0 is off
        public UInt32 uiSSOState;       // Single sign-on, 0 is off
    }
}
