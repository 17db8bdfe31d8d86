/*
 * Confirmation dialog for clearing history; confirming passes the window and true to
 * NonBlockingWindow.Complete.
 */
using LiveCaptionsTranslator.presentation;
using System.Windows;

namespace LiveCaptionsTranslator
{
    public partial class ClearHistoryWindow : Window
    {
        public ClearHistoryWindow()
        {
            InitializeComponent();
        }

        private void Confirm_Click(object sender, RoutedEventArgs e)
        {
            NonBlockingWindow.Complete(this, true);
        }
    }
}
