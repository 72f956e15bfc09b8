/*
 * Runs a single-instance Windows tray helper that keeps an app service connection to its package's
 * UWP app and answers that app's requests. Main uses a named mutex to spot an earlier instance,
 * and a later launch only sets a named event. Setting that event wakes the first instance's
 * background loop so it can open the connection again. The application context tracks screen-lock
 * and suspend state and builds the tray menu. It also holds static key state that the request
 * handler and SendToUWP share. A HandShakeInit exchange sets the mutual key, and only later
 * HandShake requests that carry that key get an IsAdmin answer.
 */
namespace SybeMex {
    using System;
    using System.Collections.Generic;
    using System.Windows.Forms;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Security.Principal;
    using System.Runtime.InteropServices;
    using System.Threading.Tasks;
    using System.Runtime;
    using System.Threading;
    using Windows.ApplicationModel.AppService;
    using Windows.Foundation.Collections;
    using Windows.ApplicationModel;
    using Windows.ApplicationModel.Core;
	
	internal static class Program {
        /// <summary>
        /// Named auto-reset event. In the first instance Main creates it and the context's thread
        /// reads it through GetEventWaitHandle. In a later launch it holds the opened event, or
        /// null if opening failed.
        /// </summary>
        private static EventWaitHandle ewh;

        [STAThread]
        private static void Main() {
            Mutex mtx = null;
            // An existing mutex means another instance runs, so this launch only signals it and
            // returns.
            if (!Mutex.TryOpenExisting("SybeMexMutex", out mtx))
            {
                // The new mutex is owned at creation and held until Application.Run returns, so
                // launches in that time take the else branch.
                mtx = new Mutex(true, "SybeMexMutex");
                // The event must exist before the context is built, because the context's thread
                // calls WaitOne on it.
                ewh = new EventWaitHandle(false, EventResetMode.AutoReset, "SybeMexHandle");
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new SybeMexApplicationContext());
                mtx.Close();
                ewh.Close();
            }
            else
            {
                // Setting the auto-reset event releases one WaitOne in the first instance, whose
                // loop then calls BuildAppServiceConnection again.
                if (EventWaitHandle.TryOpenExisting("SybeMexHandle", out ewh))
                    ewh.Set();
            }
        }

