/*
 * Code-behind for a WPF page that lists brands in a grid, adds them through an expander form,
 * edits them in a dialog built in code, and deletes them after confirmation. Every change goes
 * through BrandService and then calls LoadBrands, which rebuilds the shared brands collection
 * bound to BrandsGrid and numbers the rows from 1. Search reloads the full list and then narrows
 * that collection in place. Permissions from PermissionHelper for CurrentUser.Instance decide
 * whether the add form is shown, and each handler checks them again before acting.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using OBRENEX.Database;
using OBRENEX.Models;
using OBRENEX.Services;

namespace OBRENEX.Views
{
    public partial class BrandsPage : Page
    {
        private readonly BrandService brandService;
        /// <summary>
        /// The same instance stays bound to BrandsGrid for the life of the page; methods clear and
        /// refill it rather than replace it, so the grid follows without re-binding.
        /// </summary>
        private ObservableCollection<BrandListItem> brands;

        /// <summary>
        /// Computed on each read for XAML bindings, since DataContext is the page itself; no change
        /// notification is raised if permissions change later.
        /// </summary>
        public bool CanAddBrandPermission => PermissionHelper.CanAddBrand(CurrentUser.Instance);
        public bool CanEditBrandPermission => PermissionHelper.CanEditBrand(CurrentUser.Instance);
        public bool CanDeleteBrandPermission => PermissionHelper.CanDeleteBrand(CurrentUser.Instance);

        public BrandsPage()
        {
            InitializeComponent();
            // Makes the permission properties above reachable from bindings on the page.
            DataContext = this;
            brandService = new BrandService();

            // Must exist and be bound before LoadBrands fills it.
            brands = new ObservableCollection<BrandListItem>();
            BrandsGrid.ItemsSource = brands;

            LoadBrands();
            // Runs once at construction, so the add form stays hidden and disabled for users
            // without add permission.
            CheckBrandPermissions();
        }

        private void CheckBrandPermissions()
        {
            bool canAdd = PermissionHelper.CanAddBrand(CurrentUser.Instance);
            AddBrandExpander.IsEnabled = canAdd;
            AddBrandExpander.Visibility = canAdd ? Visibility.Visible : Visibility.Collapsed;
        }

        private void AddBrandHeader_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            AddBrandExpander.IsExpanded = !AddBrandExpander.IsExpanded;
            // Marks the click handled so it is not routed further up the element tree.
            e.Handled = true;
        }

        private void LoadBrands()
        {
            // The loading scope is disposed when the using block ends, including when an exception
            // is caught inside.
            using (LoadingService.BeginScope("Loading Brands..."))
            {
                try
                {
                    brands.Clear();
                    var list = brandService.GetAllBrands();
                    // SerialNumber is only the display row number, 1 to n in service order, and is
                    // separate from the database Id.
                    int counter = 1;
                    foreach (var b in list)
                    {
                        brands.Add(new BrandListItem
                        {
                            SerialNumber = counter++,
                            Id = b.Id,
                            Name = b.Name,
                            Status = b.Status
                        });
                    }
                    TotalBrandsText.Text = list.Count.ToString();
                }
                catch (Exception ex)
                {
                    // Because Clear already ran, a failed load can leave the grid empty or partly
                    // filled.
                    MessageBox.Show("Error loading brands: " + ex.Message);
                }
            }
        }

        private void AddBrand_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Checked here as well, so the action is refused even though the form's visibility
                // was only set once.
                if (!PermissionHelper.CanAddBrand(CurrentUser.Instance))
                {
                    MessageBox.Show("You do not have permission to add brands.");
                    return;
                }

                string name = BrandNameBox.Text.Trim();
                // Falls back to "Active" when nothing is selected or the selected item is not a
                // ComboBoxItem.
                string status = (BrandStatusBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Active";

                // The name was trimmed first, so whitespace-only input is rejected here as empty.
                if (string.IsNullOrWhiteSpace(name))
                {
                    MessageBox.Show("Please enter a brand name.");
                    return;
                }

                // IsActive is derived from the status text ignoring case: "Active" gives true,
                // "Inactive" gives false.
                brandService.AddBrand(new Brand
                {
                    Name = name,
                    Status = status,
                    IsActive = status.Equals("Active", StringComparison.OrdinalIgnoreCase),
                    CreatedDate = DateTime.Now
                });
                MessageBox.Show("Brand saved successfully.");
                BrandNameBox.Clear();
                // Resets the status box to its first item for the next entry.
                BrandStatusBox.SelectedIndex = 0;
                // Shows the full list again, even if SearchBox still holds filter text.
                LoadBrands();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error saving brand: " + ex.Message);
            }
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                string filter = SearchBox.Text.Trim();
                // Each keystroke reloads from the service and then filters the in-memory rows, so
                // matches never come from an earlier filtered state.
                LoadBrands();

                if (!string.IsNullOrWhiteSpace(filter))
                {
                    // Matches are copied with ToList before Clear, because the query reads from
                    // brands. Example: filter "ac" keeps "Acme" and "Tacos", renumbered 1 and 2.
                    var filtered = brands.Where(x => x.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                    brands.Clear();
                    int counter = 1;
                    foreach (var item in filtered)
                    {
                        item.SerialNumber = counter++;
                        brands.Add(item);
                    }
                    // When the filter is empty, the total set by LoadBrands is left as is.
                    TotalBrandsText.Text = filtered.Count.ToString();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error searching brands: " + ex.Message);
            }
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            SearchBox.Clear();
            // Clearing a non-empty box raises TextChanged, which already reloads; this call covers
            // the case where the box was already empty.
            LoadBrands();
        }

        private void EditBrand_Click(object sender, RoutedEventArgs e)
        {
            try { if (!PermissionHelper.CanEditBrand(CurrentUser.Instance)) { MessageBox.Show("You do not have permission to edit brands."); return; }
                var btn = sender as Button;
                // Each row button carries its BrandListItem in Tag.
                var item = (btn)?.Tag as BrandListItem;
                if (item == null) return;

                // Fetches the stored Brand by Id so the dialog edits all current fields, not just
                // the grid row's copy.
                var brand = brandService.GetAllBrands().FirstOrDefault(x => x.Id == item.Id);
                if (brand == null) return;

                var editWindow = new Window { Title = "Edit Brand", Width = 420, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize };
                var panel = new StackPanel { Margin = new Thickness(20) };

                panel.Children.Add(new TextBlock { Text = "Brand Name", FontWeight = FontWeights.Bold, Margin = new Thickness(0,0,0,5) });
                var nameBox = new TextBox { Text = brand.Name, Height = 32, Padding = new Thickness(8,5,8,5), Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
                panel.Children.Add(new Border { CornerRadius = new System.Windows.CornerRadius(5), Background = Brushes.White, BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(209,213,219)), BorderThickness = new Thickness(1), Height = 38, Child = nameBox });

                panel.Children.Add(new TextBlock { Text = "Status", FontWeight = FontWeights.Bold, Margin = new Thickness(0,15,0,5) });
                var statusBox = new ComboBox { Height = 32, Padding = new Thickness(8,5,8,5), Background = Brushes.White, BorderThickness = new Thickness(0) };
                statusBox.Items.Add("Active"); statusBox.Items.Add("Inactive");
                // Only an exact "Active" or "Inactive" status selects an item; otherwise nothing
                // is selected and saving falls back to "Active".
                statusBox.SelectedItem = brand.Status;
                panel.Children.Add(new Border { CornerRadius = new System.Windows.CornerRadius(5), Background = Brushes.White, BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(209,213,219)), BorderThickness = new Thickness(1), Height = 38, Child = statusBox });

                var btnPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0,20,0,0) };
                var cancelBtn = new Button { Content = "✕ Cancel", Width = 120, Height = 34, Margin = new Thickness(0,0,10,0), Cursor = System.Windows.Input.Cursors.Hand };
                // A failed style lookup is ignored, so the button keeps default styling.
                try { cancelBtn.Style = (Style)Application.Current.FindResource("DangerButtonStyle"); } catch { }
                cancelBtn.Click += (s, ev) => editWindow.Close();
                var saveBtn = new Button { Content = "✓ Save", Width = 120, Height = 34, Cursor = System.Windows.Input.Cursors.Hand };
                try { saveBtn.Style = (Style)Application.Current.FindResource("SaveButtonStyle"); } catch { }
                OBRENEX.Services.DemoMode.ProtectUpdateButton(saveBtn);
                // Changes the fetched brand in place and then saves it; the window closes only on
                // success, so a failed update leaves the dialog open to try again.
                saveBtn.Click += (s, ev) => {
                    try
                    {
                        if (string.IsNullOrWhiteSpace(nameBox.Text)) { System.Windows.MessageBox.Show("Please enter a brand name."); return; }
                        brand.Name = nameBox.Text.Trim();
                        brand.Status = statusBox.SelectedItem?.ToString() ?? "Active";
                        brand.IsActive = brand.Status.Equals("Active", StringComparison.OrdinalIgnoreCase);
                        brandService.UpdateBrand(brand);
                        System.Windows.MessageBox.Show("Brand updated.");
                        LoadBrands();
                        editWindow.Close();
                    }
                    catch (Exception ex) { System.Windows.MessageBox.Show("Error updating brand: " + ex.Message); }
                };

                btnPanel.Children.Add(cancelBtn);
                btnPanel.Children.Add(saveBtn);
                panel.Children.Add(btnPanel);
                editWindow.Content = panel;
                // Modal: this call returns only after the dialog closes.
                editWindow.ShowDialog();
            }
            catch (Exception ex) { MessageBox.Show("Error opening edit dialog: " + ex.Message); }
        }

        private void DeleteBrand_Click(object sender, RoutedEventArgs e)
        {
            try {
                // The demo-mode check runs before the permission check and ends the handler when
                // it returns true.
                if (OBRENEX.Services.DemoMode.BlockEditOrDelete()) return;
                if (!PermissionHelper.CanDeleteBrand(CurrentUser.Instance)) { MessageBox.Show("You do not have permission to delete brands."); return; }
                var btn = sender as Button;
                var item = (btn)?.Tag as BrandListItem;
                if (item == null) return;

                // Any answer other than Yes cancels the delete.
                if (MessageBox.Show($"Are you sure you want to delete '{item.Name}'?",
                    "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

                brandService.DeleteBrand(item.Id);
                MessageBox.Show("Brand deleted.");
                LoadBrands();
            }
            catch (Exception ex) { MessageBox.Show("Error deleting brand: " + ex.Message); }
        }
    }
}
