/*
 * Lists the accounts the signed-in user may see and shows the business licence details, with every
 * licence field masked for anyone who is not an owner. The constructor binds the grid to a single
 * ObservableCollection, starts an asynchronous load, queues the licence query at background
 * dispatcher priority, and sets the create button's visibility. Which users appear depends on the
 * current user: employees and non-owner accounts see only their own row, while an owner with the
 * admin role sees the users sharing their UUID plus the employees created for them. When the
 * create or change-password dialog returns true, LoadUsers reloads the list synchronously with the
 * same selection rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using OBRENEX.Database;
using OBRENEX.Models;
using System.Collections.ObjectModel;

namespace OBRENEX.Views
{
    public partial class UsersPage : Page
    {
        private UserService userService;
        /// <summary>
        /// The only collection bound to UsersGrid; every load clears and refills it instead of
        /// replacing it, so the grid's ItemsSource stays valid.
        /// </summary>
        private ObservableCollection<User> users;

        // Permission-based properties
        public bool CanManageUsersPermission => OBRENEX.Services.PermissionHelper.CanManageUsers(CurrentUser.Instance);
        /// <summary>
        /// Null when the user may manage users, so the tooltip appears only on disabled controls.
        /// </summary>
        public string ManageUsersTooltip => CanManageUsersPermission ? null : "You dont have permission to manage users";

        public UsersPage()
        {
            InitializeComponent();
            DataContext = this; // Set DataContext for permission bindings

            userService = new UserService();
            users = new ObservableCollection<User>();
            UsersGrid.ItemsSource = users;

            // Runs on after the constructor returns; its own catch reports load errors in a
            // message box.
            LoadUsersAsync();

            // Fire and forget UI rendering
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(LoadPharmacyInfo));

            // Check if current user has permission to create users
            CheckUserPermissions();
        }

        /// <summary>
        /// Picks users on a worker thread inside a loading scope, then clears and fills the
        /// collection after the await, back on the UI thread, where an ObservableCollection bound
        /// to the grid has to be changed.
        /// </summary>
        private async System.Threading.Tasks.Task LoadUsersAsync()
        {
            using (Services.LoadingService.BeginScope("Loading Users..."))
            {
                try
                {
                    var loaded = await System.Threading.Tasks.Task.Run(() =>
                    {
                        // With no signed-in user the result is an empty list, which still clears
                        // the grid below.
                        if (CurrentUser.Instance == null) return new List<User>();

                        IEnumerable<User> usersEnumerable;
                        // Employees are checked first, so an employee row never takes the owner
                        // branch; the owner branch needs is_owner and the role "admin" in any
                        // letter case, so an owner whose role is "manager" falls to the last
                        // branch and sees only their own row.
                        if (CurrentUser.Instance.IsEmployee)
                        {
                            var currentUser = userService.GetUserById(CurrentUser.UserId);
                            usersEnumerable = currentUser != null ? new[] { currentUser } : Array.Empty<User>();
                        }
                        else if (CurrentUser.Instance.is_owner && string.Equals(CurrentUser.Role, "admin", StringComparison.OrdinalIgnoreCase))
                        {
                            var pharmacyUuid = CurrentUser.Instance.user_uuid;
                            // Uses user_id when it is set and the local Id otherwise; this value
                            // selects the employees created by this owner.
                            int currentUserId = CurrentUser.Instance.user_id ?? CurrentUser.Instance.Id;
                            var pharmacyUsers = userService.GetUsersByUserUuid(pharmacyUuid).ToList();
                            var employeeUsers = userService.GetEmployeeUsersForOwner(currentUserId, pharmacyUuid);
                            // Concat keeps duplicates, so a user returned by both queries is
                            // listed twice.
                            usersEnumerable = pharmacyUsers.Concat(employeeUsers);
                        }
                        else
                        {
                            var currentUser = userService.GetUserById(CurrentUser.UserId);
                            usersEnumerable = currentUser != null ? new[] { currentUser } : Array.Empty<User>();
                        }

                        // Employee rows carry IsEmployee from their own mapping.
                        return usersEnumerable.ToList();
                    });

                    users.Clear();
                    foreach (var user in loaded)
                    {
                        users.Add(user);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Error loading users: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Synchronous version of LoadUsersAsync's selection, run on the UI thread after a dialog
        /// closes; it clears the grid first, so a null current user leaves it empty.
        /// </summary>
        private void LoadUsers()
        {
            try
            {
                users.Clear();

                if (CurrentUser.Instance == null)
                    return;

                IEnumerable<User> usersEnumerable;

                if (CurrentUser.Instance.IsEmployee)
                {
                    var currentUser = userService.GetUserById(CurrentUser.UserId);
                    usersEnumerable = currentUser != null ? new[] { currentUser } : Array.Empty<User>();
                }
                else if (CurrentUser.Instance.is_owner && string.Equals(CurrentUser.Role, "admin", StringComparison.OrdinalIgnoreCase))
                {
                    var pharmacyUuid = CurrentUser.Instance.user_uuid;
                    int currentUserId = CurrentUser.Instance.user_id ?? CurrentUser.Instance.Id;

                    // Owner sees users in the same pharmacy PLUS all employees they created
                    var pharmacyUsers = userService.GetUsersByUserUuid(pharmacyUuid).ToList();
                    var employeeUsers = userService.GetEmployeeUsersForOwner(currentUserId, pharmacyUuid);
                    usersEnumerable = pharmacyUsers.Concat(employeeUsers);
                }
                else
                {
                    var currentUser = userService.GetUserById(CurrentUser.UserId);
                    usersEnumerable = currentUser != null ? new[] { currentUser } : Array.Empty<User>();
                }

                foreach (var user in usersEnumerable)
                {
                    users.Add(user);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error loading users: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads one businesses row matched by the current user's UUID or user_id; there is no
        /// ORDER BY, so if several rows match, which one LIMIT 1 returns is not fixed.
        /// </summary>
        private void LoadPharmacyInfo()
        {
            try
            {
                using var conn = new MySql.Data.MySqlClient.MySqlConnection(Config.DatabaseConfig.ConnectionString);
                conn.Open();
                using var cmd = new MySql.Data.MySqlClient.MySqlCommand(@"
                        SELECT name, license_key, license_type, license_expiry, status, license_status 
                        FROM businesses 
                        WHERE user_uuid = @uuid OR id = @id 
                        LIMIT 1", conn);

                cmd.Parameters.AddWithValue("@uuid", CurrentUser.Instance?.user_uuid ?? "");
                cmd.Parameters.AddWithValue("@id", CurrentUser.Instance?.user_id ?? 0);

                using var reader = cmd.ExecuteReader();
                if (reader.Read())
                {
                    // No signed-in user, or a user who is not an owner, gets "***" in every
                    // licence field.
                    bool isAgent = CurrentUser.Instance == null || !CurrentUser.Instance.is_owner;
                    PharmacyNameText.Text = isAgent ? "***" : reader["name"]?.ToString() ?? "N/A";
                    LicenseKeyText.Text = isAgent ? "***" : reader["license_key"]?.ToString() ?? "N/A";

                    string licenseType = reader["license_type"]?.ToString() ?? string.Empty;
                    LicenseTypeText.Text = isAgent
                        ? "***"
                        : !string.IsNullOrWhiteSpace(licenseType)
                            ? licenseType.ToUpper()
                            : "UNKNOWN";

                    // A licence type of "lifetime", in any letter case, shows "Lifetime" instead
                    // of a date; otherwise the expiry goes through TryFormatDateOnly.
                    LicenseExpiryText.Text = isAgent
                        ? "***"
                        : licenseType.Equals("lifetime", StringComparison.OrdinalIgnoreCase)
                            ? "Lifetime"
                            : TryFormatDateOnly(reader["license_expiry"]?.ToString());

                    // A blank or NULL license_status (DBNull converts to an empty string) falls
                    // back to the general status column.
                    LicenseStatusText.Text = isAgent
                        ? "***"
                        : string.IsNullOrWhiteSpace(reader["license_status"]?.ToString())
                            ? reader["status"]?.ToString() ?? "N/A"
                            : reader["license_status"]?.ToString();
                }
                else
                {
                    // No matching row: owners see placeholder text, while everyone else still sees
                    // "***".
                    bool isAgent = CurrentUser.Instance == null || !CurrentUser.Instance.is_owner;
                    PharmacyNameText.Text = isAgent ? "***" : "No Grocary License found";
                    LicenseKeyText.Text = isAgent ? "***" : "-";
                    LicenseExpiryText.Text = isAgent ? "***" : "-";
                    LicenseStatusText.Text = isAgent ? "***" : "-";
                }
            }
            catch (Exception ex)
            {
                // The exception text is shown in the status field; the other labels keep their
                // earlier values.
                PharmacyNameText.Text = "Error loading pharmacy info";
                LicenseStatusText.Text = ex.Message;
            }
        }

        /// <summary>
        /// Visibility depends only on UserService.CanCreateSubordinateUser; a visible button is
        /// also handed to the demo-mode guard.
        /// </summary>
        private void CheckUserPermissions()
        {
            // Only show create user button if user is admin or owner
            bool canCreateUsers = CurrentUser.Instance != null &&
                 UserService.CanCreateSubordinateUser(CurrentUser.Instance);
            CreateUserButton.Visibility = canCreateUsers ? Visibility.Visible : Visibility.Collapsed;

            if (canCreateUsers)
                Services.DemoMode.ProtectUpdateButton(CreateUserButton);
        }

        /// <summary>
        /// Each row's edit button gets the demo-mode guard as it loads, because the grid creates
        /// these buttons per row rather than in the constructor.
        /// </summary>
        private void UserEditButton_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is Button button)
                Services.DemoMode.ProtectUpdateButton(button);
        }

        /// <summary>
        /// Returns "N/A" for blank input, the yyyy-MM-dd form when DateTime.TryParse succeeds under
        /// the current culture, and the raw text unchanged when it cannot be parsed.
        /// </summary>
        private string TryFormatDateOnly(string rawValue)
        {
            if (string.IsNullOrWhiteSpace(rawValue))
                return "N/A";

            if (DateTime.TryParse(rawValue, out DateTime parsed))
                return parsed.ToString("yyyy-MM-dd");

            return rawValue;
        }

        private void CreateUserButton_Click(object sender, RoutedEventArgs e)
        {
            // When demo mode blocks the action, no dialog opens; otherwise the list reloads only
            // if the dialog returns true.
            if (Services.DemoMode.BlockEditOrDelete()) return;

            var window = new CreateUserWindow { Owner = Window.GetWindow(this) };
            if (window.ShowDialog() == true)
            {
                LoadUsers();
                MessageBox.Show("User created successfully!", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void EditUser_Click(object sender, RoutedEventArgs e)
        {
            if (Services.DemoMode.BlockEditOrDelete()) return;

            // Row buttons carry their User as DataContext; clicks from anything else are ignored.
            if (!(sender is Button button) || !(button.DataContext is User user))
                return;

            // A row is the current account when the Id matches, or when the usernames match
            // case-insensitively with neither blank; in both cases the employee flag must also
            // agree, so an employee row and a user row sharing an Id or name are not confused.
            bool isSameUserAccount = CurrentUser.Instance != null
                && ((CurrentUser.UserId == user.Id && CurrentUser.Instance.IsEmployee == user.IsEmployee)
                    || (!string.IsNullOrWhiteSpace(CurrentUser.Instance.Username)
                        && !string.IsNullOrWhiteSpace(user.Username)
                        && string.Equals(CurrentUser.Instance.Username, user.Username, StringComparison.OrdinalIgnoreCase)
                        && CurrentUser.Instance.IsEmployee == user.IsEmployee));

            // Allow admin/owner users to change passwords
            bool canManageUsers = CurrentUser.Instance != null &&
                                 Services.PermissionHelper.CanManageUserPermissions(CurrentUser.Instance);

            // Users who may manage permissions can open the password dialog for any listed row;
            // everyone else only for their own.
            if (!canManageUsers && !isSameUserAccount)
            {
                MessageBox.Show("You can only edit your own profile.");
                return;
            }

            var window = new ChangePasswordWindow(user) { Owner = Window.GetWindow(this) };
            if (window.ShowDialog() == true)
            {
                LoadUsers();
            }
        }
    }
}
