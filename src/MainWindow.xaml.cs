/*
 * Hosts the main shell window: a sidebar of navigation buttons and a content frame that shows one
 * page at a time. At construction it reads the application version, greets the current user, hides
 * and disables each sidebar button the user lacks permission for, and then opens a starting page.
 * Most click handlers build a new page, navigate the frame to it and call SetActiveButton, which
 * swaps styles so only one button looks active. Permission checks, the audit log, demo-mode guards
 * and the discount and tax settings are delegated to helper services. The active button is the
 * only state shared between handlers.
 */
using System.Windows;
using System.Windows.Controls;
using OBRENEX.Services;
using OBRENEX.Views;
using System;
using OBRENEX.Models;
using System.Collections.Generic;


namespace OBRENEX
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The sidebar button currently drawn with an active style. It stays null until the first
        /// SetActiveButton call and is what gets its normal style back on the next call.
        /// </summary>
        private Button? _activeButton;

        /// <summary>
        /// Has a private setter and no change notification, so a binding only sees the value it
        /// holds when the binding is evaluated.
        /// </summary>
        public string AppVersion { get; private set; }

        public MainWindow()
        {
            try
            {
                // Assigned before InitializeComponent, so anything that reads AppVersion while the
                // XAML loads already finds the value.
                AppVersion = GetAppVersion();
                InitializeComponent();
                UserInfoText.Text = $"Welcome, {CurrentUser.Instance.Username}";
                // Needs the named elements created by InitializeComponent, so it must come after
                // it.
                SetSyncStatus("Ready", true);

                // Runs before any page is opened, so the button highlighted below has already had
                // its visibility set. If the user can neither sell nor view the dashboard, no page
                // is loaded and no button is highlighted.
                ApplySidebarPermissions();

                // The opening page follows the sales permission. Users who can sell land on Sales,
                // and everyone else with dashboard permission lands on the Dashboard.
                if (PermissionHelper.CanProcessSales(CurrentUser.Instance))
                {
                    LoadSales();
                    SetActiveButton(SalesBtn);
                }
                else if (PermissionHelper.CanViewDashboard(CurrentUser.Instance))
                {
                    LoadDashboard();
                    SetActiveButton(DashboardBtn);
                }
            }
            catch (Exception ex)
            {
                // Shows the error and then rethrows it, so construction still fails and the caller
                // never gets a half-built window.
                MessageBox.Show("Error opening main window:\n" + ex.Message + "\n\nSee Output window for stack trace.", "Startup Error", MessageBoxButton.OK, MessageBoxImage.Error);
                throw;
            }
        }

        /// <summary>
        /// Shows a short status message in the sidebar. For example, ("Ready", true) shows green
        /// text, ("Syncing") shows yellow-toned text, and null or blank text clears it and
        /// collapses the element.
        /// </summary>
        public void SetSyncStatus(string text, bool success = false)
        {
            // The named element is null until InitializeComponent has run, and this method is
            // public, so an early call returns quietly instead of throwing.
            if (SyncStatusText == null)
            {
                return;
            }

            SyncStatusText.Text = text ?? string.Empty;
            SyncStatusText.Foreground = success ? System.Windows.Media.Brushes.LightGreen : System.Windows.Media.Brushes.LightGoldenrodYellow;
            SyncStatusText.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Tries three sources in order: the entry assembly's file version, then its assembly
        /// version, then the literal "1.0.0". An exception at any stage falls through to the next
        /// source instead of escaping.
        /// </summary>
        private string GetAppVersion()
        {
            try
            {
                var entryAssembly = System.Reflection.Assembly.GetEntryAssembly();
                if (entryAssembly != null)
                {
                    try
                    {
                        // Reads the version resource of the file on disk. A blank result or an
                        // exception moves on to the assembly version below.
                        var fileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(entryAssembly.Location)?.FileVersion;
                        if (!string.IsNullOrWhiteSpace(fileVersion))
                            return fileVersion;
                    }
                    catch { }

                    var assemblyVersion = entryAssembly.GetName()?.Version?.ToString();
                    if (!string.IsNullOrWhiteSpace(assemblyVersion))
                        return assemblyVersion;
                }
            }
            catch
            {
            }
            // Reached when there is no entry assembly, both lookups are blank, or the outer lookup
            // throws.
            return "1.0.0";
        }

        /// <summary>
        /// Each permission decides both Visibility and IsEnabled of its button, so a denied button
        /// is collapsed and also refuses input. Buttons not named here keep whatever visibility the
        /// XAML gives them.
        /// </summary>
        private void ApplySidebarPermissions()
        {
            var canSales = PermissionHelper.CanProcessSales(CurrentUser.Instance);
            SalesBtn.Visibility = canSales ? Visibility.Visible : Visibility.Collapsed;
            SalesBtn.IsEnabled = canSales;

            // The sales permission drives two controls: the sidebar entry and the separate
            // SaleButton.
            SaleButton.Visibility = canSales ? Visibility.Visible : Visibility.Collapsed;
            SaleButton.IsEnabled = canSales;

            var canCustomers = PermissionHelper.CanManageCustomers(CurrentUser.Instance);
            CustomersBtn.Visibility = canCustomers ? Visibility.Visible : Visibility.Collapsed;
            CustomersBtn.IsEnabled = canCustomers;

            var canSuppliers = PermissionHelper.CanManageSuppliers(CurrentUser.Instance);
            SuppliersBtn.Visibility = canSuppliers ? Visibility.Visible : Visibility.Collapsed;
            SuppliersBtn.IsEnabled = canSuppliers;

            var canUsers = PermissionHelper.CanManageUsers(CurrentUser.Instance);
            UsersBtn.Visibility = canUsers ? Visibility.Visible : Visibility.Collapsed;
            UsersBtn.IsEnabled = canUsers;

            // User logs have no PermissionHelper check. They need a non-null user who is an owner
            // and whose Role equals "admin", ignoring case, so "Admin" passes but "administrator"
            // does not. UserLogsBtn_Click repeats the same test.
            var canUserLogs = CurrentUser.Instance != null
                              && CurrentUser.Instance.is_owner
                              && string.Equals(CurrentUser.Instance.Role, "admin", StringComparison.OrdinalIgnoreCase);
            UserLogsBtn.Visibility = canUserLogs ? Visibility.Visible : Visibility.Collapsed;
            UserLogsBtn.IsEnabled = canUserLogs;

            // The entry shows if the user holds any one of add, edit or delete. The brand and unit
            // entries below follow the same rule.
            var canCategories = PermissionHelper.CanAddCategory(CurrentUser.Instance) || PermissionHelper.CanEditCategory(CurrentUser.Instance) || PermissionHelper.CanDeleteCategory(CurrentUser.Instance);
            CategoriesBtn.Visibility = canCategories ? Visibility.Visible : Visibility.Collapsed;
            CategoriesBtn.IsEnabled = canCategories;

            var canBrands = PermissionHelper.CanAddBrand(CurrentUser.Instance) || PermissionHelper.CanEditBrand(CurrentUser.Instance) || PermissionHelper.CanDeleteBrand(CurrentUser.Instance);
            BrandsBtn.Visibility = canBrands ? Visibility.Visible : Visibility.Collapsed;
            BrandsBtn.IsEnabled = canBrands;

            var canUnitTypes = PermissionHelper.CanAddUnit(CurrentUser.Instance) || PermissionHelper.CanEditUnit(CurrentUser.Instance) || PermissionHelper.CanDeleteUnit(CurrentUser.Instance);
            UnitTypesBtn.Visibility = canUnitTypes ? Visibility.Visible : Visibility.Collapsed;
            UnitTypesBtn.IsEnabled = canUnitTypes;

            var canPurchase = PermissionHelper.CanManagePurchase(CurrentUser.Instance);
            PurchaseBtn.Visibility = canPurchase ? Visibility.Visible : Visibility.Collapsed;
            PurchaseBtn.IsEnabled = canPurchase;

            var canReturns = PermissionHelper.CanManageReturns(CurrentUser.Instance);
            SalesReturnsBtn.Visibility = canReturns ? Visibility.Visible : Visibility.Collapsed;
            SalesReturnsBtn.IsEnabled = canReturns;

            var canBackup = PermissionHelper.CanManageCloudBackup(CurrentUser.Instance);
            BackupBtn.Visibility = canBackup ? Visibility.Visible : Visibility.Collapsed;
            BackupBtn.IsEnabled = canBackup;
            if (canBackup)
            {
                // Applied only when backup is allowed, whereas LANSetupBtn below gets the same
                // call whatever the user's permissions are.
                DemoMode.ProtectUpdateButton(BackupBtn);
            }

            DemoMode.ProtectUpdateButton(LANSetupBtn);

            var canSettings = PermissionHelper.CanManageSettings(CurrentUser.Instance);
            SettingsBtn.Visibility = canSettings ? Visibility.Visible : Visibility.Collapsed;
            SettingsBtn.IsEnabled = canSettings;

            var canDashboard = PermissionHelper.CanViewDashboard(CurrentUser.Instance);
            DashboardBtn.Visibility = canDashboard ? Visibility.Visible : Visibility.Collapsed;
            DashboardBtn.IsEnabled = canDashboard;

            var canDiscountTax = PermissionHelper.CanManageDiscountTax(CurrentUser.Instance);
            DiscountPopupBtn.Visibility = canDiscountTax ? Visibility.Visible : Visibility.Collapsed;
            DiscountPopupBtn.IsEnabled = canDiscountTax;
        }

        // Set active button and update styles
        private void SetActiveButton(Button? button)
        {
            // Restores the previous button's normal style first. A Tag of "Submenu" picks the
            // submenu variant, so nested buttons keep their indented look when they lose focus.
            if (_activeButton != null)
            {
                // Determine if previous active button is a submenu button
                string prevStyleKey = (_activeButton.Tag?.ToString() == "Submenu") ? "SubmenuSidebarButtonStyle" : "SidebarButtonStyle";
                _activeButton.Style = (Style)FindResource(prevStyleKey);
            }
            _activeButton = button;
            // Determine if new active button is a submenu button
            string activeStyleKey = (_activeButton!.Tag?.ToString() == "Submenu") ? "ActiveSubmenuSidebarButtonStyle" : "ActiveSidebarButtonStyle";
            _activeButton.Style = (Style)FindResource(activeStyleKey);
        }

        // Dashboard
        private void DashboardBtn_Click(object sender, RoutedEventArgs e)
        {
            LoadDashboard();
            SetActiveButton(DashboardBtn);
        }

        // Sales
        private void SalesBtn_Click(object sender, RoutedEventArgs e)
        {
            // Each click builds a new page instance, so nothing entered on an earlier visit to a
            // page carries over.
            ContentFrame.Navigate(new SalesPage());
            SetActiveButton(SalesBtn);
        }

        // Sales Returns
        private void SalesReturnsBtn_Click(object sender, RoutedEventArgs e)
        {
            ContentFrame.Navigate(new SalesReturnsPage());
            SetActiveButton(SalesReturnsBtn);
        }

        // Return History
        private void ReturnHistoryBtn_Click(object sender, RoutedEventArgs e)
        {
            ContentFrame.Navigate(new ReturnHistoryPage());
            SetActiveButton(ReturnHistoryBtn);
        }

        // Product Management Dropdown
        private void ProductManagementBtn_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the submenu. A collapsed menu shows ">" and an open one shows "⌄". The
            // parent button itself becomes the highlighted one even though no page changes.
            bool isVisible = ProductManagementDropdown.Visibility == Visibility.Visible;
            ProductManagementDropdown.Visibility = isVisible ? Visibility.Collapsed : Visibility.Visible;
            ProductMgmtArrowSymbol.Text = isVisible ? ">" : "⌄";
            SetActiveButton(ProductManagementBtn);
        }

        // Product List
        private void ProductListBtn_Click(object sender, RoutedEventArgs e)
        {
            ContentFrame.Navigate(new ProductsPage());
            SetActiveButton(ProductListBtn);
            // Forces the parent dropdown open, so the submenu button that is now highlighted stays
            // visible even if the user reached it some other way.
            ProductManagementDropdown.Visibility = Visibility.Visible;
            ProductMgmtArrowSymbol.Text = "⌄";
        }

        // Categories
        private void CategoriesBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Repeats the sidebar's any-of-three permission test at click time and shows a
                // warning instead of navigating, so the page never opens for a user without the
                // right.
                if (!PermissionHelper.CanAddCategory(CurrentUser.Instance) &&
                    !PermissionHelper.CanEditCategory(CurrentUser.Instance) &&
                    !PermissionHelper.CanDeleteCategory(CurrentUser.Instance))
                {
                    System.Windows.MessageBox.Show("You do not have permission to manage categories.", "Permission denied", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                ContentFrame.Navigate(new OBRENEX.Views.CategoriesPage());
                SetActiveButton(CategoriesBtn);
                ProductManagementDropdown.Visibility = Visibility.Visible;
                ProductMgmtArrowSymbol.Text = "⌄";
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Failed to open Categories: " + ex.Message, "Navigation Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        // Brands
        private void BrandsBtn_Click(object sender, RoutedEventArgs e)
        {
            ContentFrame.Navigate(new OBRENEX.Views.BrandsPage());
            SetActiveButton(BrandsBtn);
            ProductManagementDropdown.Visibility = Visibility.Visible;
            ProductMgmtArrowSymbol.Text = "⌄";
        }

        // Unit Types
        private void UnitTypesBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // ContentFrame is a named element that is only null before InitializeComponent.
                // Here a null frame gets a message instead of an exception.
                if (ContentFrame == null)
                {
                    System.Windows.MessageBox.Show("Content frame is not available.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                ContentFrame.Navigate(new UnitTypesPage());
                SetActiveButton(UnitTypesBtn);
                ProductManagementDropdown.Visibility = Visibility.Visible;
                ProductMgmtArrowSymbol.Text = "⌄";
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Failed to open Units: " + ex.Message, "Navigation Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // Purchase
        private void PurchaseBtn_Click(object sender, RoutedEventArgs e)
        {
            ContentFrame.Navigate(new OBRENEX.Views.PurchasePage());
            SetActiveButton(PurchaseBtn);
        }

        // Purchase History
        private void PurchaseHistoryBtn_Click(object sender, RoutedEventArgs e)
        {
            // Unlike its sibling handlers, this one highlights the button before navigating.
            SetActiveButton(PurchaseHistoryBtn);
            ContentFrame.Navigate(new PurchaseHistoryPage());
        }

        // Customers
        private void CustomersBtn_Click(object sender, RoutedEventArgs e)
        {
            ContentFrame.Navigate(new OBRENEX.Views.CustomersPage());
            SetActiveButton(CustomersBtn);
        }

        // Suppliers
        private void SuppliersBtn_Click(object sender, RoutedEventArgs e)
        {
            ContentFrame.Navigate(new OBRENEX.Views.SuppliersPage());
            SetActiveButton(SuppliersBtn);
        }

        // All Menus Dropdown
        private void AllMenusBtn_Click(object sender, RoutedEventArgs e)
        {
            bool isVisible = AllMenusDropdown.Visibility == Visibility.Visible;
            AllMenusDropdown.Visibility = isVisible ? Visibility.Collapsed : Visibility.Visible;
            AllMenusArrowSymbol.Text = isVisible ? ">" : "⌄";
            SetActiveButton(AllMenusBtn);
        }

        // Sales History
        private void SalesHistoryBtn_Click(object sender, RoutedEventArgs e)
        {
            ContentFrame.Navigate(new OBRENEX.Views.SalesHistoryPage());
            SetActiveButton(SalesHistoryBtn);
        }

        private void ShortcutsSidebarBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ContentFrame.Navigate(new OBRENEX.Views.ShortcutsPage());
                SetActiveButton(ShortcutsSidebarBtn);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Could not open Shortcuts: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // Users
        private void UsersBtn_Click(object sender, RoutedEventArgs e)
        {
            ContentFrame.Navigate(new OBRENEX.Views.UsersPage());
            SetActiveButton(UsersBtn);
        }

        private void UserLogsBtn_Click(object sender, RoutedEventArgs e)
        {
            // Same owner-plus-admin test as ApplySidebarPermissions. Failing it returns silently,
            // with no message.
            if (CurrentUser.Instance == null
                || !CurrentUser.Instance.is_owner
                || !string.Equals(CurrentUser.Instance.Role, "admin", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            ContentFrame.Navigate(new OBRENEX.Views.UserLogsPage());
            SetActiveButton(UserLogsBtn);
        }

        // Settings
        private void SettingsBtn_Click(object sender, RoutedEventArgs e)
        {
            // Toggles the settings submenu the same way as the product and all-menus dropdowns.
            bool isVisible = SettingsDropdown.Visibility == Visibility.Visible;
            SettingsDropdown.Visibility = isVisible ? Visibility.Collapsed : Visibility.Visible;
            SettingsArrowSymbol.Text = isVisible ? ">" : "⌄";
            SetActiveButton(SettingsBtn);
        }
        private void BusinessInfoBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ContentFrame.Navigate(new OBRENEX.Views.SettingsPage());
                SetActiveButton(BusinessInfoBtn);
                SettingsDropdown.Visibility = Visibility.Visible;
                SettingsArrowSymbol.Text = "⌄";
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Could not open Business Info: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void LANSetupBtn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // When the demo-mode check returns true, the handler stops before any navigation
                // or highlight change.
                if (DemoMode.BlockEditOrDelete())
                {
                    return;
                }

                ContentFrame.Navigate(new OBRENEX.Views.MySQLConfigurationPage());
                SetActiveButton(LANSetupBtn);
                SettingsDropdown.Visibility = Visibility.Visible;
                SettingsArrowSymbol.Text = "⌄";
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Could not open LAN setup: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void WhatsAppButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var url = "https://wa.me/+15550100000";
                // UseShellExecute hands the link to the system's default handler. Without it,
                // Process.Start would try to run the text as an executable.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Could not open WhatsApp link: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // Backup
        private void BackupBtn_Click(object sender, RoutedEventArgs e)
        {
            // A failure while building the backup page is shown in a message box, so the main
            // window stays open.
            try
            {
                ContentFrame.Navigate(new OBRENEX.Views.GoogleDriveConfigurationPage());
                SetActiveButton(BackupBtn);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Could not open Cloud Backup: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // Load Dashboard
        private void LoadDashboard()
        {
            // Only navigates. Callers highlight the matching button themselves, as the constructor
            // does.
            ContentFrame.Navigate(new DashboardPage());
        }

        // Load Sales by default
        private void LoadSales()
        {
            ContentFrame.Navigate(new SalesPage());
        }

        private void SaleButton_Click(object sender, RoutedEventArgs e)
        {
            // The separate sale shortcut opens a new sales page and highlights the sidebar
            // SalesBtn, so both entry points show the same active state.
            ContentFrame.Navigate(new SalesPage());
            SetActiveButton(SalesBtn);
        }

        private void CalculatorButton_Click(object sender, RoutedEventArgs e)
        {
            var calculatorWindow = new CalculatorWindow();
            // Setting Owner keeps the calculator above this window. ShowDialog blocks input here
            // until the calculator closes.
            calculatorWindow.Owner = this;
            calculatorWindow.ShowDialog();
        }

        private void LogoutButton_Click(object sender, RoutedEventArgs e)
        {
            var user = CurrentUser.Instance;
            // The logout is only audited when a user is signed in. The empty strings fill the
            // service's remaining detail fields, and "Success" is passed as the outcome.
            if (user != null)
            {
                var auditLogService = new AuditLogService();
                auditLogService.TryLogAction(
                    user.Id,
                    user.Username,
                    "Logout",
                    "Authentication",
                    user.Id,
                    "User signed out",
                    "",
                    "",
                    "",
                    "Success"
                );
            }
            // The session is cleared before the login window is built, so the new window starts
            // with no current user.
            CurrentUser.Clear();
            var loginWindow = new OBRENEX.Views.LoginWindow();
            // The login window is shown before this window closes. If the application shuts down
            // when its last window closes, this order keeps it running.
            loginWindow.Show();
            this.Close();
        }

        private void DiscountPopupBtn_Click(object sender, RoutedEventArgs e)
        {
            // Builds a modal dialog in code. It shows the stored discount type, discount value and
            // tax percent, and saves them back for the current user.
            var popup = new Window
            {
                Title = "Discount & Tax Settings",
                Width = 380,
                Height = 320,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize
            };

            var scrollViewer = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };

            var panel = new StackPanel { Margin = new Thickness(20) };
            scrollViewer.Content = panel;

            // Defaults used when loading fails: "Fixed", 0 and 0. The empty catch below keeps
            // them, so the dialog still opens.
            string discType = "Fixed";
            decimal discVal = 0;
            decimal taxVal = 0;
            try
            {
                // Uses the same identity fallbacks as the save below: user_uuid or "", and
                // user_id, then Id, then 0. This keeps the load and the save pointed at the same
                // record.
                var settings = DiscountTaxSettingsService.GetSettingsByPharmacy(CurrentUser.Instance?.user_uuid ?? "", CurrentUser.Instance?.user_id ?? CurrentUser.Instance?.Id ?? 0);
                discType = settings.DiscountType;
                discVal = settings.DiscountValue;
                taxVal = settings.TaxPercent;
            }
            catch {}

            panel.Children.Add(new TextBlock { Text = "Discount Type:", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 5) });
            var typeCombo = new ComboBox { Height = 32, VerticalContentAlignment = VerticalAlignment.Center };
            typeCombo.Items.Add("Fixed");
            typeCombo.Items.Add("Percentage");
            // The stored type only matches an item with exactly the same string. For example,
            // "percentage" in lower case matches nothing, SelectedItem stays null, and the next
            // line falls back to "Fixed".
            typeCombo.SelectedItem = string.IsNullOrWhiteSpace(discType) ? "Fixed" : discType;
            if (typeCombo.SelectedItem == null) typeCombo.SelectedIndex = 0;
            panel.Children.Add(typeCombo);

            panel.Children.Add(new TextBlock { Text = "Discount Value:", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 15, 0, 5) });
            // Formatted with the current culture. decimal.TryParse in the save handler reads back
            // in that same culture.
            var discountBox = new TextBox { Text = discVal.ToString(), Height = 32, Padding = new Thickness(8, 4, 8, 4), VerticalContentAlignment = VerticalAlignment.Center };
            panel.Children.Add(discountBox);

            panel.Children.Add(new TextBlock { Text = "Tax %:", FontWeight = FontWeights.Bold, Margin = new Thickness(0, 15, 0, 5) });
            var taxBox = new TextBox { Text = taxVal.ToString(), Height = 32, Padding = new Thickness(8, 4, 8, 4), VerticalContentAlignment = VerticalAlignment.Center };
            panel.Children.Add(taxBox);

            var btnPanel = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 25, 0, 0) };
            // Both styles are looked up in application resources, and FindResource throws if
            // either is missing, so the dialog would not open.
            var cancelBtn = new Button { Content = "✕ Cancel", Width = 130, Height = 35, Margin = new Thickness(0, 0, 10, 0), Style = (Style)Application.Current.FindResource("DangerButtonStyle") };
            var saveBtn = new Button { Content = "✓ Save", Width = 130, Height = 35, Style = (Style)Application.Current.FindResource("SaveButtonStyle") };
            
            // The save handler reads the controls when Save is clicked, not when the dialog was
            // built, so it picks up any edits the user made.
            saveBtn.Click += (s, ev) =>
            {
                try
                {
                    var type = typeCombo.SelectedItem?.ToString() ?? "Fixed";
                    // A failed parse leaves the out value at zero. For example, "abc" in the
                    // discount box is saved as a discount of 0, with no warning.
                    decimal.TryParse(discountBox.Text, out var disc);
                    decimal.TryParse(taxBox.Text, out var tax);
                    
                    var settings = new OBRENEX.Models.DiscountTaxSetting {
                        UserId = CurrentUser.Instance?.user_id ?? CurrentUser.Instance?.Id ?? 0,
                        UserUuid = CurrentUser.Instance?.user_uuid ?? "",
                        DiscountType = type,
                        DiscountValue = disc,
                        TaxPercent = tax
                    };
                    // The dialog only closes when the service reports success. A false result or
                    // an exception leaves it open with the user's input intact.
                    if (DiscountTaxSettingsService.SaveSettings(settings))
                    {
                        MessageBox.Show("Discount & Tax settings saved successfully!", "Success");
                        popup.Close();
                    }
                    else
                    {
                        MessageBox.Show("Error saving settings.", "Error");
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error saving: " + ex.Message, "Error");
                }
            };
            // Cancel closes the dialog without calling the settings service.
            cancelBtn.Click += (s, ev) => popup.Close();

            btnPanel.Children.Add(cancelBtn);
            btnPanel.Children.Add(saveBtn);
            panel.Children.Add(btnPanel);

            popup.Content = scrollViewer;
            // Modal: the calling click handler does not return until the dialog closes.
            popup.ShowDialog();
        }
    }
}
