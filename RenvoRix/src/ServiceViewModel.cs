/*
 * A single shared view model that drives a native RPC client from SynRpcClient.dll. Through it the
 * app reads and writes the PBA and SSO values, lists enrolled users, and erases or deletes their
 * records. Most operations run inside Task.Run, call native code only while the shared rpcClient
 * handle is open, and report through OnIoctlCallback with the caller's item code, the native
 * status and a result value. Button, slider and message setters raise PropertyChanged through the
 * dispatcher captured at construction. GetRecordData fills SidNameMap, which DeleteUserRecord
 * needs, so users must be listed before one can be deleted.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using Windows.ApplicationModel;
using Windows.Storage;
using Windows.UI.Core;
using Windows.UI.Popups;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Data;

namespace RenvoRix
{
    [Windows.UI.Xaml.Data.Bindable]
    public partial class ServiceViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Receives the account type that LookupAccountSid writes through peUse; GetRecordData only
        /// stores it in a local.
        /// </summary>
        public enum SID_NAME_USE
        {
            SidTypeUser,
            SidTypeGroup,
            SidTypeDomain,
            SidTypeAlias,
            SidTypeWellKnownGroup,
            SidTypeDeletedAccount,
            SidTypeInvalid,
            SidTypeUnknown,
            SidTypeComputer,
            SidTypeLabel,
            SidTypeLogonSession
        }

        /// <summary>
        /// The SynRpcClient entry points return Int64 status codes that this class treats as
        /// success only when zero. Callers cast them to uint, which keeps only the low 32 bits.
        /// </summary>
        [DllImport("SynRpcClient.dll", EntryPoint = "RpcClientInitialize")]
        private static extern Int64 RpcClientInitialize(out IntPtr rpcClient);

        [DllImport("SynRpcClient.dll", EntryPoint = "RpcClientClose")]
        private static extern Int64 RpcClientClose(IntPtr rpcClient);

        [DllImport("SynRpcClient.dll", EntryPoint = "GetPBAValue")]
        private static extern Int64 GetPBAValue(IntPtr RpcClientHandle, ref uint value);

        [DllImport("SynRpcClient.dll", EntryPoint = "SetPBAValue")]
        private static extern Int64 SetPBAValue(IntPtr RpcClientHandle, uint value);

        [DllImport("SynRpcClient.dll", EntryPoint = "GetSSOValue")]
        private static extern Int64 GetSSOValue(IntPtr RpcClientHandle, ref uint value);

        [DllImport("SynRpcClient.dll", EntryPoint = "SetSSOValue")]
        private static extern Int64 SetSSOValue(IntPtr RpcClientHandle, uint value);

        [DllImport("SynRpcClient.dll", EntryPoint = "GetEnrolledUsersData")]
        private static extern Int64 GetEnrolledUsersData(IntPtr RpcClientHandle, ref uint size, ref IntPtr data);

        [DllImport("SynRpcClient.dll", EntryPoint = "EraseAllRecords")]
        private static extern Int64 EraseAllRecords(IntPtr RpcClientHandle);

        /// <summary>
        /// Takes the binary SID and a byte size. The instance method of the same name passes its
        /// whole SID_BUFFER_SIZE buffer, not the SID's own length.
        /// </summary>
        [DllImport("SynRpcClient.dll", EntryPoint = "DeleteUserRecord")]
        private static extern Int64 DeleteUserRecord(IntPtr RpcClientHandle, byte[] Sid, UInt32 Size);

        /// <summary>
        /// Fills a FILETIME with the current UTC time as 100-nanosecond intervals since 1601, split
        /// into two 32-bit halves.
        /// </summary>
        [DllImport("api-ms-win-core-sysinfo-l1-2-1.dll")]
        private static extern void GetSystemTimeAsFileTime(ref System.Runtime.InteropServices.ComTypes.FILETIME lpSystemTimeAsFileTime);

        /// <summary>
        /// When a buffer is too small, this returns false and writes the required lengths back into
        /// cchName and cchReferencedDomainName; GetRecordData relies on that for its retry.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LookupAccountSid(
        string lpSystemName,
        [MarshalAs(UnmanagedType.LPArray)] byte[] Sid,
        StringBuilder lpName,
        ref uint cchName,
        StringBuilder ReferencedDomainName,
        ref uint cchReferencedDomainName,
        out SID_NAME_USE peUse);

        /// <summary>
        /// Maps each "domain\name" row label to the string SID it was resolved from. GetRecordData
        /// rebuilds it on every listing and DeleteUserRecord reads it.
        /// </summary>
        private IDictionary<string, string> SidNameMap = new Dictionary<string, string>();

        /// <summary>
        /// dwItemCode echoes the request's code, uiRetCode is the native status (0 when no call was
        /// made), and uiValue carries the operation's result.
        /// </summary>
        public delegate void ServiceEventHandler(uint dwItemCode, uint
            uiRetCode, uint uiValue);

        /// <summary>
        /// Invoked with no null check from every operation, so a handler must be attached before
        /// any of them runs, or the invocation throws inside the task.
        /// </summary>
        public event ServiceEventHandler OnIoctlCallback;

        /// <summary>
        /// True from a successful StartActivities until StopActivities or an error. It is volatile
        /// because task threads write it and the suspend handler reads it.
        /// </summary>
        volatile bool actvOn;
        /// <summary>
        /// Records that suspension stopped running activity, so that ResumeApp knows to restart it.
        /// </summary>
        volatile bool actvOnWhileSuspension;
        /// <summary>
        /// Captured from the constructing thread's CoreWindow; property notifications are
        /// marshalled through it to that UI thread.
        /// </summary>
        CoreDispatcher dispatcher;


        public static ServiceViewModel Current
        {
            get; private set;
        }

        /// <summary>
        /// Runs on first use of the type. Since the instance constructor reads
        /// CoreWindow.GetForCurrentThread, that first use has to happen on a thread that owns a
        /// window.
        /// </summary>
        static ServiceViewModel()
        {
            ServiceViewModel.Current = new ServiceViewModel();


            // Subscribed once for the singleton's lifetime, which pairs every suspend with the
            // matching resume logic below.
            Application.Current.Suspending += Current.SuspendApp;
            Application.Current.Resuming += Current.ResumeApp;
        }


        /// <summary>
        /// Last rate passed to a successful StartActivities, 100 by default; ResumeApp restarts
        /// with it.
        /// </summary>
        int samplePeriod;
        async void ResumeApp(object sender, object e)
        {

            // Restarts only if suspension stopped activity, then clears the flag so a later resume
            // without activity does nothing.
            if (actvOnWhileSuspension == true)
                await StartActivities(samplePeriod);
            actvOnWhileSuspension = false;

        }
        async private void SuspendApp(object sender, SuspendingEventArgs e)
        {
            // The deferral holds off suspension until StopActivities has finished, so Complete
            // must be reached on every path.
            SuspendingDeferral deferral = e.SuspendingOperation.GetDeferral();
            if (actvOn == true)
            {
                await StopActivities();
                // Set after StopActivities, because StopActivities itself clears actvOn.
                actvOnWhileSuspension = true;
            }
            deferral.Complete();


        }

        /// <summary>
        /// Holds the start time that StartActivities records.
        /// </summary>
        LARGE_INTEGER lastUpdateTime;

        /// <summary>
        /// IntPtr.Zero means no client is open, and every native call below is skipped in that
        /// state.
        /// </summary>
        IntPtr rpcClient;

        internal string SampleMessage
        {
            set
            {
                sampleMessage = value;
                NotifyPropertyChangedAsync("SampleMessage");
            }
            get
            {
                return sampleMessage;
            }
        }

        uint pbaValue;

        uint ssoValue;

        IntPtr recordData;

        uint recordDataSize;
        /// <summary>
        /// Number of rows GetRecordData wrote into userDetails. DeleteUserRecord lowers it after a
        /// successful delete and EraseAllRecords resets it.
        /// </summary>
        int user_count;
        /// <summary>
        /// Bounds the row scan in DeleteUserRecord, so userDetails must have at least this many
        /// entries there.
        /// </summary>
        public const int NUMBER_OF_USERS = 10;
        string sampleMessage;
        bool startButtonEnabled;
        bool stopButtonEnabled;
        bool sliderEnabled;

        internal bool StartButtonEnabled
        {
            set
            {
                startButtonEnabled = value;
                NotifyPropertyChangedAsync("StartButtonEnabled");
            }
            get
            {
                return startButtonEnabled;
            }
        }
        internal bool StopButtonEnabled
        {
            set
            {
                stopButtonEnabled = value;
                NotifyPropertyChangedAsync("StopButtonEnabled");
            }
            get
            {
                return stopButtonEnabled;
            }
        }

        internal bool SliderEnabled
        {
            set
            {
                sliderEnabled = value;
                NotifyPropertyChangedAsync("SliderEnabled");
            }
            get
            {
                return sliderEnabled;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Starts with Start enabled, Stop disabled, no open client and activity off.
        /// </summary>
        private ServiceViewModel()
        {
            samplePeriod = 100;
            this.startButtonEnabled = true;
            this.stopButtonEnabled = false;
            this.sliderEnabled = true;

            actvOn = false;
            actvOnWhileSuspension = false;


            rpcClient = IntPtr.Zero;

            dispatcher = CoreWindow.GetForCurrentThread().Dispatcher;
        }


        /// <summary>
        /// Opens a new RPC client and records the start time from the system FILETIME, split into
        /// its 32-bit halves. Any existing handle is closed first. If initialization fails,
        /// NotifyIfAnyError restores the buttons and activity stays off.
        /// </summary>
        internal async Task StartActivities(int sampleRate)
        {
            await Task.Run(() =>
            {
                // Closing first means a restart does not leave the previous native client open.
                if (rpcClient != IntPtr.Zero)
                    RpcClientClose(rpcClient);
                this.rpcClient = IntPtr.Zero;
                this.SampleMessage = "";
                this.StartButtonEnabled = false;
                this.StopButtonEnabled = true;


                if (NotifyIfAnyError(RpcClientInitialize(out rpcClient)))
                    return;
                actvOn = true;
                // Stored only after initialization succeeded, so ResumeApp reuses the last rate
                // that actually started.
                this.samplePeriod = sampleRate;


                System.Runtime.InteropServices.ComTypes.FILETIME sampleTimeAsFiletime = new System.Runtime.InteropServices.ComTypes.FILETIME();
                GetSystemTimeAsFileTime(ref sampleTimeAsFiletime);
                lastUpdateTime = new LARGE_INTEGER();
                lastUpdateTime.LowPart = sampleTimeAsFiletime.dwLowDateTime;
                lastUpdateTime.HighPart = sampleTimeAsFiletime.dwHighDateTime;
            });
        }

        /// <summary>
        /// Opens a client only if none is open. If one already is, the callback reports (code, 0,
        /// 0). Unlike StartActivities it leaves actvOn unchanged, and it always returns true, with
        /// failures reported only through the callback.
        /// </summary>
        internal async Task<bool> StartRPCService(UInt32 dwItemCode)
        {
            await Task.Run(() =>
            {
                uint uiRetCode = 0;
                if (rpcClient == IntPtr.Zero)
                {
                    this.SampleMessage = "";
                    this.StartButtonEnabled = false;
                    this.StopButtonEnabled = true;

                    // Only this path can make uiRetCode nonzero; a failed open is reported but the
                    // buttons are not restored.
                    uiRetCode = (uint)RpcClientInitialize(out rpcClient);
                }

                OnIoctlCallback(dwItemCode, uiRetCode, 0u);
            });
            return true;
        }




        /// <summary>
        /// Closes and clears the handle if one is open. The callback reports status 0 whether or
        /// not anything was closed.
        /// </summary>
        internal async Task<bool> StopRPCService(uint dwItemCode)
        {
            await Task.Run(() =>
            {
                if (rpcClient != IntPtr.Zero)
                {
                    RpcClientClose(rpcClient);
                    rpcClient = IntPtr.Zero;
                }

                OnIoctlCallback(dwItemCode, 0u, 0u);
            });
            return true;
        }

        /// <summary>
        /// pbaValue is reset first, so with no open client the callback reports (code, 0, 0) rather
        /// than a stale value.
        /// </summary>
        internal async Task<bool> QueryPBAState(uint dwItemCode)
        {
            await Task.Run(() =>
            {
                uint uiRetCode = 0;
                pbaValue = 0;
                if (rpcClient != IntPtr.Zero)
                {
                    uiRetCode = (uint)GetPBAValue(rpcClient, ref pbaValue);
                } 
                OnIoctlCallback(dwItemCode, uiRetCode, pbaValue);
            });
            return true;
        }

        /// <summary>
        /// The new value is stored only while a client is open. With no client, SetPBAState(c, 0)
        /// after an earlier value of 1 reports (c, 0, 1): the old value with status 0.
        /// </summary>
        internal async Task<bool> SetPBAState(uint dwItemCode, uint value)
        {
            await Task.Run(() =>
            {
                uint uiRetCode = 0;
                if (rpcClient != IntPtr.Zero)
                {
                    pbaValue = value;
                    uiRetCode = (uint)SetPBAValue(rpcClient, pbaValue);
                }
                OnIoctlCallback(dwItemCode, uiRetCode, pbaValue);
            });
            return true;
        }

        /// <summary>
        /// Same pattern as QueryPBAState: ssoValue is cleared first, so no client yields a reported
        /// value of 0.
        /// </summary>
        internal async Task<bool> QuerySSOState(uint dwItemCode)
        {
            await Task.Run(() =>
            {
                uint uiRetCode = 0;
                ssoValue = 0;
                if (rpcClient != IntPtr.Zero)
                {
                    uiRetCode = (uint)GetSSOValue(rpcClient, ref ssoValue);
                }
                OnIoctlCallback(dwItemCode, uiRetCode, ssoValue);
            });
            return true;
        }

        /// <summary>
        /// Same pattern as SetPBAState: with no client the previous ssoValue is reported unchanged.
        /// </summary>
        internal async Task<bool> SetSSOState(uint dwItemCode, uint value)
        {
            await Task.Run(() =>
            {
                uint uiRetCode = 0;
                if (rpcClient != IntPtr.Zero)
                {
                    ssoValue = value;
                    uiRetCode = (uint)SetSSOValue(rpcClient, ssoValue);
                }
                OnIoctlCallback(dwItemCode, uiRetCode, ssoValue);
            });
            return true;
        }




    
    /// <summary>
    /// Fills userDetails with one "name&lt;TAB&gt;count" line per enrolled user and sets
    /// user_count. It returns the service's code from GetEnrolledUsers.
    /// </summary>
    uint GetRecordData(string[] userDetails)
        {
            uint uiRetCode = 0;
            List<EnrolledUsers> enrolledUsers = new List<EnrolledUsers>();

            StringBuilder UserName = new StringBuilder();
            // Both lookup buffers start at the StringBuilder default capacity; longer names are
            // handled by the resize-and-retry path below.
            uint cbUserName = (uint)UserName.Capacity;
            StringBuilder DomainName = new StringBuilder();
            uint cbDomainName = (uint)DomainName.Capacity;
            SID_NAME_USE peUse;
            IntPtr sid = new IntPtr(0);
            byte[] sidByteArray = new byte[SID_BUFFER_SIZE];

            string domainName = string.Empty;
            string userName = string.Empty;


            //retrieve the contents of the records
            enrolledUsers = GetEnrolledUsers(ref uiRetCode);
            // Cleared even when the listing comes back empty, so a later delete cannot act on a
            // map from an earlier listing.
            SidNameMap.Clear();
            user_count = 0;
            if (enrolledUsers.Count > 0)
            {
                //resolve existing accounts
                if (enrolledUsers[0].identityType == ((uint)CredentialIdentityTypes.CredIdentityTypeLocalUser))
                {

                    //userName ---------Single
                    userName = SecureBio.UserName;
                    // The local-user path writes a single row counting every record and leaves
                    // SidNameMap empty, so DeleteUserRecord finds nothing to delete in this case.
                    userDetails[0] = userName + "\t" + enrolledUsers.Count;
                    user_count++;
                }
                 else
                {
                    // Resolve all the sids from their EnrolledUsers
                    var sidCounts = from x in enrolledUsers
                                    group x by x.UserName into sidGroup
                                    select new { key = sidGroup.Key, Count = sidGroup.Count() };

                    //userName ---------Multiple
                    foreach (var item in sidCounts)
                    {

                        try
                        {
                            if (!NativeAPIs.ConvertStringSidToSid(item.key, out sid))
                            {
                                // Turns the Win32 error into an exception so the catch below
                                // handles a bad SID string like a failed lookup.
                                Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
                            }
                            // Copies the SID's own length: 8 bytes of header, then 4 bytes for each
                            // sub-authority, whose count is its second byte. The same buffer is
                            // reused for every user in the loop.
                            Marshal.Copy(sid, sidByteArray, 0, 8 + 4 * Marshal.ReadByte(sid, 1));
                            Marshal.FreeHGlobal(sid);
                            if (!ServiceViewModel.LookupAccountSid(null, sidByteArray, UserName, ref cbUserName, DomainName, ref cbDomainName, out peUse))
                            {
                                //The first call returns the required sizes; resize the StringBuilders and call again.
                                UserName.EnsureCapacity((int)cbUserName); 
                                DomainName.EnsureCapacity((int)cbDomainName);
                                // A failed retry throws, so the catch below clears the names.
                                if (!ServiceViewModel.LookupAccountSid(null, sidByteArray, UserName, ref cbUserName, DomainName, ref cbDomainName, out peUse))
                                {
                                    Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
                                }
                            }

                        }
                        catch
                        {
                            // This entry is overwritten a few lines below by the domain\name line,
                            // because execution carries on after the catch block. The names are
                            // cleared so that line shows "Unknown", not the previous user's name.
                            userDetails[user_count] = "Unknown";
                            UserName.Clear();
                            DomainName.Clear();
                        }


                        // An empty name, as left by the catch, is shown as "Unknown".
                        userName = UserName.ToString();
                        if (string.IsNullOrEmpty(userName))
                        {
                            userName = "Unknown";
                        }

                        domainName = DomainName.ToString();

                        // For example, a SID resolving to PC1\admin with three records gives the
                        // row "PC1\admin\t3". userDetails needs one slot per distinct SID, since
                        // nothing here checks its length.
                        userDetails[user_count] = domainName + "\\" + userName + "\t" + item.Count;
                        // Two SIDs can resolve to the same domain\name, for instance when both fall
                        // back to "Unknown"; the later one then takes the name.
                        SidNameMap[domainName + "\\" + userName] = item.key;
                        user_count++;
                    }

                }
            }
            // Only the status from GetEnrolledUsers is returned; SID conversion and lookup
            // failures never change it.
            return uiRetCode;
        }

        /// <summary>
        /// Runs the listing off the UI thread and reports the number of rows written as the
        /// callback value.
        /// </summary>
        internal async Task GetUserRecords(uint dwItemCode, string[] userDetails)
        {
            //retrieve the contents of the records
            await Task.Run(() => {
                uint uiRetCode = GetRecordData(userDetails);

                OnIoctlCallback(dwItemCode, uiRetCode, (uint)user_count);


            });
        }
        /// <summary>
        /// This method shares its name with the native import; the call inside resolves to the
        /// import because rpcClient is an IntPtr. user_count is reset even when no client is open
        /// or the erase fails.
        /// </summary>
        internal async Task EraseAllRecords(uint dwItemCode)
        {
          
       
                await Task.Run(() =>
                {
                    uint uiRetCode = 0;
                    if (rpcClient != IntPtr.Zero)
                    {
                        uiRetCode = (uint)EraseAllRecords(rpcClient);
                    }
                    user_count = 0;
                    OnIoctlCallback(dwItemCode, uiRetCode, 0u);
                });
             

        }

        /// <summary>
        /// A nonzero code turns activity off and restores Start and disables Stop. For example, an
        /// initialize status of 5 returns true and StartActivities stops early.
        /// </summary>
        public bool NotifyIfAnyError(Int64 errCode)
        {
            if (errCode != 0)
            {

                actvOn = false;
                StartButtonEnabled = true;
                StopButtonEnabled = false;

                return true;

            }
            return false;
        }

        /// <summary>
        /// Clears activity and resets the controls but leaves rpcClient open; the handle stays open
        /// until the next StartActivities or StopRPCService.
        /// </summary>
        internal async Task<bool> StopActivities()
        {
            await Task.Run(() =>
            {
                actvOn = false;
                StopButtonEnabled = false;
                // Both slider notifications are queued to the dispatcher in this order, so
                // bindings see false and then true.
                SliderEnabled = false;
                SliderEnabled = true;
                StartButtonEnabled = true;
            });

            return true;
        }

        /// <summary>
        /// Returns before the UI has seen the change. PropertyChanged is invoked without a null
        /// check when the queued callback runs, so it needs a subscriber by then.
        /// </summary>
        async void NotifyPropertyChangedAsync(string prop)
        {
            if (dispatcher != null)
            {
                await dispatcher.RunAsync(
                        CoreDispatcherPriority.Normal,
                        () =>
                        {
                            PropertyChanged(this, new PropertyChangedEventArgs(prop));
                        });
            }
        }


        /// <summary>
        /// Runs synchronously on the caller's thread, unlike the other operations. Nothing happens
        /// and no callback is raised if UserItem is not in SidNameMap or no client is open. The map
        /// and the rows are not changed; the reported index lets the caller remove the row.
        /// </summary>
        public void DeleteUserRecord(uint dwItemCode, string UserItem, string[] userDetails)
        {
            string userSid;

            IntPtr sid = new IntPtr(0);
            
            byte[] sidByteArray = new byte[SID_BUFFER_SIZE];
            if (SidNameMap.TryGetValue(UserItem, out userSid))
            {

                try
                {
                    if (!NativeAPIs.ConvertStringSidToSid(userSid, out sid))
                    {
                        Marshal.ThrowExceptionForHR(Marshal.GetHRForLastWin32Error());
                    }
                    Marshal.Copy(sid, sidByteArray, 0, 8 + 4 * Marshal.ReadByte(sid, 1));
                    Marshal.FreeHGlobal(sid);
                    uint uiRetCode = 0;
                    if (rpcClient != IntPtr.Zero)
                    {
                        // The buffer is freshly zeroed, so any bytes past the SID's own length are
                        // zero.
                        uiRetCode = (uint)DeleteUserRecord(rpcClient, sidByteArray, SID_BUFFER_SIZE);
                       
                        // Looks for the index of the first row whose name is UserItem. If there is no
                        // match, i ends at NUMBER_OF_USERS, and that value is what gets reported.
                        int i = 0;
                        for (; i < NUMBER_OF_USERS; i++)
                        {
                            if (userDetails[i] != null)
                            {
                                // Matching on the name plus the tab keeps "PC1\a" from matching
                                // "PC1\ab". With rows "PC1\a\t2" and "PC1\b\t1", deleting "PC1\b"
                                // reports index 1.
                                if (userDetails[i].StartsWith(UserItem + "\t"))
                                {
                                    break;
                                }
                            }
                        }
                        // Decremented only when the native delete succeeded.
                        if (uiRetCode == 0)
                            user_count--;


                        OnIoctlCallback(dwItemCode, uiRetCode, (uint)i);
                    }
                }
                catch (Exception ex)
                {
                    // Conversion errors and exceptions from the native delete are reported as
                    // their HRESULT, with value 0.
                    OnIoctlCallback(dwItemCode, (uint)ex.HResult, 0u);
                }

            }
        }

    }
}
