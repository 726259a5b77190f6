/*
 * Gates editing, deleting, import and export behind a demo notice. The Block methods show an
 * information dialog and return true when the action must stop. The Protect methods dim a button
 * and intercept its presses so the matching dialog appears instead of the button's action.
 * IsEnabled returns true here, so every Block call shows its dialog and returns true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace OBRENEX.Services
{
    public static class DemoMode
    {
        public const string Message = "This is a demo. Existing data cannot be changed or deleted.";
        public const string ImportExportMessage = "This is a demo. Import and export are disabled.";

        public static bool IsEnabled => true;

        /// <summary>
        /// Callers should abandon their action when this returns true; it returns false only when
        /// IsEnabled is false.
        /// </summary>
        public static bool BlockEditOrDelete()
        {
            if (!IsEnabled)
                return false;

            MessageBox.Show(Message, "Demo Mode", MessageBoxButton.OK, MessageBoxImage.Information);
            return true;
        }

        public static bool BlockImportExport()
        {
            if (!IsEnabled)
                return false;

            MessageBox.Show(ImportExportMessage, "Demo Mode", MessageBoxButton.OK, MessageBoxImage.Information);
            return true;
        }

        public static void ProtectImportExportButton(Button button)
        {
            if (!IsEnabled || button == null)
                return;

            button.ToolTip = ImportExportMessage;
            // Lets the tooltip appear even if the button is disabled elsewhere.
            ToolTipService.SetShowOnDisabled(button, true);
            button.Opacity = 0.6;
            // Handling the tunnelling preview event stops the press before the button's Click
            // runs; each call adds another subscription, so protecting a button twice shows the
            // dialog twice per press.
            button.PreviewMouseDown += DemoImportExportButton_PreviewMouseDown;
        }

        private static void DemoImportExportButton_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            BlockImportExport();
            e.Handled = true;
        }

        public static void ProtectUpdateButton(Button button)
        {
            if (!IsEnabled || button == null)
                return;

            button.ToolTip = Message;
            ToolTipService.SetShowOnDisabled(button, true);
            button.Opacity = 0.6;
            button.PreviewMouseDown += DemoButton_PreviewMouseDown;
        }

        private static void DemoButton_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            BlockEditOrDelete();
            e.Handled = true;
        }
    }
}
