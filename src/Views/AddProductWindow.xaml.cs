/*
 * Dialog that collects a new product's details and saves it through ProductService. The
 * constructor fills the category, unit and brand lists, each headed by a placeholder at index 0,
 * and pre-fills a generated product code. On Add, the form is checked, numbers are parsed, the
 * category is passed to CategoryService, and a Product with several fixed defaults is saved.
 * Success closes the dialog with DialogResult true.
 */
using Microsoft.Win32;
using System;
using OBRENEX.Database;
using OBRENEX.Models;
using OBRENEX.Helpers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Linq;
using System.Windows.Threading;

namespace OBRENEX.Views;
public partial class AddProductWindow : Window
{
    private readonly ProductService ProductService;
    private readonly CategoryService CategoryService;
    private readonly BrandService BrandService;
    private readonly UnitTypeService unitTypeService;
    /// <summary>
    /// The services are created before the Load methods run, since each of those reads from one of
    /// them.
    /// </summary>
    public AddProductWindow()
    {
        InitializeComponent();
        ProductService = new ProductService();
        CategoryService = new CategoryService();
        BrandService = new BrandService();
        unitTypeService = new UnitTypeService();
        LoadCategoryOptions();
        LoadSizeOptions();
        LoadBrandOptions();
        ProductCodeBox.Text = ProductService.GenerateProductCode();
    }
    private void LoadCategoryOptions()
    {
        try
        {
            var categories = CategoryService.GetAllCategories()
                .Select(c => c.Name)
                .ToList();

            // The placeholder at index 0 is what lets AddProduct_Click treat SelectedIndex <= 0 as
            // "nothing chosen".
            categories.Insert(0, "Please select Category");

            CategoryBox.ItemsSource = categories;
            CategoryBox.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error loading categories: " + ex.Message);
        }
    }
    private void LoadSizeOptions()
    {
        try
        {
            // Only unit types with IsActive set are offered.
            var units = unitTypeService.GetAllUnitTypes()
                .Where(u => u.IsActive)
                .Select(u => u.Name)
                .ToList();

            units.Insert(0, "Please select Unit");

            SizeBox.ItemsSource = units;
            SizeBox.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error loading units: " + ex.Message);
        }
    }
    private void LoadBrandOptions()
    {
        try
        {
            var brands = BrandService.GetAllBrands()
                .Select(b => b.Name)
                .ToList();

            brands.Insert(0, "Please select Brand");

            BrandBox.ItemsSource = brands;
            BrandBox.SelectedIndex = 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error loading brands: " + ex.Message);
        }
    }

    private void AddProduct_Click(object sender, RoutedEventArgs e)
    {
        // The index check rejects both the placeholder (0) and no selection at all (-1).
        if (string.IsNullOrWhiteSpace(ProductNameBox.Text) || CategoryBox.SelectedIndex <= 0)
        {
            MessageBox.Show("Product Name and Category are required.");
            return;
        }

        // Unit is validated by its text rather than its index, so only the placeholder entry is
        // rejected here.
        string sizeName = SizeBox.SelectedItem as string ?? string.Empty;
        if (sizeName == "Please select Unit")
        {
            MessageBox.Show("Please select a Unit.");
            return;
        }

        // Unit size may be left blank; "12" and "" pass, while "1.5" is refused.
        if (!string.IsNullOrWhiteSpace(UnitSizeTextBox.Text) &&
            !int.TryParse(UnitSizeTextBox.Text, out int unitSizeValue))
        {
            MessageBox.Show("Unit Size must be a number.");
            return;
        }

        // A blank box leaves sizeValue at 0.
        int.TryParse(UnitSizeTextBox.Text, out int sizeValue);

        // Quantity and prices are not validated: text that fails to parse is stored as 0, so "abc"
        // in SalePriceBox gives a sale price of 0.
        int.TryParse(QuantityBox.Text, out int quantity);
        decimal.TryParse(PurchasePriceBox.Text, out decimal purchasePrice);
        decimal.TryParse(SalePriceBox.Text, out decimal salePrice);

        if (!string.IsNullOrWhiteSpace(CategoryBox.Text))
        {
            CategoryService.AddCategoryIfNotExists(CategoryBox.Text.Trim());
        }
        

        // Brand is empty while its placeholder is selected. Status defaults to "Active", and
        // IsActive is true only when that text equals "Active" ignoring case. GenericName and
        // TradeName copy the product name, SellingPrice copies the sale price, ReorderLevel is
        // fixed at 10, and expiry is one year after now.
        var product = new Product
        {
            ProductName = ProductNameBox.Text.Trim(),
            Category = CategoryBox.Text.Trim(),
            Brand = BrandBox.SelectedIndex <= 0 ? string.Empty : BrandBox.Text.Trim(),
            Barcode = BarcodeBox.Text.Trim(),
            Size = sizeName,
            UnitSize = sizeValue,
            QuantityInStock = quantity,
            PurchasePrice = purchasePrice,
            SalePrice = salePrice,
            ProductCode = ProductCodeBox.Text.Trim(),
            ProductImage = ProductImageHelper.ToDataUri(ProductImageBox.Text.Trim()),
            Status = (StatusBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Active",
            IsActive = (((StatusBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Active")
                .Equals("Active", StringComparison.OrdinalIgnoreCase)),
            AddedDate = DateTime.Now,
            GenericName = ProductNameBox.Text.Trim(),
            TradeName = ProductNameBox.Text.Trim(),
            Manufacturer = string.Empty,
            PackageType = string.Empty,
            SellingPrice = salePrice,
            ReorderLevel = 10,
            ManufactureDate = DateTime.Now,
            ExpiryDate = DateTime.Now.AddYears(1)
        };
        // On failure the error is shown and the window stays open with its values, so the user can
        // retry.
        try
        {
            ProductService.AddProduct(product);
            MessageBox.Show("Product added successfully!");
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Error adding Product: " + ex.Message);
        }
    }
    private void BrowseImage_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Select Product Image",
            Filter = "Image files (*.png;*.jpg;*.jpeg;*.gif)|*.png;*.jpg;*.jpeg;*.gif|All files (*.*)|*.*"
        };

        if (dialog.ShowDialog() == true)
        {
            ProductImageBox.Text = dialog.FileName;
            SetProductImagePreview(dialog.FileName);
        }
    }

    /// <summary>
    /// A blank path or any load failure clears the preview instead of throwing.
    /// </summary>
    private void SetProductImagePreview(string imagePath)
    {
        if (string.IsNullOrWhiteSpace(imagePath))
        {
            ProductImagePreview.Source = null;
            return;
        }

        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole file during EndInit, so the preview does not keep the file
            // open.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            // UriKind.Absolute needs a full path, such as OpenFileDialog returns; a relative path
            // throws into the catch.
            bitmap.UriSource = new Uri(imagePath, UriKind.Absolute);
            bitmap.EndInit();
            ProductImagePreview.Source = bitmap;
        }
        catch
        {
            ProductImagePreview.Source = null;
        }
    }

    /// <summary>
    /// DialogResult false tells the caller that nothing was added.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
