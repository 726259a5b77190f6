/*
 * Lets the signed-in user add an employee account and returns true as the dialog result only once
 * it is stored. The constructor fills the role list and adds one permission checkbox for each
 * available permission the creator holds. Create_Click checks the creator's right again, validates
 * the form, tests username, phone and email for clashes, narrows the ticked permissions, and then
 * passes the new user and password to UserService. Each refusal shows a message box and leaves the
 * window open, so the form can be corrected and sent again.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using OBRENEX.Database;
using OBRENEX.Models;
using OBRENEX.Services;

namespace OBRENEX.Views
{
    /// <summary>
    /// Creates an employee account (EmployeeUsers) under the signed-in owner, with the permissions
    /// ticked from those the owner holds.
    /// </summary>
    public partial class CreateUserWindow : Window
    {
        private readonly UserService _userService;

        public CreateUserWindow()
        {
            InitializeComponent();
            _userService = new UserService();

            // Index 0 makes manager the starting role; Create_Click falls back to the same value
            // if nothing is selected.
            RoleBox.ItemsSource = new[] { "manager", "cashier", "admin" };
            RoleBox.SelectedIndex = 0;

            // Only permissions the creator holds can be granted.
            foreach (var permission in PermissionHelper.GetAvailablePermissions())
            {
                if (PermissionHelper.HasPermission(CurrentUser.Instance, permission.Key))
                {
                    // Tag carries the permission key that Create_Click reads back; Content is only
                    // the label shown.
                    PermissionsPanel.Children.Add(new CheckBox { Content = permission.DisplayName, Tag = permission.Key, Margin = new Thickness(0, 2, 8, 2) });
                }
            }
        }

        private void Create_Click(object sender, RoutedEventArgs e)
        {
            var creator = CurrentUser.Instance;
            // The right to add users is checked at click time, not only when the window was built.
            if (!UserService.CanCreateSubordinateUser(creator))
            {
                MessageBox.Show("You dont have permission to manage users", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Phone and email are only trimmed; they may be blank and are passed as they are to
            // the clash checks and the new user.
            string username = UsernameBox.Text.Trim();
            string phone = PhoneBox.Text.Trim();
            string email = EmailBox.Text.Trim();

            if (string.IsNullOrWhiteSpace(username))
            {
                MessageBox.Show("Username is required.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The password is not trimmed, so leading or trailing spaces count toward the six
            // characters.
            if (PasswordBox.Password.Length < 6)
            {
                MessageBox.Show("Password must be at least 6 characters", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (PasswordBox.Password != ConfirmPasswordBox.Password)
            {
                MessageBox.Show("Passwords do not match", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            try
            {
                // The checks run in this order, and the first clash stops the save with its own
                // message; a database error in any of them goes to the catch below.
                if (_userService.IsUsernameTaken(username, 0))
                {
                    MessageBox.Show("This username is already taken.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                if (_userService.IsPhoneTaken(phone, 0))
                {
                    MessageBox.Show("This phone number is already in use.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                if (_userService.IsEmailTaken(email, 0))
                {
                    MessageBox.Show("This email is already in use.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                string role = RoleBox.SelectedItem?.ToString() ?? "manager";
                // The query is deferred, so the checkbox states are read only when the chain below
                // is enumerated by ToList.
                var selected = PermissionsPanel.Children.OfType<CheckBox>().Where(c => c.IsChecked == true).Select(c => (string)c.Tag);
                // Nothing ticked gives the role's defaults; either way only what the creator holds is kept.
                var permissions = PermissionHelper.GetEffectivePermissions(role, false, selected)
                    .Where(p => PermissionHelper.HasPermission(creator, p))
                    .ToList();

                // The new user takes the creator's user_id and user_uuid, which ties it to the
                // creator's business; the creator argument uses Id when user_id is null.
                _userService.CreateEmployeeUser(new User
                {
                    user_id = creator.user_id,
                    user_uuid = creator.user_uuid,
                    Username = username,
                    FullName = string.IsNullOrWhiteSpace(FullNameBox.Text) ? null : FullNameBox.Text.Trim(),
                    PhoneNumber = phone,
                    Email = email,
                    Role = role,
                    IsActive = true
                }, PasswordBox.Password, permissions, creator.user_id ?? creator.Id, creator.user_uuid);

                // This is reached only when CreateEmployeeUser returned without throwing.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                // Any exception, from the clash checks or from the insert, is shown as its
                // message, and the window stays open.
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // False tells the caller that no account was made.
            DialogResult = false;
            Close();
        }
    }
}
