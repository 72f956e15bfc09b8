using Windows.ApplicationModel.Activation;
using Windows.ApplicationModel.AppService;
using Windows.ApplicationModel.Background;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace RenvoRix
{
    /// <summary>
    /// Starts the page, and holds the app-service connection that the full-trust helper opens.
    /// </summary>
    sealed partial class App : Application
    {
        public static AppServiceConnection Connection = null;    // The helper's connection, null while there is none
        private BackgroundTaskDeferral appServiceDeferral = null;

        public App()
        {
            this.InitializeComponent();
        }

        protected override void OnLaunched(LaunchActivatedEventArgs e)
        {
            Frame rootFrame = Window.Current.Content as Frame;
            if (rootFrame == null)
            {
                rootFrame = new Frame();
                Window.Current.Content = rootFrame;
            }

            if (rootFrame.Content == null)
                rootFrame.Navigate(typeof(MainPage), e.Arguments);

            Window.Current.Activate();
        }

        /// <summary>
        /// The helper opened RenvoRixExtensionService: the connection is kept until the task is
        /// cancelled, and the page handshakes with the helper and asks its admin state again.
        /// </summary>
        protected override async void OnBackgroundActivated(BackgroundActivatedEventArgs args)
        {
            base.OnBackgroundActivated(args);

            AppServiceTriggerDetails details = args.TaskInstance.TriggerDetails as AppServiceTriggerDetails;
            if (details == null)
                return;

            appServiceDeferral = args.TaskInstance.GetDeferral();
            args.TaskInstance.Canceled += OnTaskCanceled;
            Connection = details.AppServiceConnection;

            if (MainPage.Current != null)
            {
                await MainPage.Current.HandShakeToHelper();
                MainPage.Current.UpdateUI();
            }
        }

        private void OnTaskCanceled(IBackgroundTaskInstance sender, BackgroundTaskCancellationReason reason)
        {
            Connection = null;
            if (appServiceDeferral != null)
            {
                appServiceDeferral.Complete();
                appServiceDeferral = null;
            }
        }
    }
}
