/*
 * A WPF page that lists unit types in a grid, filters them by name, and lets users with the right
 * permissions add, edit and delete them. Each change goes through UnitTypeService and then calls
 * LoadUnitTypes, which fetches the full list again and rebuilds the bound collection with serial
 * numbers starting at 1. Search reloads everything first and then narrows that same collection in
 * place. Each handler repeats its own PermissionHelper check against CurrentUser.Instance, so
 * hiding the add panel is not the only gate. Editing happens in a window built in code and shown
 * modally.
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
    public partial class UnitTypesPage : Page
    {
        private readonly UnitTypeService unitTypeService;
        /// <summary>
        /// This is the grid's ItemsSource, assigned once in the constructor. The code here only
        /// clears and refills it, so the grid binding set up there stays attached.
        /// </summary>
        private ObservableCollection<UnitTypeListItem> unitTypes;

        public UnitTypesPage()
        {
            InitializeComponent();
            DataContext = this;
            unitTypeService = new UnitTypeService();

            unitTypes = new ObservableCollection<UnitTypeListItem>();
            // The collection is bound before the first load, so rows added by LoadUnitTypes show
            // up in the grid as they are inserted.
            UnitTypesGrid.ItemsSource = unitTypes;

            LoadUnitTypes();
            CheckUnitTypePermissions();
        }

        private void CheckUnitTypePermissions()
        {
            // When the user cannot add, the expander is both disabled and collapsed, so it takes
            // no layout space.
            bool canAdd = PermissionHelper.CanAddUnit(CurrentUser.Instance);
            AddUnitTypeExpander.IsEnabled = canAdd;
            AddUnitTypeExpander.Visibility = canAdd ? Visibility.Visible : Visibility.Collapsed;
        }

        private void AddUnitTypeHeader_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Clicking the header flips the expander's state. Marking the event handled stops the
            // routed event from bubbling further up the element tree.
            AddUnitTypeExpander.IsExpanded = !AddUnitTypeExpander.IsExpanded;
            e.Handled = true;
        }

        private void LoadUnitTypes()
        {
            // The loading scope is disposed when the using block ends, including when an exception
            // is caught inside it.
            using (LoadingService.BeginScope("Loading Unit Types..."))
            {
                try
                {
                    // The collection is cleared before fetching. If the fetch throws, the grid is
                    // left empty while the total text keeps its old value.
                    unitTypes.Clear();
                    var list = unitTypeService.GetAllUnitTypes();
                    // The serial number is only a display index and is unrelated to Id. Three
                    // fetched rows get 1, 2 and 3 in the order the service returned them.
                    int counter = 1;
                    foreach (var unitType in list)
                    {
                        unitTypes.Add(new UnitTypeListItem
                        {
                            SerialNumber = counter++,
                            Id = unitType.Id,
                            Name = unitType.Name,
                            Status = unitType.Status
                        });
                    }
                    TotalUnitTypesText.Text = list.Count.ToString();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Error loading unit types: " + ex.Message);
                }
            }
        }

        private void AddUnitType_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!PermissionHelper.CanAddUnit(CurrentUser.Instance))
                {
                    MessageBox.Show("You do not have permission to add unit types.");
                    return;
                }

                string name = UnitTypeNameBox.Text.Trim();
                // This takes the text of the selected ComboBoxItem. It falls back to "Active" when
                // nothing is selected or the content is null.
                string status = (UnitTypeStatusBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Active";

                // The name was already trimmed, so input made only of spaces is rejected here.
                if (string.IsNullOrWhiteSpace(name))
                {
                    MessageBox.Show("Please enter a unit type name.");
                    return;
                }

                unitTypeService.AddUnitType(new UnitType
                {
                    Name = name,
                    Status = status,
                    IsActive = status.Equals("Active", StringComparison.OrdinalIgnoreCase),
                    CreatedDate = DateTime.Now
                });
                MessageBox.Show("Unit type saved successfully.");
                UnitTypeNameBox.Clear();
                // Index 0 returns the status box to its first item after a successful save.
                UnitTypeStatusBox.SelectedIndex = 0;
                LoadUnitTypes();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error saving unit type: " + ex.Message);
            }
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                string filter = SearchBox.Text.Trim();
                // Every keystroke fetches the full list again, then filters the loaded rows. With
                // rows "Kg", "Box" and "Pkg" and filter "kg", the rows "Kg" and "Pkg" remain,
                // renumbered 1 and 2, and the total shows 2. An empty filter leaves the full list.
                LoadUnitTypes();

                if (!string.IsNullOrWhiteSpace(filter))
                {
                    // ToList takes a snapshot first. Where is lazy over unitTypes, and that
                    // collection is cleared on the next line.
                    var filtered = unitTypes.Where(x => x.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
                    unitTypes.Clear();
                    int counter = 1;
                    foreach (var item in filtered)
                    {
                        item.SerialNumber = counter++;
                        unitTypes.Add(item);
                    }
                    TotalUnitTypesText.Text = filtered.Count.ToString();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error searching unit types: " + ex.Message);
            }
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            // If the box held text, clearing it raises TextChanged, which reloads on its own.
            // LoadUnitTypes then runs a second time.
            SearchBox.Clear();
            LoadUnitTypes();
        }

        private void EditUnitType_Click(object sender, RoutedEventArgs e)
        {
            try { if (!PermissionHelper.CanEditUnit(CurrentUser.Instance)) { MessageBox.Show("You do not have permission to edit unit types."); return; }
                var btn = sender as Button;
                // Each row's button carries its UnitTypeListItem in Tag. A missing or different
                // Tag simply ends the handler.
                var item = (btn)?.Tag as UnitTypeListItem;
                if (item == null) return;

                // The full record is found by Id in a fresh fetch. If it no longer exists, no
                // dialog opens.
                var unitType = unitTypeService.GetAllUnitTypes().FirstOrDefault(x => x.Id == item.Id);
                if (unitType == null) return;

                var editWindow = new Window { Title = "Edit Unit Type", Width = 420, SizeToContent = SizeToContent.Height, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize };
                var panel = new StackPanel { Margin = new Thickness(20) };

                panel.Children.Add(new TextBlock { Text = "Unit Type Name", FontWeight = FontWeights.Bold, Margin = new Thickness(0,0,0,5) });
                var nameBox = new TextBox { Text = unitType.Name, Height = 32, Padding = new Thickness(8,5,8,5), Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
                panel.Children.Add(new Border { CornerRadius = new System.Windows.CornerRadius(5), Background = Brushes.White, BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(209,213,219)), BorderThickness = new Thickness(1), Height = 38, Child = nameBox });

                panel.Children.Add(new TextBlock { Text = "Status", FontWeight = FontWeights.Bold, Margin = new Thickness(0,15,0,5) });
                var statusBox = new ComboBox { Height = 32, Padding = new Thickness(8,5,8,5), Background = Brushes.White, BorderThickness = new Thickness(0) };
                statusBox.Items.Add("Active"); statusBox.Items.Add("Inactive");
                // This selects an item only when the stored status equals "Active" or "Inactive"
                // exactly. Otherwise nothing is selected, and saving then falls back to "Active".
                statusBox.SelectedItem = unitType.Status;
                panel.Children.Add(new Border { CornerRadius = new System.Windows.CornerRadius(5), Background = Brushes.White, BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(209,213,219)), BorderThickness = new Thickness(1), Height = 38, Child = statusBox });

                var btnPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0,20,0,0) };
                var cancelBtn = new Button { Content = "✕ Cancel", Width = 120, Height = 34, Margin = new Thickness(0,0,10,0), Cursor = System.Windows.Input.Cursors.Hand };
                // FindResource throws when the key is missing. The empty catch leaves the button
                // with its default style in that case.
                try { cancelBtn.Style = (Style)Application.Current.FindResource("DangerButtonStyle"); } catch { }
                cancelBtn.Click += (s, ev) => editWindow.Close();
                var saveBtn = new Button { Content = "✓ Save", Width = 120, Height = 34, Cursor = System.Windows.Input.Cursors.Hand };
                try { saveBtn.Style = (Style)Application.Current.FindResource("SaveButtonStyle"); } catch { }
                OBRENEX.Services.DemoMode.ProtectUpdateButton(saveBtn);
                // The handler changes the fetched unitType object directly before saving it. If
                // UpdateUnitType throws, the message is shown and the window stays open for
                // another try.
                saveBtn.Click += (s, ev) => {
                    try
                    {
                        if (string.IsNullOrWhiteSpace(nameBox.Text)) { System.Windows.MessageBox.Show("Please enter a unit type name."); return; }
                        unitType.Name = nameBox.Text.Trim();
                        unitType.Status = statusBox.SelectedItem?.ToString() ?? "Active";
                        unitType.IsActive = unitType.Status.Equals("Active", StringComparison.OrdinalIgnoreCase);
                        unitTypeService.UpdateUnitType(unitType);
                        System.Windows.MessageBox.Show("Unit type updated.");
                        LoadUnitTypes();
                        // The list is reloaded before the dialog closes, so the grid already shows
                        // the change.
                        editWindow.Close();
                    }
                    catch (Exception ex) { System.Windows.MessageBox.Show("Error updating unit type: " + ex.Message); }
                };

                btnPanel.Children.Add(cancelBtn);
                btnPanel.Children.Add(saveBtn);
                panel.Children.Add(btnPanel);
                editWindow.Content = panel;
                // ShowDialog blocks until the window closes through Cancel, Save or the title bar.
                editWindow.ShowDialog();
            }
            catch (Exception ex) { MessageBox.Show("Error opening edit dialog: " + ex.Message); }
        }

        private void DeleteUnitType_Click(object sender, RoutedEventArgs e)
        {
            try {
                // The demo-mode check runs before the permission check and the confirmation
                // prompt.
                if (OBRENEX.Services.DemoMode.BlockEditOrDelete()) return;
                if (!PermissionHelper.CanDeleteUnit(CurrentUser.Instance)) { MessageBox.Show("You do not have permission to delete unit types."); return; }
                var btn = sender as Button;
                var item = (btn)?.Tag as UnitTypeListItem;
                if (item == null) return;

                // Only a Yes answer continues. Choosing No or dismissing the box leaves the record
                // untouched.
                if (MessageBox.Show($"Are you sure you want to delete '{item.Name}'?",
                    "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

                // The record is deleted by the row's Id, and the list is then reloaded from the
                // service.
                unitTypeService.DeleteUnitType(item.Id);
                MessageBox.Show("Unit type deleted.");
                LoadUnitTypes();
            }
            catch (Exception ex) { MessageBox.Show("Error deleting unit type: " + ex.Message); }
        }
    }
}
