/*
 * Code-behind for a WPF page that lists categories in a grid and supports adding, searching,
 * editing and deleting them. After each change through CategoryService the page calls
 * LoadCategories. That method clears the bound collection and refills it from the service,
 * numbering rows from 1, while a loading scope is open. Search reloads the full list and then
 * narrows the same collection in place by name. Add, edit and delete check PermissionHelper
 * against CurrentUser before acting; delete also checks DemoMode first, and the edit dialog's save
 * button is handed to DemoMode.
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
    public partial class CategoriesPage : Page
    {
        private readonly CategoryService categoryService;
        /// <summary>
        /// Bound once to CategoriesGrid.ItemsSource. It is cleared and refilled rather than
        /// replaced, so the grid keeps the same source.
        /// </summary>
        private ObservableCollection<CategoryListItem> categories;

        public CategoriesPage()
        {
            InitializeComponent();
            // Lets XAML bindings reach members of the page itself.
            DataContext = this;
            categoryService = new CategoryService();

            categories = new ObservableCollection<CategoryListItem>();
            CategoriesGrid.ItemsSource = categories;

            // Categories load before the permission check, so the grid fills even when the add
            // section is then hidden.
            LoadCategories();
            CheckCategoryPermissions();
        }

        private void CheckCategoryPermissions()
        {
            bool canAdd = PermissionHelper.CanAddCategory(CurrentUser.Instance);
            AddCategoryExpander.IsEnabled = canAdd;
            // Collapsed as well as disabled, so a user without add rights sees no add form;
            // AddCategory_Click checks the permission again anyway.
            AddCategoryExpander.Visibility = canAdd ? Visibility.Visible : Visibility.Collapsed;
        }

        private void AddCategoryHeader_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            AddCategoryExpander.IsExpanded = !AddCategoryExpander.IsExpanded;
            // Handling the click stops it from routing further up the element tree.
            e.Handled = true;
        }

        private void LoadCategories()
        {
            // The scope ends when the using block exits, even after an error, so the overlay does
            // not stay on.
            using (LoadingService.BeginScope("Loading Categories..."))
            {
                try
                {
                    categories.Clear();
                    var list = categoryService.GetAllCategories();
                    // SerialNumber is the row's position, not its Id. For example, three
                    // categories get 1, 2 and 3 whatever their Ids are.
                    int counter = 1;
                    foreach (var category in list)
                    {
                        categories.Add(new CategoryListItem
                        {
                            SerialNumber = counter++,
                            Id = category.Id,
                            Name = category.Name,
                            Status = category.Status
                        });
                    }
                    // The unfiltered total; SearchBox_TextChanged overwrites it while a filter is
                    // active.
                    TotalCategoriesText.Text = list.Count.ToString();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error loading categories: " + ex.Message);
                }
            }
        }

        private void AddCategory_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The permission is read from CurrentUser at click time, not from the state when
                // the page was built.
                if (!PermissionHelper.CanAddCategory(CurrentUser.Instance))
                {
                    MessageBox.Show("You do not have permission to add categories.");
                    return;
                }

                string name = CategoryNameBox.Text.Trim();
                // Takes the selected ComboBoxItem's content as the status; with no selection the
                // status is Active.
                string status = (CategoryStatusBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Active";

                if (string.IsNullOrWhiteSpace(name))
                {
                    MessageBox.Show("Please enter a category name.");
                    return;
                }

                // IsActive follows the status text: "Active" in any letter case gives true, and
                // any other text gives false.
                categoryService.AddCategory(new Category
                {
                    Name = name,
                    Status = status,
                    IsActive = status.Equals("Active", StringComparison.OrdinalIgnoreCase),
                    CreatedDate = DateTime.Now
                });
                MessageBox.Show("Category saved successfully.");
                CategoryNameBox.Clear();
                // Resets the form to its first status item before reloading.
                CategoryStatusBox.SelectedIndex = 0;
                LoadCategories();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error saving category: " + ex.Message);
            }
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                string filter = SearchBox.Text.Trim();
                // Reloading first makes each keystroke filter the full list rather than the
                // previous result; without it, deleting characters could never bring rows back.
                LoadCategories();

                if (!string.IsNullOrWhiteSpace(filter))
                {
                    // Case-insensitive substring match on the name; for example, "dri" keeps
                    // "Drinks" and "Soft Drinks". ToList copies the matches before Clear empties
                    // the collection they come from.
                    var filtered = categories.Where(x => x.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                    categories.Clear();
                    int counter = 1;
                    foreach (var item in filtered)
                    {
                        // Renumbers the kept rows 1 to n within the filtered view.
                        item.SerialNumber = counter++;
                        categories.Add(item);
                    }
                    TotalCategoriesText.Text = filtered.Count.ToString();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error searching categories: " + ex.Message);
            }
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            // Clearing the box first means the reload shows the full, unfiltered list.
            SearchBox.Clear();
            LoadCategories();
        }

        private void EditCategory_Click(object sender, RoutedEventArgs e)
        {
            try { if (!PermissionHelper.CanEditCategory(CurrentUser.Instance)) { MessageBox.Show("You do not have permission to edit categories."); return; }
                var btn = sender as Button;
                // Each row's button carries its CategoryListItem in Tag. Any other sender or Tag
                // ends the handler without a message.
                var item = (btn)?.Tag as CategoryListItem;
                if (item == null) return;

                // Fetches the stored entity by Id so the dialog edits the full record. If no
                // category has that Id any more, the handler returns.
                var category = categoryService.GetAllCategories().FirstOrDefault(x => x.Id == item.Id);
                if (category == null) return;

                var editWindow = new Window { Title = "Edit Category", Width = 420, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize };
                var panel = new StackPanel { Margin = new Thickness(20) };

                panel.Children.Add(new TextBlock { Text = "Category Name", FontWeight = FontWeights.Bold, Margin = new Thickness(0,0,0,5) });
                var nameBox = new TextBox { Text = category.Name, Height = 32, Padding = new Thickness(8,5,8,5), Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
                panel.Children.Add(new Border { CornerRadius = new System.Windows.CornerRadius(5), Background = Brushes.White, BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(209,213,219)), BorderThickness = new Thickness(1), Height = 38, Child = nameBox });

                panel.Children.Add(new TextBlock { Text = "Status", FontWeight = FontWeights.Bold, Margin = new Thickness(0,15,0,5) });
                var statusBox = new ComboBox { Height = 32, Padding = new Thickness(8,5,8,5), Background = Brushes.White, BorderThickness = new Thickness(0) };
                statusBox.Items.Add("Active"); statusBox.Items.Add("Inactive");
                // Selection matches by string equality, so a stored status other than Active or
                // Inactive leaves the box empty, and saving then stores Active.
                statusBox.SelectedItem = category.Status;
                panel.Children.Add(new Border { CornerRadius = new System.Windows.CornerRadius(5), Background = Brushes.White, BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(209,213,219)), BorderThickness = new Thickness(1), Height = 38, Child = statusBox });

                var btnPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0,20,0,0) };
                var cancelBtn = new Button { Content = "✕ Cancel", Width = 120, Height = 34, Margin = new Thickness(0,0,10,0), Cursor = System.Windows.Input.Cursors.Hand };
                // If FindResource throws, for example because the style is missing, the error is
                // ignored and the button keeps its default look.
                try { cancelBtn.Style = (Style)Application.Current.FindResource("DangerButtonStyle"); } catch { }
                cancelBtn.Click += (s, ev) => editWindow.Close();
                var saveBtn = new Button { Content = "✓ Save", Width = 120, Height = 34, Cursor = System.Windows.Input.Cursors.Hand };
                try { saveBtn.Style = (Style)Application.Current.FindResource("SaveButtonStyle"); } catch { }
                // The save button goes to DemoMode before its Click handler is attached.
                OBRENEX.Services.DemoMode.ProtectUpdateButton(saveBtn);
                saveBtn.Click += (s, ev) => {
                    try
                    {
                        if (string.IsNullOrWhiteSpace(nameBox.Text)) { System.Windows.MessageBox.Show("Please enter a category name."); return; }
                        // The fetched entity is changed only after the name passes the blank
                        // check.
                        category.Name = nameBox.Text.Trim();
                        category.Status = statusBox.SelectedItem?.ToString() ?? "Active";
                        category.IsActive = category.Status.Equals("Active", StringComparison.OrdinalIgnoreCase);
                        categoryService.UpdateCategory(category);
                        System.Windows.MessageBox.Show("Category updated.");
                        // Reloads before closing so the grid already shows the change when the
                        // dialog returns.
                        LoadCategories();
                        editWindow.Close();
                    }
                    catch (Exception ex) { System.Windows.MessageBox.Show("Error updating category: " + ex.Message); }
                };

                btnPanel.Children.Add(cancelBtn);
                btnPanel.Children.Add(saveBtn);
                panel.Children.Add(btnPanel);
                editWindow.Content = panel;
                // Modal: the call returns only after the window closes, through either button or
                // the title bar.
                editWindow.ShowDialog();
            }
            catch (Exception ex) { MessageBox.Show("Error opening edit dialog: " + ex.Message); }
        }

        private void DeleteCategory_Click(object sender, RoutedEventArgs e)
        {
            try {
                // The demo-mode check comes first, so a blocked delete never reaches the
                // permission check.
                if (OBRENEX.Services.DemoMode.BlockEditOrDelete()) return;
                if (!PermissionHelper.CanDeleteCategory(CurrentUser.Instance)) { MessageBox.Show("You do not have permission to delete categories."); return; }
                var btn = sender as Button;
                var item = (btn)?.Tag as CategoryListItem;
                if (item == null) return;

                // Only an explicit Yes goes on to delete.
                if (MessageBox.Show($"Are you sure you want to delete '{item.Name}'?",
                    "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

                // Deletes by the grid item's Id without fetching the entity again.
                categoryService.DeleteCategory(item.Id);
                MessageBox.Show("Category deleted.");
                LoadCategories();
            }
            catch (Exception ex) { MessageBox.Show("Error deleting category: " + ex.Message); }
        }
    }
}
