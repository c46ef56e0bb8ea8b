/*
 * Code-behind for the dialog that binds the view model and turns its CloseWindow callback into
 * DialogResult plus Close. It parents the window to Revit's handle, traces lifecycle events, and
 * saves the size and position on close.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using Zalvovik.Razvertki;

namespace razvertki
{
    public partial class RazvertkiWindow
    {
        public RazvertkiWindow(RazvertkiViewModel viewModel, IntPtr revitHandle)
        {
            RazvertkiTrace.Write("Window ctor: InitializeComponent start");
            InitializeComponent();
            RazvertkiTrace.Write("Window ctor: InitializeComponent completed");
            DataContext = viewModel;

            viewModel.CloseWindow = accepted =>
            {
                RazvertkiTrace.Write("Window CloseWindow requested, accepted=" + accepted);
                DialogResult = accepted;
                Close();
            };

            var interopHelper = new WindowInteropHelper(this);
            // Setting the owner handle keeps the WPF dialog tied to Revit's main window instead of
            // appearing as a separate top-level window.
            interopHelper.Owner = revitHandle;

            Dispatcher.UnhandledException += OnDispatcherUnhandledException;
            SourceInitialized += (sender, args) => RazvertkiTrace.Write("Window SourceInitialized");
            Loaded += OnLoaded;
            ContentRendered += (sender, args) => RazvertkiTrace.Write("Window ContentRendered");
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            Activate();
            Focus();
            // Switching Topmost on and off brings the dialog to the front once without leaving it
            // permanently above other windows.
            Topmost = true;
            Topmost = false;
            RazvertkiTrace.Write("Window Loaded completed");
        }

        /// <summary>
        /// Any exception left unhandled on the dispatcher is logged and marked handled, and the
        /// dialog then closes with a false result.
        /// </summary>
        private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            RazvertkiTrace.WriteException("Window dispatcher exception", e.Exception);
            e.Handled = true;
            DialogResult = false;
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            RazvertkiTrace.Write("Window OnClosed start");
            // Unsubscribed here because the dispatcher outlives the window and would otherwise
            // keep calling this handler.
            Dispatcher.UnhandledException -= OnDispatcherUnhandledException;
            // Width, height and position are truncated to whole units before they are saved.
            RazvertkiWindowSettings.Default.FormSize = new System.Drawing.Size((int)Width, (int)Height);
            RazvertkiWindowSettings.Default.FormLocation = new System.Drawing.Point((int)Left, (int)Top);
            RazvertkiWindowSettings.Default.Save();
            base.OnClosed(e);
            RazvertkiTrace.Write("Window OnClosed completed");
        }
    }
}
