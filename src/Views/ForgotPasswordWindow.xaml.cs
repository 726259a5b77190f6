/*
 * Handles a password-reset request window. The submit handler looks the username up through the
 * user service. If the user is found, it shows a success panel and locks the form; otherwise it
 * shows an error and restores the button. Other handlers open a WhatsApp chat link through the
 * shell, or return to the login window.
 */
using System;
using System.Diagnostics;
using System.Windows;
using OBRENEX.Database;
using OBRENEX.Models;
using OBRENEX.Services;

namespace OBRENEX.Views;

public partial class ForgotPasswordWindow : Window
{
    private UserService userService;

    public ForgotPasswordWindow()
    {
        InitializeComponent();
        userService = new UserService();
    }

    /// <summary>
    /// An empty username stops here with a message. The lookup only confirms that the account
    /// exists before the success panel is shown.
    /// </summary>
    private async void SubmitButton_Click(object sender, RoutedEventArgs e)
    {
        var username = UsernameTextBox.Text.Trim();

        if (string.IsNullOrEmpty(username))
        {
            ErrorMessage.Text = "Please enter your username";
            return;
        }

        SubmitButton.IsEnabled = false;
        SubmitButtonText.Text = "Submitting...";
        SubmitButtonIcon.Text = "⏳";
        ErrorMessage.Text = "";

        // Yields so the disabled button and the Submitting text render before the lookup starts.
        await System.Windows.Threading.Dispatcher.Yield();

        try
        {
            var user = await userService.GetUserByUsernameAsync(username);
            if (user != null)
            {
                SuccessPanel.Visibility = Visibility.Visible;
                UsernameTextBox.IsEnabled = false;
                SubmitButton.IsEnabled = false;
                SubmitButtonText.Text = "✓ Request Submitted";
                SubmitButtonIcon.Text = "✓";
            }
            else
            {
                ErrorMessage.Text = "Username not found. Please check and try again.";
                ResetSubmitButton();
            }
        }
        catch (Exception ex)
        {
            ErrorMessage.Text = $"Error: {ex.Message}";
            ResetSubmitButton();
        }
    }

    /// <summary>
    /// Restores the button's initial state so the user can retry.
    /// </summary>
    private void ResetSubmitButton()
    {
        SubmitButton.IsEnabled = true;
        SubmitButtonText.Text = "Submit Request";
        SubmitButtonIcon.Text = "📨";
    }

    private void WhatsAppButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var url = "http://wa.me/+10000000000";
            // UseShellExecute lets the system's default handler open the link.
            Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ErrorMessage.Text = $"Error opening WhatsApp: {ex.Message}";
        }
    }

    private void BackToLoginButton_Click(object sender, RoutedEventArgs e)
    {
        new LoginWindow().Show();
        // The login window is shown before this one closes.
        this.Close();
    }
}
