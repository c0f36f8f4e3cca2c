/*
 * Makes every TextBox in the application select all its text when it gets focus.
 */
using System.Windows;
using System.Windows.Controls;

namespace SpeedtestCustom
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // A class handler covers every TextBox, including ones created later, with no
            // per-control wiring.
            EventManager.RegisterClassHandler(typeof(TextBox), TextBox.GotFocusEvent, new RoutedEventHandler(TextBox_GotFocus));
            base.OnStartup(e);
        }

        // Custom control event triggers for all TextBoxes in our application
        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            ((TextBox)sender).SelectAll();
        }
    }
}
