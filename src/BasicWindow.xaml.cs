using System.ComponentModel;
using System.Windows;
using System.Windows.Input;

namespace TicketDbg
{
    /// <summary>
    /// Interaction logic for BasicWindow.xaml
    /// </summary>
    partial class BasicWindow : Window
    {
        public MainWindowViewModel ViewModel;

        public BasicWindow(Engine engine)
        {
            InitializeComponent();
            ViewModel = new MainWindowViewModel(this, engine);
            this.DataContext = ViewModel;
        }
        
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Trace.TraceInformation("Basic Window Loaded");
        }

        private void OnTextInputKeyDown(object sender, KeyEventArgs e)
        {
            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.C)
            {
                Clipboard.SetText(ViewModel.DebuggerEngine.TicketLogDirectory);
                e.Handled = true;
            }
            else if (e.Key == Key.System && e.SystemKey == Key.F4)
            {
                e.Handled = true;
            }
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            ViewModel.DebuggerEngine.UserTextEntered = true;
        }

        private void HideCloseButton_Click(object sender, RoutedEventArgs e)
        {
            if (TicketProgressBar.Value >= TicketProgressBar.Maximum)
            {
                System.Diagnostics.Trace.TraceInformation("Close Button Clicked");
                this.Close();
            }
            else
            {
                System.Diagnostics.Trace.TraceInformation("Hide Button Clicked");
                this.Hide();
            }
        }
    }
}
