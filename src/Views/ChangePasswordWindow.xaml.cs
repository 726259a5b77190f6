/*
 * Fills the dialog from one User when it opens; on Update it checks the boxes, checks the new
 * username and phone against other accounts, saves the profile and, when allowed, a permission
 * list, then closes with DialogResult true. The constructor reads the account's permissions once
 * into _heldPermissions and fixes _canEditPermissions. Update_Click builds the saved list from
 * that same snapshot and the checkboxes made from it. An exception from any service call is shown
 * as a message and leaves the dialog open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using OBRENEX.Database;
using OBRENEX.Models;
using OBRENEX.Services;

namespace OBRENEX.Views
{
    /// <summary>
    /// Edits one account's profile, active flag and, when filled in, password; its permissions
    /// too when the signed-in user may manage permissions and the account is not the owner admin.
    /// </summary>
    public partial class ChangePasswordWindow : Window
    {
        private readonly User _user;
        private readonly UserService _userService;
        /// <summary>
        /// The account's permissions as read when the dialog opened. Update_Click uses them to keep
        /// the entries the editor cannot see, and to allow entries the account already had.
        /// </summary>
        private readonly List<string> _heldPermissions;
        /// <summary>
        /// Set once in the constructor. It decides whether the section is shown and whether Update
        /// saves permissions at all.
        /// </summary>
        private readonly bool _canEditPermissions;

        public ChangePasswordWindow(User user)
        {
            InitializeComponent();
            _user = user;
            _userService = new UserService();
            DemoMode.ProtectUpdateButton(UpdateButton);

            UsernameBox.Text = user.Username ?? "";
            FullNameBox.Text = user.FullName ?? "";
            PhoneBox.Text = user.PhoneNumber ?? "";
            // Update reads RoleBox.Text, not a selected item, so the trimmed text is what gets
            // saved as the role.
            RoleBox.ItemsSource = new[] { "admin", "manager", "cashier" };
            RoleBox.Text = user.Role ?? "";
            IsActiveCheckBox.IsChecked = user.IsActive;

            // IsEmployee is passed with the Id, so the lookup knows which kind of account the Id
            // belongs to.
            _heldPermissions = _userService.GetUserPermissions(user.Id, user.IsEmployee);
            // The owner admin passes every check without a list, so there is nothing to edit.
            _canEditPermissions = PermissionHelper.CanManageUserPermissions(CurrentUser.Instance) && !PermissionHelper.IsOwnerAdmin(user);
            PermissionsSection.Visibility = _canEditPermissions ? Visibility.Visible : Visibility.Collapsed;
            if (_canEditPermissions)
            {
                // Only permissions the editor holds are offered.
                foreach (var permission in PermissionHelper.GetAvailablePermissions())
                {
                    if (PermissionHelper.HasPermission(CurrentUser.Instance, permission.Key))
                    {
                        // Each box carries the permission key in Tag, which Update_Click reads
                        // back. A box starts ticked only when the account already holds that key.
                        PermissionsPanel.Children.Add(new CheckBox
                        {
                            Content = permission.DisplayName,
                            Tag = permission.Key,
                            IsChecked = _heldPermissions.Contains(permission.Key),
                            Margin = new Thickness(0, 2, 8, 2)
                        });
                    }
                }
            }
        }

        private void Update_Click(object sender, RoutedEventArgs e)
        {
            string username = UsernameBox.Text.Trim();
            string phone = PhoneBox.Text.Trim();
            string role = RoleBox.Text.Trim();

            // Username and role are checked after trimming. Full name and phone may be left empty.
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(role))
            {
                MessageBox.Show("Username and Role are required.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            string newPassword = NewPasswordBox.Password;
            // An empty password box means the stored password is kept, and null is passed below.
            // Length and match are checked only when the box is filled: 5 characters are refused
            // and 6 are accepted.
            if (!string.IsNullOrEmpty(newPassword))
            {
                if (newPassword.Length < 6)
                {
                    MessageBox.Show("Password must be at least 6 characters", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                if (newPassword != ConfirmPasswordBox.Password)
                {
                    MessageBox.Show("Passwords do not match", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }

            try
            {
                // The account's own Id and kind are passed along with the name, so the check can
                // tell this account apart from the others.
                if (_userService.IsUsernameTaken(username, _user.Id, _user.IsEmployee))
                {
                    MessageBox.Show("This username is already taken.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                if (_userService.IsPhoneTaken(phone, _user.Id, _user.IsEmployee))
                {
                    MessageBox.Show("This phone number is already in use.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // A blank password becomes null. IsChecked == true turns an unset check box into
                // false.
                _userService.UpdateUserProfile(_user.Id, username, FullNameBox.Text.Trim(), phone, role,
                    string.IsNullOrEmpty(newPassword) ? null : newPassword, _user.IsEmployee, IsActiveCheckBox.IsChecked == true);

                if (_canEditPermissions)
                {
                    var editor = CurrentUser.Instance;
                    // Permissions the editor cannot see are kept as they are.
                    var ticked = PermissionsPanel.Children.OfType<CheckBox>().Where(c => c.IsChecked == true).Select(c => (string)c.Tag);
                    // Example: the account held {a, b} and the editor holds only a. If a is
                    // unticked, then ticked = {} and kept = {b}. The filter below then drops
                    // anything that GetEffectivePermissions adds for the role which the editor
                    // lacks and the account never had.
                    var kept = _heldPermissions.Where(p => !PermissionHelper.HasPermission(editor, p));
                    var permissions = PermissionHelper.GetEffectivePermissions(role, _user.is_owner, ticked.Concat(kept))
                        .Where(p => PermissionHelper.HasPermission(editor, p) || _heldPermissions.Contains(p))
                        .ToList();
                    _userService.SaveUserPermissions(_user.Id, permissions, _user.IsEmployee);
                }

                MessageBox.Show("User updated successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel closes without saving anything and reports false to the caller.
            DialogResult = false;
            Close();
        }
    }
}
