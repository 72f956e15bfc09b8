using Windows.ApplicationModel.Resources;
using Windows.UI.Xaml.Controls;

namespace RenvoRix
{
    public enum RESULT_TYPE
    {
        Pair_enumReturnOK = 1
    }

    /// <summary>
    /// Asks the user to confirm a delete. iResult becomes Pair_enumReturnOK only when the delete
    /// button closes the dialog; Cancel, Escape or any other close leaves it at 0.
    /// </summary>
    public sealed class SynDialog : ContentDialog
    {
        public int iResult = 0;

        public SynDialog()
        {
            var resourceLoader = ResourceLoader.GetForCurrentView();
            this.Title = resourceLoader.GetString("IDS_DeleteTitle");
            this.Content = resourceLoader.GetString("IDS_DeleteConfirm");
            this.PrimaryButtonText = resourceLoader.GetString("IDS_Delete");
            this.CloseButtonText = resourceLoader.GetString("IDS_Cancel");
            this.PrimaryButtonClick += (sender, args) => this.iResult = (int)RESULT_TYPE.Pair_enumReturnOK;
        }
    }
}
