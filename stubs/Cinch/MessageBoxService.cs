// Stand-in for Cinch's message box service, written from what InfusionServiceStatusWPF calls.
using System.ComponentModel.Composition;
using System.Windows;

namespace Cinch
{
    /// <summary>
    /// The icons a question can show; each has the value of the MessageBoxImage it shows.
    /// </summary>
    public enum CustomDialogIcons
    {
        Question = (int)MessageBoxImage.Question
    }

    public enum CustomDialogResults
    {
        Yes,
        No
    }

    public interface IMessageBoxService
    {
        void ShowError(string message);

        CustomDialogResults ShowYesNo(string message, CustomDialogIcons icon);
    }

    [Export(typeof(IMessageBoxService))]
    public class WPFMessageBoxService : IMessageBoxService
    {
        public void ShowError(string message)
        {
            MessageBox.Show(message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public CustomDialogResults ShowYesNo(string message, CustomDialogIcons icon)
        {
            MessageBoxResult result = MessageBox.Show(message, "Please confirm", MessageBoxButton.YesNo, (MessageBoxImage)icon);
            return result == MessageBoxResult.Yes ? CustomDialogResults.Yes : CustomDialogResults.No;
        }
    }
}
