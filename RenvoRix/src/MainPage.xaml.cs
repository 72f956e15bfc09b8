using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using Windows.ApplicationModel;
using Windows.ApplicationModel.AppService;
using Windows.ApplicationModel.Resources;
using Windows.Foundation.Collections;
using Windows.Foundation.Metadata;
using Windows.Security.Cryptography;
using Windows.Storage;
using Windows.System;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Navigation;

namespace RenvoRix
{
    //****************
    // User-related data structures and communication across processes with the UWP Full Trust Helper
    //****************
    public sealed partial class MainPage : Page
    {
        public static MainPage Current = null;  // Page's singleton
        public ServiceViewModel ViewModel = null; // device InfoViewModel
        /// <summary>
        /// This bounds userDetails and every loop over it.
        /// </summary>
        public const int NUMBER_OF_USERS = 10;                 // This is the maximum allowed number of users who can use fingerprint bundles

        public static readonly Guid m_gdSynSignature = new Guid("a7300204-6e1a-411d-826a-3bfab3dab3d7"); // Operation code signature
        private uint m_uiUWPUIKey;                // Key for verifying how the UWP Helper communicates
        private uint m_uiUWPHelperKey;            // Key for verifying how the helper communicates
        public uint m_uiMutualKey;                // Mutual key for validating users signatures

        private CDevInfo m_devinfo = null;          // Common device information controlled by RPC Service is from Helper process   

        private Queue<CDevInfo.StItemCode> m_devRequests = null; // Device item code requests
        private UWPCOM_INITIAL m_UWPCOMInitialMask = UWPCOM_INITIAL.uiNoneInitial;
        /// <summary>
        /// This is a single-slot semaphore created in the constructor. It guards the request queue
        /// and the start of each request against callbacks that arrive on other threads.
        /// </summary>
        private static SemaphoreSlim semaphoreSlim = null;  // Event update handler may be called by another thread; must use this Semaphore, must before all

        private object thisLock = new Object();         // Use this object as the item of lock access to brief data
        private object ListViewLock = new Object();     // Add user item criticle section," List1UserFP" ListView
        /// <summary>
        /// Each non-null entry holds a user name, a tab, and the fingerprint count, for example
        /// "PC\\ann\t2". A null entry is an empty slot.
        /// </summary>
        private String[] userDetails = new String[NUMBER_OF_USERS]; // User item details array including user name and fingerprints number, with UWPHelper & Service
        private UserInfo SelectedUserItem;              // Currently selected user item in the ListView
        private int m_isAdmin;                          // Admin state reported by the helper

        // Function used to launch the full-trust helper process.
        async private void LaunchSybeMex()
        {
            // The full-trust launcher is only called where the contract exists. Otherwise no
            // helper is started.
            if (ApiInformation.IsApiContractPresent("Windows.ApplicationModel.FullTrustAppContract", 1, 0))
            {
                // Launch the full-trusted helper process.
                await Windows.ApplicationModel.FullTrustProcessLauncher.LaunchFullTrustProcessForCurrentAppAsync();
            }
         }

        public enum UWPCOM_INITIAL
        {
            uiNoneInitial = 0x00,
            uiSETVersion = 0x01,
            uiSelectDeviceDefault = 0x02
        }