        public static EventWaitHandle GetEventWaitHandle()
        {
            return ewh;
        }
    }

    partial class SybeMexApplicationContext : ApplicationContext {
    
        /// <summary>
        /// UI-side key from HandShakeInit. While it is zero the HandShake branch rejects every
        /// request.
        /// </summary>
        private static uint m_uiUWPUIKey = 0;
		private static uint m_uiUWPHelperKey = 0;
		/// <summary>
		/// XOR of helper and UI keys; for example, helper 0x0F and UI 0xF0 give 0xFF. It stays zero
		/// before HandShakeInit, and it is also zero when both keys are equal, which blocks
		/// HandShake requests.
		/// </summary>
		private static uint m_uiMutualKey = 0;
		/// <summary>
		/// Both sides must send this signature for either handshake branch to accept a message.
		/// </summary>
		private static readonly Guid m_gdSynSignature = new Guid("{A7300204-6E1A-411D-826A-3BFAB3DAB3D7}");
		
        private AppServiceConnection connection = null;
        private NotifyIcon notifyIcon = null;

        /// <summary>
        /// Set by the constructor so the static ThreadProc can reach the single context instance.
        /// </summary>
        private static SybeMexApplicationContext apc = null;
        
        public bool IsInScreenLock { get; private set; }
        public bool IsSuspend { get; private set; }
        public Windows.Foundation.Point FingerLocation { get; private set; }
        public Windows.Foundation.Point StickDelta { get; private set; }

        public static SybeMexApplicationContext GetApc() {
        	return apc;
        }
		
        public SybeMexApplicationContext() {
            apc = this;
			// Random key made once per context and returned to the UI in the HandShakeInit reply.
			m_uiUWPHelperKey = Windows.Security.Cryptography.CryptographicBuffer.GenerateRandomNumber();
			
			IsInScreenLock = false;
            IsSuspend = false;

            Microsoft.Win32.SystemEvents.SessionSwitch
                += new Microsoft.Win32.SessionSwitchEventHandler(this.SystemEvents_SessionSwitch);
            Microsoft.Win32.SystemEvents.PowerModeChanged 
                += new Microsoft.Win32.PowerModeChangedEventHandler(this.SystemEvents_PowerModeChanged);

            // The tray menu opens the app or exits the helper.
            notifyIcon = new NotifyIcon();
            notifyIcon.Icon = System.Drawing.SystemIcons.Application;
            notifyIcon.Text = "SybeMex";
            notifyIcon.ContextMenu = new ContextMenu(new MenuItem[] { new MenuItem("Open", OpenApp), new MenuItem("Exit", Exit) });
            notifyIcon.Visible = true;

            // The thread runs the connect-then-wait loop for as long as the process lives.
            Thread thr = new Thread(new ThreadStart(ThreadProc));
            thr.Start();
        }

        public void SystemEvents_SessionSwitch(object sender, Microsoft.Win32.SessionSwitchEventArgs e) {
            // Other session reasons, such as logon or remote connect, leave the flag unchanged.
            if (e.Reason == Microsoft.Win32.SessionSwitchReason.SessionLock) {
                IsInScreenLock = true;
            } else if (e.Reason == Microsoft.Win32.SessionSwitchReason.SessionUnlock) {
                IsInScreenLock = false;
            }   
        }

        public void SystemEvents_PowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e) {
            // Other modes, such as StatusChange, leave the flag unchanged.
            if (e.Mode == Microsoft.Win32.PowerModes.Suspend) {
                IsSuspend = true;
            } else if(e.Mode == Microsoft.Win32.PowerModes.Resume) {
                IsSuspend = false;
            }
        }

        /// <summary>
        /// Each pass awaits a connection attempt, then blocks until another launch sets the event.
        /// BuildAppServiceConnection does nothing while a connection exists, so a signal reconnects
        /// only after a close or a failed open.
        /// </summary>
        private async static void ThreadProc() {
            while(true) {
                await SybeMexApplicationContext.GetApc().BuildAppServiceConnection();
                Program.GetEventWaitHandle().WaitOne();
            }
        }

        private async void OpenApp(object sender, EventArgs e) {
            // Launches the package's first app list entry, which brings up the UWP app.
            IReadOnlyList<AppListEntry> appList = await Package.Current.GetAppListEntriesAsync();
            await appList.First().LaunchAsync();
        }

        private async void Exit(object sender, EventArgs e) {
            
            // The exit message reaches the UWP side before the icon is hidden and the message loop
            // ends. SendToUWP adds the handshake block to it.
            ValueSet message = new ValueSet();
            message.Add("exit", "");

            await this.SendToUWP(message);
            notifyIcon.Visible = false;
            Application.Exit();
        }

        /// <summary>
        /// Does nothing when a connection already exists. Both of its event handlers must be
        /// attached before OpenAsync so no request or close is missed.
        /// </summary>
        public async Task BuildAppServiceConnection() {
            // Initialize the AppServiceConnection
            if (connection == null) {
                connection = new AppServiceConnection();
                connection.PackageFamilyName = Package.Current.Id.FamilyName;
                connection.AppServiceName = "RenvoRixExtensionService";
                connection.ServiceClosed += Connection_ServiceClosed;
                connection.RequestReceived += Connection_RequestReceived;
                var status = await connection.OpenAsync();
                // On failure the connection is dropped, so the next call opens a new one.
                if (status != AppServiceConnectionStatus.Success)
                {
                    connection = null;
                    MessageBox.Show("Status: " + status.ToString());                    
                    return;
                }
            }
        }
        
        /// <summary>
        /// Opens a connection the same way BuildAppServiceConnection does if none exists. When that
        /// open fails it returns without sending.
        /// </summary>
        public async Task SendToUWP(ValueSet message) {
            // Initialize the AppServiceConnection
            if (connection == null) {
                connection = new AppServiceConnection();
                connection.PackageFamilyName = Package.Current.Id.FamilyName;
                connection.AppServiceName = "RenvoRixExtensionService";
                connection.ServiceClosed += Connection_ServiceClosed;
                connection.RequestReceived += Connection_RequestReceived;
                var status = await connection.OpenAsync();
                if (status != AppServiceConnectionStatus.Success)
                {
                    connection = null;
                    MessageBox.Show("Status: " + status.ToString());                    
                    return;
                }
            }

            // The handshake block goes into the caller's own ValueSet and carries the current
            // mutual key, which is 0 before HandShakeInit.
            ValueSet valueSet = new ValueSet();
            valueSet.Add("signature", m_gdSynSignature);
            valueSet.Add("Key", m_uiMutualKey);
            message.Add("HandShake", valueSet);

            await connection.SendMessageAsync(message);            
        }

        private void Connection_ServiceClosed(AppServiceConnection sender, AppServiceClosedEventArgs args) {
            // The closed connection is dropped, so the next launch's signal makes
            // BuildAppServiceConnection open a new one.
            sender.Dispose();
            connection = null;
        }
        

        /// <summary>
        /// Returns 1 or 0 as an int so the value can go straight into the reply ValueSet. It also
        /// returns 0 when GetCurrent yields no identity.
        /// </summary>
        static int IsAdmin() {
            WindowsIdentity id = WindowsIdentity.GetCurrent();
            int isAdmin = 0;

            if (id != null) {
                var sid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                var principal = new WindowsPrincipal(id);
                // The check matches the Administrators SID text inside any claim value of the
                // current token, so it returns 1 only when that group appears among the user's
                // claims. A deny-only claim, as in a UAC filtered token, does not count.
                if (principal.UserClaims.Any(x => x.Type != System.Security.Claims.ClaimTypes.DenyOnlySid && x.Value.Contains(sid.Value)))
                    isAdmin = 1;
            }

            return isAdmin;
        }

        /// <summary>
        /// The deferral keeps the request open across the awaited SendResponseAsync.
        /// </summary>
        private static async void Connection_RequestReceived(AppServiceConnection sender, AppServiceRequestReceivedEventArgs args) {
            var deferral = args.GetDeferral();

            ValueSet response = new ValueSet();
            object tmpVal = null;
            ValueSet hdVal = null;

            ValueSet hd = new ValueSet();

            // HandShakeInit is taken whatever the earlier state. A matching signature stores the
            // UI key, recomputes the mutual key and replies with the helper key. The reply carries
            // response true whenever this key is present.
            if (args.Request.Message.ContainsKey("HandShakeInit")) {
                if (args.Request.Message.TryGetValue("HandShakeInit", out tmpVal)) {
                    hdVal = (ValueSet)tmpVal;
                    if (((Guid)hdVal["signature"] == SybeMexApplicationContext.m_gdSynSignature)) {
                        SybeMexApplicationContext.m_uiUWPUIKey = (uint)hdVal["Key"];
						SybeMexApplicationContext.m_uiMutualKey = SybeMexApplicationContext.m_uiUWPHelperKey ^ SybeMexApplicationContext.m_uiUWPUIKey;
                        
                        hd.Add("signature", m_gdSynSignature);
            			hd.Add("Key", m_uiUWPHelperKey);
                        response.Add("HandShakeInit", hd); 
                    }
                }
                response.Add("response", true);
            } else if (args.Request.Message.ContainsKey("HandShake") && (m_uiMutualKey != 0) && (m_uiUWPUIKey != 0)) {
                if (args.Request.Message.TryGetValue("HandShake", out tmpVal)) {
                    hdVal = (ValueSet)tmpVal;
                    // Signature and mutual key must both match. For example, with a mutual key of
                    // 0xFF, a request carrying 0xFE gets response false.
                    if ((((Guid)hdVal["signature"] == SybeMexApplicationContext.m_gdSynSignature) && ((uint)hdVal["Key"] == m_uiMutualKey))) {
                        // Only an IsAdmin request gets a payload and a reply handshake; other
                        // valid handshakes receive just response true.
                        if (args.Request.Message.ContainsKey("IsAdmin")) {
                            int isAdmin = SybeMexApplicationContext.IsAdmin();

                            response.Add("IsAdmin", isAdmin);

                            hd.Add("signature", m_gdSynSignature);
                            hd.Add("Key", m_uiMutualKey);
                            response.Add("HandShake", hd); 
                        }
                        
                        response.Add("response", true);
                    }
                    else
                        response.Add("response", false);
                }
                else
                    response.Add("response", false);
            } else {
                // Requests without HandShakeInit, or with HandShake before HandShakeInit finished,
                // get response false.
                response.Add("response", false);
            }    

            try {
                await args.Request.SendResponseAsync(response);
            } finally {
                // Complete the deferral so that the platform knows that we're done responding to the app service call.
                // Note for error handling: this must be called even if SendResponseAsync() throws an exception.
                deferral.Complete();
            }
        }

    }
}