        public MainPage()
        {
            // The helper is launched first, so it has time to come up before the handshake and
            // requests use the connection.
            this.LaunchSybeMex();

            this.m_UWPCOMInitialMask = UWPCOM_INITIAL.uiNoneInitial;
            MainPage.Current = this;
            semaphoreSlim = new SemaphoreSlim(1, 1);

            this.ViewModel = ServiceViewModel.Current;
            this.ViewModel.PropertyChanged += ViewModel_PropertyChanged;
            
            this.InitializeComponent();

            //  Init the RPC service, COM  and other device information
            this.InitDevice();

            Window.Current.Activate();

            // Listen for changes in the Window to do cool things
            Window.Current.Activated += Current_Activated;

            // Delete All starts hidden.
            this.ButtonDeleteAllFP.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// responsible for handling the ViewModel's PropertyChanged event, called when property changed
        /// - trigger by Singleton ServiceViewModel class
        /// </summary>
        private void ViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// This sends a fresh random UI key with the signature and keeps the helper's key from the
        /// reply. It returns false and leaves the keys unchanged when there is no connection, the
        /// send fails, or the signature differs.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> HandShakeToHelper()
        {
            bool bIsResult = false;

            //  create connection around background process communications, and get connection with services provided in helper process
            //  1. initial a pair of values with unique keys
            m_uiUWPUIKey = CryptographicBuffer.GenerateRandomNumber();
            if (App.Connection != null)
            {
                ValueSet inputs = new ValueSet();

                ValueSet initKeyRequest = new ValueSet();
                initKeyRequest.Add("signature", MainPage.m_gdSynSignature);
                initKeyRequest.Add("Key", m_uiUWPUIKey);

                inputs.Add("HandShakeInit", initKeyRequest);

                AppServiceResponse response = await App.Connection.SendMessageAsync(inputs);
                if (response.Status == AppServiceResponseStatus.Success)
                {
                    object value;
                    response.Message.TryGetValue("response", out value);
                    // The helper's reply must carry a bool under "response". The cast assumes that
                    // entry is present.
                    bool bExecuteRequest = (bool)value;

                    if (bExecuteRequest)
                    {
                        // Use that type to cast it to the type we were expecting.
                        bool bSuccess = response.Message.TryGetValue("HandShakeInit", out value);
                        ValueSet keyValueFromHelper = (ValueSet)value;

                        // If the retrieved item is not null and the signatures match
                        if (bSuccess && ((Guid)keyValueFromHelper["signature"] == MainPage.m_gdSynSignature))
                        {
                            m_uiUWPHelperKey = ((UInt32)keyValueFromHelper["Key"]);
                            // The mutual key is the XOR of the two random keys, so neither side's
                            // key is sent again in later messages. For example, helper key
                            // 0x0000000F and UI key 0x000000F0 give 0x000000FF. If both sides pick
                            // the same number, the result is 0.
                            m_uiMutualKey = m_uiUWPHelperKey ^ m_uiUWPUIKey;

                            bIsResult = true;
                        }
                    }
                }
            }

            return bIsResult;
        }

        public bool IsHandShakeInitOK()
        {
            // The handshake only counts as done when both the helper key and the mutual key are
            // nonzero. A mutual key of 0 from equal keys therefore reads as not done, and
            // IsAdminFromHelper then returns 2.
            if ((m_uiUWPHelperKey != 0) && (m_uiMutualKey != 0))
                return true;
            else
                return false;
        }

        public async System.Threading.Tasks.Task<int> IsAdminFromHelper()
        {
            // The results are 2 when the exchange or the check fails, 1 when the user is an admin,
            // and 0 otherwise. DeviceToPage relies on exactly these three values.
            int iIsAdmin = 2;  // 2 is failure

            //  create connection around background process communications, and get connection with services provided in helper process
            if (App.Connection != null)
            {
                ValueSet inputs = new ValueSet();
                inputs.Add("IsAdmin", 0);

                ValueSet handshakeRequest = new ValueSet();
                handshakeRequest.Add("signature", MainPage.m_gdSynSignature);
                handshakeRequest.Add("Key", m_uiMutualKey);

                inputs.Add("HandShake", handshakeRequest);

                AppServiceResponse response = await App.Connection.SendMessageAsync(inputs);
                if (response.Status == AppServiceResponseStatus.Success)
                {
                    object value;
                    response.Message.TryGetValue("response", out value);
                    bool bValidPara = (bool)value;

                    // Use that type to cast it to the type we were expecting.
                    if ((response.Message.ContainsKey("HandShake")) && (m_uiMutualKey != 0) && (m_uiUWPHelperKey != 0))
                    {
                        response.Message.TryGetValue("HandShake", out value);
                        ValueSet keyValueFromHelper = (ValueSet)value;

                        // If the retrieved item is not null and the signatures match
                        if (bValidPara && ((Guid)keyValueFromHelper["signature"] == MainPage.m_gdSynSignature) && ((UInt32)keyValueFromHelper["Key"] == m_uiMutualKey)
                            && response.Message.TryGetValue("IsAdmin", out value))
                        {
                            iIsAdmin = (int)value;
                        }
                    }
                }
            }

            return iIsAdmin;
        }

        /// <summary>
        /// responsible for handling the Page's Loaded event,
        /// </summary>
        private void OnPageLoaded(object sender, RoutedEventArgs e)
        {
            //***** called Page's DeviceToPage *****//
            DeviceToPage();
        }
        
        private async System.Threading.Tasks.Task QueryUser()
        {
            var allUsers = await Windows.System.User.FindAllAsync();
            string displayName = "";
            int cNoNameUserIndex = 1;
            foreach (var user in allUsers)
            {
                // After the loop, displayName holds the last user returned, not the first. Users
                // without a display name are numbered User1, User2 and so on in the order they are
                // returned.
                displayName = (string)await user.GetPropertyAsync(KnownUserProperties.DisplayName);

                if (String.IsNullOrEmpty(displayName))
                {
                    displayName = "User" + cNoNameUserIndex; // use default name if none from User domain
                    cNoNameUserIndex++;
                }
            }
            m_devinfo.usUserName = displayName;
        }

        /// <summary>
        /// Initialize all devices
        /// </summary>
        public async System.Threading.Tasks.Task<bool> InitDevice()
        {
            // This takes the one-slot semaphore before building the device info and request queue,
            // so a reload or send cannot read a half-built queue.
            await semaphoreSlim.WaitAsync();
            {
                try
                {
                    m_devinfo = new CDevInfo(); // create CDevInfo item of common device config

                    try
                    {
                        await QueryUser();

                        //  To save RPC service and platform all COM initialization status for the UI widgets operations
                        //  with another device item in synchronous operataions item queue, and matched with the response 
                        //  of operations from Password Vault service
                        CDevInfo.StItemCode[] devItems = {
                            new CDevInfo.StItemCode() { ecSynItemCode = CDevInfo.ecSynItemCode.ecWB_IOCTL_START_RPC_SVC, uiParameter = 0 },
                            new CDevInfo.StItemCode() { ecSynItemCode = CDevInfo.ecSynItemCode.ecWB_IOCTL_GET_COMMON_DATA_PBA, uiParameter = 0 },
                            new CDevInfo.StItemCode() { ecSynItemCode = CDevInfo.ecSynItemCode.ecWB_IOCTL_GET_COMMON_DATA_SSO, uiParameter = 0 },
                            new CDevInfo.StItemCode() { ecSynItemCode = CDevInfo.ecSynItemCode.ecWB_IOCTL_GET_REC_COUNT, uiParameter = 0 }
                        };

                        m_devRequests = new Queue<CDevInfo.StItemCode>();
                        lock (thisLock)
                        {
                            foreach (CDevInfo.StItemCode nextItem in devItems)
                            {
                                this.m_devRequests.Enqueue(nextItem);
                            }
                        }

                        // For reporting the service response
                        ViewModel.OnIoctlCallback -= this.OnServiceCallback;    // remove previous before demands
                        ViewModel.OnIoctlCallback += this.OnServiceCallback;

                    }
                    finally
                    {
                        // The semaphore is released before SendRequests because SendRequests waits
                        // on the same one-slot semaphore.
                        semaphoreSlim.Release();
                    }

                    // Send out the queue for device initialization processing
                    await SendRequests();
                }
                catch (Exception)
                {
                    // The finally above has already released the slot when the throw came from
                    // inside its try.
                    if (semaphoreSlim.CurrentCount == 0)
                        semaphoreSlim.Release();
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Rebuild the device requests and send them out again
        /// </summary>
        private async System.Threading.Tasks.Task<int> ReloadState()
        {
            await semaphoreSlim.WaitAsync();
            {
                // Rebuild the device request if not by the others
                if (m_devRequests != null)
                {
                    // A reload stops and restarts the RPC service before querying again. It is
                    // only queued once InitDevice has created the queue.
                    CDevInfo.StItemCode[] devItems = {
                        new CDevInfo.StItemCode() { ecSynItemCode = CDevInfo.ecSynItemCode.ecWB_IOCTL_STOP_RPC_SVC, uiParameter = 0 },
                        new CDevInfo.StItemCode() { ecSynItemCode = CDevInfo.ecSynItemCode.ecWB_IOCTL_START_RPC_SVC, uiParameter = 0 },
                        new CDevInfo.StItemCode() { ecSynItemCode = CDevInfo.ecSynItemCode.ecWB_IOCTL_GET_COMMON_DATA_PBA, uiParameter = 0 },
                        new CDevInfo.StItemCode() { ecSynItemCode = CDevInfo.ecSynItemCode.ecWB_IOCTL_GET_COMMON_DATA_SSO, uiParameter = 0 },
                        new CDevInfo.StItemCode() { ecSynItemCode = CDevInfo.ecSynItemCode.ecWB_IOCTL_GET_REC_COUNT, uiParameter = 0 }
                    };

                    lock (thisLock)
                    {
                        foreach (CDevInfo.StItemCode nextItem in devItems)
                        {
                            this.m_devRequests.Enqueue(nextItem);
                        }
                    }
                }

                // The semaphore is released before SendRequests, which waits on it too.
                semaphoreSlim.Release();

                //  Report all advanced packet if any
                await SendRequests();
            }

            return 0;
        }

        /// <summary>
        /// This is called by the view model with each request's result. It stores the value, then
        /// sends the next queued request unless the item code was one that is not part of the
        /// queue.
        /// </summary>
        private async void OnServiceCallback(UInt32 dwItemCode, UInt32 uiRetCode, UInt32 uiValue)
        {
            bool bSendNextRequest = true;
            // check success of initialize with Service
            if (dwItemCode == (UInt32)CDevInfo.ecSynItemCode.ecWB_IOCTL_START_RPC_SVC && uiRetCode == 0)
            {
                // ready to WC_RPC
                this.m_UWPCOMInitialMask = UWPCOM_INITIAL.uiSETVersion | UWPCOM_INITIAL.uiSelectDeviceDefault;
            }

            //
            // Update error code 
            //
            if (dwItemCode == (UInt32)CDevInfo.ecSynItemCode.ecWB_IOCTL_GET_REC_COUNT)
            {
                if (uiRetCode == 0)
                    this.SetItemInfo(CDevInfo.ecSynItemCode.ecWB_IOCTL_GET_REC_COUNT, 0, uiValue);
            }
            else if (dwItemCode == (UInt32)CDevInfo.ecSynItemCode.ecWB_IOCTL_ERASEREC_ALL)
            {
                if (uiRetCode == 0)
                {
                    uiValue = 0;
                    this.SetItemInfo(CDevInfo.ecSynItemCode.ecWB_IOCTL_GET_REC_COUNT, 0, uiValue);
                }
            }
            else if (dwItemCode == (UInt32)CDevInfo.ecSynItemCode.ecWB_IOCTL_ERASEREC_BYID)
            {
                if (uiRetCode == 0)
                {
                    lock (this.ListViewLock)
                    {
                        // For erase-by-id, uiValue is the index into userDetails of the removed
                        // entry; NUMBER_OF_USERS means no row held it.
                        if (uiValue < NUMBER_OF_USERS)
                            this.userDetails[uiValue] = null;
                        // The count is only lowered while it is above zero, so the unsigned value
                        // cannot wrap round to its maximum.
                        if (this.m_devinfo.uiRecCount > 0)
                            this.SetItemInfo(CDevInfo.ecSynItemCode.ecWB_IOCTL_GET_REC_COUNT, 0, this.m_devinfo.uiRecCount - 1);
                    }
                }

                // Erase-by-id and the set requests are sent directly rather than dequeued, so they
                // must not pull the next queued request.
                bSendNextRequest = false;  // Don't need update
            }
            else if (dwItemCode == (UInt32)CDevInfo.ecSynItemCode.ecWB_IOCTL_GET_COMMON_DATA_PBA)
            {
                if (uiRetCode == 0)
                {
                    this.SetItemInfo(CDevInfo.ecSynItemCode.ecWB_IOCTL_GET_COMMON_DATA_PBA, 0, uiValue);
                }
                else
                {
                    // A failed PBA query is shown as off rather than keeping an older value.
                    uiValue = 0;
                    this.SetItemInfo(CDevInfo.ecSynItemCode.ecWB_IOCTL_GET_COMMON_DATA_PBA, 0, uiValue);
                }
            }
            else if (dwItemCode == (UInt32)CDevInfo.ecSynItemCode.ecWB_IOCTL_GET_COMMON_DATA_SSO)
            {
                if (uiRetCode == 0)
                {
                    this.SetItemInfo(CDevInfo.ecSynItemCode.ecWB_IOCTL_GET_COMMON_DATA_SSO, 0, uiValue);
                }
                else
                {
                    // A failed SSO query is shown as off in the same way.
                    uiValue = 0;
                    this.SetItemInfo(CDevInfo.ecSynItemCode.ecWB_IOCTL_GET_COMMON_DATA_SSO, 0, uiValue);
                }
            }
            else if (dwItemCode == (UInt32)CDevInfo.ecSynItemCode.ecWB_IOCTL_SET_COMMON_DATA_PBA ||
                     dwItemCode == (UInt32)CDevInfo.ecSynItemCode.ecWB_IOCTL_SET_COMMON_DATA_SSO)
            {
                bSendNextRequest = false;     // Don't need update
            }

            // If not err, then next step
            if (bSendNextRequest)
            {
                await SendRequests();
            }
        }

        public void SetItemInfo(CDevInfo.ecSynItemCode eItemCode, UInt32 uiDeviceId, UInt32 uiValue)
        {
            switch (eItemCode)
            {
                case CDevInfo.ecSynItemCode.ecWB_IOCTL_GET_REC_COUNT:
                    m_devinfo.uiRecCount = uiValue;
                    break;
                case CDevInfo.ecSynItemCode.ecWB_IOCTL_GET_COMMON_DATA_PBA:
                    m_devinfo.uiPBAState = uiValue;
                    break;
                case CDevInfo.ecSynItemCode.ecWB_IOCTL_GET_COMMON_DATA_SSO:
                    m_devinfo.uiSSOState = uiValue;
                    break;
                default:
                    break;
            }
            
        }

        /// <summary>
        /// /// We deleted the InitControls code for simpliying App's main flow logic
        /// </summary>
        private async System.Threading.Tasks.Task<int> InitControls()
        {
            await SendRequests();

            return 0;
        }

        /// <summary>
        /// Each call handles at most one queued request. The reply arrives through
        /// OnServiceCallback, which calls back here for the next one, so the queue drains one
        /// request at a time in order. When the queue is empty, the page is redrawn instead.
        /// </summary>
        private async System.Threading.Tasks.Task<int> SendRequests()
        {
            await semaphoreSlim.WaitAsync();
            {
                try
                {
                    // An empty queue means the whole start or reload sequence has finished, so
                    // this is where the page is filled.
                    if (m_devRequests.Count == 0)
                    {
                        await Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal, () =>
                        {
                            try
                            {
                                this.DeviceToPage();
                            }
                            catch (Exception)
                            {
                            }
                        });

                        semaphoreSlim.Release();
                        return 0;
                    }

                    //  Queue is not empty, please go to each devRequests element
                    if (m_devRequests.Count > 0)
                    {
                        //  new device item  
                        CDevInfo.StItemCode newItem = m_devRequests.Dequeue(); // Here's an device access request

                        switch (newItem.ecSynItemCode)
                        {
                            case CDevInfo.ecSynItemCode.ecWB_IOCTL_STOP_RPC_SVC:
                                await ViewModel.StopRPCService((UInt32)newItem.ecSynItemCode);
                                break;
                            case CDevInfo.ecSynItemCode.ecWB_IOCTL_START_RPC_SVC:
                                await ViewModel.StartRPCService((UInt32)newItem.ecSynItemCode);
                                break;
                            case CDevInfo.ecSynItemCode.ecWB_IOCTL_GET_COMMON_DATA_PBA:
                                await ViewModel.QueryPBAState((UInt32)newItem.ecSynItemCode);
                                break;
                            case CDevInfo.ecSynItemCode.ecWB_IOCTL_GET_COMMON_DATA_SSO:
                                await ViewModel.QuerySSOState((UInt32)newItem.ecSynItemCode);
                                break;
                            case CDevInfo.ecSynItemCode.ecWB_IOCTL_GET_REC_COUNT:
                                await ViewModel.GetUserRecords((UInt32)newItem.ecSynItemCode, userDetails);
                                break;
                            // Item codes that have no service call here are fed straight to the
                            // callback as successes, so the chain moves on to the next request.
                            default:
                                this.OnServiceCallback((UInt32)newItem.ecSynItemCode, 0, 0);
                                break;
                        }
                    }

                    semaphoreSlim.Release();
                }
                catch (Exception)
                {
                    semaphoreSlim.Release();
                }
            }

            return 0;
        }

        /// <summary>
        /// update UI and related widget display
        /// </summary>
        public async void UpdateUI()
        {
            await Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal, () =>
            {
                try
                {
                    this.DeviceToPage();
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// Shows the common device state on the page
        /// </summary>
        private async void DeviceToPage()
        {
            int iIsAdminFlag = await IsAdminFromHelper();
            this.m_isAdmin = iIsAdminFlag;

            // The display name is looked up again if it has not been set yet, because the
            // non-admin filter below compares against it.
            if (m_devinfo.usUserName == null)
                await QueryUser();

            // The list is left as it is when the admin check failed (2).
            if (m_devinfo.uiRecCount > 0 && iIsAdminFlag != 2)
            {
                ObservableCollection<UserInfo> userList = new ObservableCollection<UserInfo>();
                UserInfo userInfo = new UserInfo();

                lock (ListViewLock)
                {
                    userList.Clear();
                    for (int i = 0; i < NUMBER_OF_USERS; i++)
                    {
                        if (userDetails[i] != null)
                        {
                            // Text before the first tab is the name and text after it is the
                            // count, so "PC\\ann\t2" gives "PC\\ann" and "2". An entry without a
                            // tab would make Remove throw.
                            userInfo.UserName = userDetails[i].Remove(userDetails[i].IndexOf("\t"));
                            userInfo.fingerCount = userDetails[i].Substring(userDetails[i].IndexOf("\t") + 1);
                        }

                        if ((userDetails[i] != null) && (!userList.Contains(userInfo)))
                        {
                            // Admins see every enrolled entry. Other users only see entries whose
                            // name after the backslash matches their own display name or
                            // SecureBio.UserName.
                            if (iIsAdminFlag == 1)
                            {
                                UserInfo newUserInfo = new UserInfo();

                                newUserInfo.UserName = userDetails[i].Remove(userDetails[i].IndexOf("\t"));
                                newUserInfo.fingerCount = userDetails[i].Substring(userDetails[i].IndexOf("\t") + 1);
                                userList.Add(newUserInfo);
                            }
                            else
                            {
                                // Text after the first backslash is kept, so "PC\\ann\t2" becomes
                                // "ann\t2". With no backslash, IndexOf gives -1 and the whole
                                // string is kept.
                                string strUserDomain = userDetails[i].Substring(userDetails[i].IndexOf("\\") + 1);

                                if ((strUserDomain.Length > 0) && (m_devinfo.usUserName.Length > 0))
                                {
                                    int index = strUserDomain.IndexOf("\t");

                                    strUserDomain = strUserDomain.Remove(index);

                                    if ((m_devinfo.usUserName == strUserDomain) || (SecureBio.UserName == strUserDomain))
                                    {
                                        UserInfo newUserInfo = new UserInfo();

                                        newUserInfo.UserName = userDetails[i].Remove(userDetails[i].IndexOf("\t"));
                                        newUserInfo.fingerCount = userDetails[i].Substring(userDetails[i].IndexOf("\t") + 1);
                                        userList.Add(newUserInfo);
                                    }
                                }
                            }
                        }
                    }
                    this.List1UserFP.ItemsSource = userList;
                }
            }
            if (m_devinfo.uiRecCount == 0)
            {
                ObservableCollection<UserInfo> userList = new ObservableCollection<UserInfo>();
                userList.Clear();
                lock (ListViewLock)
                {
                    this.List1UserFP.ItemsSource = userList;
                }
            }

            //  Set PBA and SSO state
            this.Option1CheckBox.IsChecked = m_devinfo.uiPBAState != 0;
            this.Option2CheckBox.IsChecked = m_devinfo.uiSSOState != 0;

            // Single sign-on can only be changed while pre-boot authentication is on.
            if (this.Option1CheckBox.IsChecked == false)
                this.Option2CheckBox.IsEnabled = false;

            // Reset delete fingerprint button
            this.Button1DeleteFP.IsEnabled = false;

            // Delete All is shown to admins only, as erasing all records is what deleting the
            // local-user entry does, which a non-admin may not.
            this.ButtonDeleteAllFP.Visibility = (iIsAdminFlag == 1) ? Visibility.Visible : Visibility.Collapsed;

            // Status bar messages
            var resourceLoader = ResourceLoader.GetForCurrentView();
            // "Connected" is shown only once the RPC service has started successfully.
            if (this.m_UWPCOMInitialMask == (UWPCOM_INITIAL.uiSETVersion | UWPCOM_INITIAL.uiSelectDeviceDefault))
                this.StatusBar.Text = resourceLoader.GetString("IDS_DeviceConnected");
            else
                this.StatusBar.Text = resourceLoader.GetString("IDS_DeviceNotFound");
        }


        //
        // Determines the current state as the user locks/unlocks the device
        // Use to force a reload of the state
        //
        private async void Current_Activated(object sender, Windows.UI.Core.WindowActivatedEventArgs e)
        {
            // The page only reloads on activation once initialisation has run and the RPC service
            // has started. Before that, a reload would start a second sequence.
            if ((m_devRequests != null) && (m_UWPCOMInitialMask == (UWPCOM_INITIAL.uiSETVersion | UWPCOM_INITIAL.uiSelectDeviceDefault)))
            {
                Windows.UI.Core.CoreWindowActivationState activateState = e.WindowActivationState;

                switch (activateState)
                {
                    case Windows.UI.Core.CoreWindowActivationState.CodeActivated:
                    case Windows.UI.Core.CoreWindowActivationState.PointerActivated:
                        {
                            // This stores the focus state in local settings so it can be read
                            // outside this page.
                            ApplicationData.Current.LocalSettings.Values["IsWindowInFocus"] = true;

                            lock (ListViewLock)
                            {
                                // Cached entries and the count are cleared before the reload, so
                                // the list cannot show rows from a previous state while new data
                                // arrives.
                                this.m_devinfo.uiRecCount = 0;
                                for (int i = 0; i < NUMBER_OF_USERS; i++)
                                    userDetails[i] = null;
                            }

                            // Reload the fingerprint data base command
                            await Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal, async () =>
                            {
                                // ReloadState is run on the UI thread, because its last request
                                // ends in DeviceToPage touching the controls.
                                await this.ReloadState();
                            });
                        }
                        break;

                    case Windows.UI.Core.CoreWindowActivationState.Deactivated:
                        {
                            ApplicationData.Current.LocalSettings.Values["IsWindowInFocus"] = false;
                        }
                        break;
                }
            }
        }

        /***********************************************************
         * 支援與使用者操作 UI 相關的程式碼   
         * *********************************************************/
        //
        // Handles the check changed events for PBA
        //
        private void Option1_Checked(object sender, RoutedEventArgs e)
        {
            m_devinfo.uiPBAState = 1;
            ViewModel.SetPBAState((UInt32)CDevInfo.ecSynItemCode.ecWB_IOCTL_SET_COMMON_DATA_PBA, m_devinfo.uiPBAState);

            // Turning pre-boot authentication on also allows single sign-on to be changed,
            // matching the rule in DeviceToPage.
            this.Option2CheckBox.IsEnabled = true;
        }
        private void Option1_Unchecked(object sender, RoutedEventArgs e)
        {
            m_devinfo.uiPBAState = 0;
            ViewModel.SetPBAState((UInt32)CDevInfo.ecSynItemCode.ecWB_IOCTL_SET_COMMON_DATA_PBA, m_devinfo.uiPBAState);

            this.Option2CheckBox.IsEnabled = false;
        }

        //
        // Handles the check change events for SSO
        //
        private void Option2_Checked(object sender, RoutedEventArgs e)
        {
            m_devinfo.uiSSOState = 1;
            ViewModel.SetSSOState((UInt32)CDevInfo.ecSynItemCode.ecWB_IOCTL_SET_COMMON_DATA_SSO, m_devinfo.uiSSOState);
         }
        private void Option2_Unchecked(object sender, RoutedEventArgs e)
        {
            m_devinfo.uiSSOState = 0;
            ViewModel.SetSSOState((UInt32)CDevInfo.ecSynItemCode.ecWB_IOCTL_SET_COMMON_DATA_SSO, m_devinfo.uiSSOState);
        }

        //
        // Handles the button click for deleteing single fingerprint
        //
        private async void Button1DeleteFP_Click(object sender, RoutedEventArgs e)
        {
            SynDialog synDialog = new SynDialog();

            await synDialog.ShowAsync();
            // The semaphore is taken only after the dialog closes, so queued requests keep running
            // while the user decides.
            await semaphoreSlim.WaitAsync();
            {
                if (synDialog.iResult == (int)RESULT_TYPE.Pair_enumReturnOK)
                {
                    // user choice is delete selected user fingerprint
                    //
                    // Delete single fingerprint bundle
                    if (SelectedUserItem.UserName == SecureBio.UserName)
                    {
                        // clear all if is local user
                        ViewModel.EraseAllRecords((UInt32)CDevInfo.ecSynItemCode.ecWB_IOCTL_ERASEREC_ALL);

                        // Clear the templates count and update UI
                        ObservableCollection<UserInfo> userList = new ObservableCollection<UserInfo>();
                        userList.Clear();

                        for (int i = 0; i < NUMBER_OF_USERS; i++)
                            userDetails[i] = null;

                        // The count and cached entries are cleared here straight away rather than
                        // waiting for the erase reply.
                        this.m_devinfo.uiRecCount = 0;
                        this.List1UserFP.ItemsSource = userList;
                    }
                    else
                    {
                        // Other entries are removed by name. The callback later clears the
                        // matching slot and lowers the count.
                        ViewModel.DeleteUserRecord((UInt32)CDevInfo.ecSynItemCode.ecWB_IOCTL_ERASEREC_BYID, SelectedUserItem.UserName, userDetails);
                        await Windows.ApplicationModel.Core.CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(Windows.UI.Core.CoreDispatcherPriority.Normal, () =>
                        {
                            try
                            {
                                this.DeviceToPage();
                            }
                            catch (Exception)
                            {
                            }
                        });
                    }
                }
            }
            semaphoreSlim.Release();
        }

        //
        // We clicked on a selection form the current list of saved prints
        // Handles the the selection for fingerprint list ListView
        //
        private void List1UserFP_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            lock (ListViewLock)
            {
                try
                {
                    // When the selection is cleared, SelectedItems is empty and indexing it
                    // throws. The catch handles that, and the button keeps its last state.
                    SelectedUserItem = this.List1UserFP.SelectedItems[0] as UserInfo;
                    // A non-admin cannot delete the entry named after SecureBio.UserName. Any
                    // other selection enables the button.
                    if ((this.m_isAdmin == 0) && (SelectedUserItem.UserName == SecureBio.UserName))
                    {
                        this.Button1DeleteFP.IsEnabled = false;
                    }
                    else
                    {
                        this.Button1DeleteFP.IsEnabled = (List1UserFP.SelectedIndex < 0) ? false : true;
                    }
                }
                catch (Exception)
                {
                    return;
                }
            }
        }            

        //
        // Handles the button click for deleting all fingerprints
        //
        private async void ButtonDeleteAllFP_Click(object sender, RoutedEventArgs e)
        {
            SynDialog synDialog = new SynDialog();
            await synDialog.ShowAsync();
            // Only a confirmed dialog erases records. The list and count are cleared here without
            // waiting for the reply.
            if (synDialog.iResult == (int)RESULT_TYPE.Pair_enumReturnOK)
            {
                // user choice is delete all fingerprint
                ViewModel.EraseAllRecords((UInt32)CDevInfo.ecSynItemCode.ecWB_IOCTL_ERASEREC_ALL);
                
                // Clear the templates count and update UI
                ObservableCollection<UserInfo> userList = new ObservableCollection<UserInfo>();

                userList.Clear();

                for (int i = 0; i < NUMBER_OF_USERS; i++)
                    userDetails[i] = null;

                this.m_devinfo.uiRecCount = 0;
                this.List1UserFP.ItemsSource = userList;
            }
        }
    }
}
