/*
 * Defines the permission keys as lowercase "entity.action" strings, the default key set for each
 * role, and a static checker over a User's stored Permissions. HasPermission rejects a null user
 * or blank key, lets an owner whose role is admin pass every check, and otherwise matches the
 * normalized key against the stored list without regard to case. Each Can* method forwards one
 * constant to HasPermission. GetEffectivePermissions normalizes a chosen list and falls back to
 * the role defaults from GetDefaultPermissions when nothing usable remains, so an empty selection
 * never leaves an admin, manager or cashier without keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OBRENEX.Models;

namespace OBRENEX.Services
{
    // Permission constants
    public static class PermissionConstants
    {
        // Product Management
        public const string AddProduct = "product.add";
        /// <summary>
        /// Every value is already trimmed and lowercase, the same form NormalizeKey produces, so
        /// lists built through NormalizePermissions hold keys that equal these constants exactly.
        /// </summary>
        public const string EditProduct = "product.edit";
        public const string DeleteProduct = "product.delete";

        // Category Management
        public const string AddCategory = "category.add";
        public const string EditCategory = "category.edit";
        // Brand Management
        public const string AddBrand = "brand.add";
        public const string EditBrand = "brand.edit";
        public const string DeleteBrand = "brand.delete";

        // Unit Management
        public const string AddUnit = "unit.add";
        public const string EditUnit = "unit.edit";
        public const string DeleteUnit = "unit.delete";
        /// <summary>
        /// Declared among the unit keys, but every list below places it with the other category
        /// keys; only the name matters, not where it is declared.
        /// </summary>
        public const string DeleteCategory = "category.delete";

        // Customer & supplier
        public const string ManageUsers = "user.manage";
        public const string ManageCustomers = "customer.manage";
        public const string ManageSuppliers = "supplier.manage";

        // Purchase
        public const string ManagePurchase = "purchase.manage";

        // Returns
        public const string ManageReturns = "returns.manage";

        // Backup
        public const string ManageCloudBackup = "cloudbackup.manage";

        // Settings
        public const string ManageSettings = "settings.manage";

        // Reports
        public const string ViewReports = "report.view";

        // Sales
        public const string ProcessSales = "sale.process";

        // Dashboard
        public const string ViewDashboard = "dashboard.view";

        // Discount & Tax
        public const string ManageDiscountTax = "discounttax.manage";

        // Default permissions for roles
        public static readonly string[] DefaultAdminPermissions = new[]
        {
            PermissionConstants.AddProduct,
            PermissionConstants.EditProduct,
            PermissionConstants.DeleteProduct,
            PermissionConstants.AddCategory,
            PermissionConstants.EditCategory,
            PermissionConstants.DeleteCategory,
            PermissionConstants.AddBrand,
            PermissionConstants.EditBrand,
            PermissionConstants.DeleteBrand,
            PermissionConstants.AddUnit,
            PermissionConstants.EditUnit,
            PermissionConstants.DeleteUnit,
            PermissionConstants.ManageUsers,
            PermissionConstants.ManageCustomers,
            PermissionConstants.ManageSuppliers,
            PermissionConstants.ManagePurchase,
            PermissionConstants.ManageReturns,
            PermissionConstants.ManageCloudBackup,
            PermissionConstants.ManageSettings,
            PermissionConstants.ViewReports,
            PermissionConstants.ProcessSales,
            PermissionConstants.ViewDashboard,
            PermissionConstants.ManageDiscountTax
        };

        /// <summary>
        /// Holds 17 of the admin set's 23 keys: it leaves out ManageUsers, ManageSettings and all
        /// four delete keys for products, categories, brands and units.
        /// </summary>
        public static readonly string[] DefaultManagerPermissions = new[]
        {
            PermissionConstants.AddProduct,
            PermissionConstants.EditProduct,
            PermissionConstants.AddCategory,
            PermissionConstants.EditCategory,
            PermissionConstants.AddBrand,
            PermissionConstants.EditBrand,
            PermissionConstants.AddUnit,
            PermissionConstants.EditUnit,
            PermissionConstants.ManageCustomers,
            PermissionConstants.ManageSuppliers,
            PermissionConstants.ManagePurchase,
            PermissionConstants.ManageReturns,
            PermissionConstants.ManageCloudBackup,
            PermissionConstants.ProcessSales,
            PermissionConstants.ViewReports,
            PermissionConstants.ViewDashboard,
            PermissionConstants.ManageDiscountTax
        };

        /// <summary>
        /// GetDefaultPermissions returns these arrays themselves, not copies, so writing to an
        /// element through a cast changes the default for every later caller.
        /// </summary>
        public static readonly string[] DefaultCashierPermissions = new[]
        {
            PermissionConstants.ProcessSales,
            PermissionConstants.ViewReports
        };
    }

    // Helper class to check user permissions
    public static class PermissionHelper
    {
        /// <summary>
        /// Builds a new list on each call, with one entry for each of the 23 constants, in the same
        /// order as DefaultAdminPermissions; the first item is the stored key and the second is the
        /// label to show.
        /// </summary>
        public static IReadOnlyList<(string Key, string DisplayName)> GetAvailablePermissions()
        {
            return new List<(string Key, string DisplayName)>
            {
                (PermissionConstants.AddProduct, "Add products"),
                (PermissionConstants.EditProduct, "Edit products"),
                (PermissionConstants.DeleteProduct, "Delete products"),
                (PermissionConstants.AddCategory, "Add categories"),
                (PermissionConstants.EditCategory, "Edit categories"),
                (PermissionConstants.DeleteCategory, "Delete categories"),
                (PermissionConstants.AddBrand, "Add brands"),
                (PermissionConstants.EditBrand, "Edit brands"),
                (PermissionConstants.DeleteBrand, "Delete brands"),
                (PermissionConstants.AddUnit, "Add units"),
                (PermissionConstants.EditUnit, "Edit units"),
                (PermissionConstants.DeleteUnit, "Delete units"),
                (PermissionConstants.ManageUsers, "Manage users"),
                (PermissionConstants.ManageCustomers, "Manage customers"),
                (PermissionConstants.ManageSuppliers, "Manage suppliers"),
                (PermissionConstants.ManagePurchase, "Manage purchase"),
                (PermissionConstants.ManageReturns, "Manage returns"),
                (PermissionConstants.ManageCloudBackup, "Manage cloud backup"),
                (PermissionConstants.ManageSettings, "Manage settings"),
                (PermissionConstants.ViewReports, "View reports"),
                (PermissionConstants.ProcessSales, "Process sales"),
                (PermissionConstants.ViewDashboard, "View dashboard"),
                (PermissionConstants.ManageDiscountTax, "Manage discount & tax")
            };
        }

        /// <summary>
        /// The owner flag alone is not enough: the role must also equal "admin" in any casing, so
        /// is_owner with role "Admin" passes, while is_owner with role "manager" does not.
        /// </summary>
        public static bool IsOwnerAdmin(User user)
        {
            return user != null && user.is_owner && string.Equals(user.Role, "admin", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Null, empty or whitespace-only input gives an empty string; otherwise the key is trimmed
        /// and lowercased, so "  Product.Add " becomes "product.add".
        /// </summary>
        public static string NormalizeKey(string permission)
        {
            return string.IsNullOrWhiteSpace(permission) ? string.Empty : permission.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// A null sequence gives an empty array rather than an exception, so callers can pass an
        /// unset selection directly.
        /// </summary>
        public static IEnumerable<string> NormalizePermissions(IEnumerable<string> permissions)
        {
            if (permissions == null)
            {
                return Array.Empty<string>();
            }

            // Blank entries are dropped before normalizing, so no empty keys remain, and
            // duplicates are removed after lowercasing; for example [" Sale.Process",
            // "sale.process", "", null] becomes ["sale.process"]. ToList runs the query once, so
            // the source is not read again later.
            return permissions
                .Where(p => !string.IsNullOrWhiteSpace(p))
                .Select(NormalizeKey)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Returns false for a null user or a blank key before any lookup, so even an owner-admin
        /// is refused for an empty permission string.
        /// </summary>
        public static bool HasPermission(User user, string permission)
        {
            if (user == null || string.IsNullOrWhiteSpace(permission))
            {
                return false;
            }

            // Owner-admins skip their stored Permissions entirely, so removing keys from such a
            // user has no effect on these checks.
            if (IsOwnerAdmin(user))
            {
                return true;
            }

            // If Permissions is null, the null-conditional gives null and the comparison with true
            // turns that into false. Only the requested key is trimmed; a stored entry such as "
            // sale.process " with spaces matches nothing, though casing differences in stored
            // entries are tolerated.
            return user.Permissions?.Any(p => string.Equals(p, NormalizeKey(permission), StringComparison.OrdinalIgnoreCase)) == true;
        }

        /// <summary>
        /// Every wrapper below goes through HasPermission, so all of them share its null handling
        /// and the owner-admin bypass.
        /// </summary>
        public static bool CanAddProduct(User user) => HasPermission(user, PermissionConstants.AddProduct);
        public static bool CanEditProduct(User user) => HasPermission(user, PermissionConstants.EditProduct);
        public static bool CanDeleteProduct(User user) => HasPermission(user, PermissionConstants.DeleteProduct);
        public static bool CanAddCategory(User user) => HasPermission(user, PermissionConstants.AddCategory);
        public static bool CanEditCategory(User user) => HasPermission(user, PermissionConstants.EditCategory);
        public static bool CanDeleteCategory(User user) => HasPermission(user, PermissionConstants.DeleteCategory);
        public static bool CanAddBrand(User user) => HasPermission(user, PermissionConstants.AddBrand);
        public static bool CanEditBrand(User user) => HasPermission(user, PermissionConstants.EditBrand);
        public static bool CanDeleteBrand(User user) => HasPermission(user, PermissionConstants.DeleteBrand);
        public static bool CanAddUnit(User user) => HasPermission(user, PermissionConstants.AddUnit);
        public static bool CanEditUnit(User user) => HasPermission(user, PermissionConstants.EditUnit);
        public static bool CanDeleteUnit(User user) => HasPermission(user, PermissionConstants.DeleteUnit);
        public static bool CanManageUsers(User user) => HasPermission(user, PermissionConstants.ManageUsers);
        public static bool CanManageCustomers(User user) => HasPermission(user, PermissionConstants.ManageCustomers);
        public static bool CanManageSuppliers(User user) => HasPermission(user, PermissionConstants.ManageSuppliers);
        public static bool CanManagePurchase(User user) => HasPermission(user, PermissionConstants.ManagePurchase);
        public static bool CanManageReturns(User user) => HasPermission(user, PermissionConstants.ManageReturns);
        public static bool CanManageCloudBackup(User user) => HasPermission(user, PermissionConstants.ManageCloudBackup);
        public static bool CanManageSettings(User user) => HasPermission(user, PermissionConstants.ManageSettings);
        public static bool CanProcessSales(User user) => HasPermission(user, PermissionConstants.ProcessSales);
        public static bool CanViewReports(User user) => HasPermission(user, PermissionConstants.ViewReports);
        public static bool CanViewDashboard(User user) => HasPermission(user, PermissionConstants.ViewDashboard);
        public static bool CanManageDiscountTax(User user) => HasPermission(user, PermissionConstants.ManageDiscountTax);

        /// <summary>
        /// This rule is looser than IsOwnerAdmin: either an owner of any role or any user whose
        /// role is admin qualifies, and the stored Permissions, including ManageUsers, are not
        /// consulted. For example, is_owner false with role "ADMIN" returns true.
        /// </summary>
        public static bool CanManageUserPermissions(User currentUser)
        {
            if (currentUser == null)
            {
                return false;
            }

            return currentUser.is_owner || string.Equals(currentUser.Role, "admin", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The result depends only on the role, because the owner branch returns the same admin
        /// array as the next check. The comparison ignores case but not spaces, so " admin" or a
        /// null role falls through to the empty array.
        /// </summary>
        public static IEnumerable<string> GetDefaultPermissions(string role, bool isOwner = false)
        {
            if (isOwner && string.Equals(role, "admin", StringComparison.OrdinalIgnoreCase))
            {
                return PermissionConstants.DefaultAdminPermissions;
            }

            if (string.Equals(role, "admin", StringComparison.OrdinalIgnoreCase))
            {
                return PermissionConstants.DefaultAdminPermissions;
            }

            if (string.Equals(role, "manager", StringComparison.OrdinalIgnoreCase))
            {
                return PermissionConstants.DefaultManagerPermissions;
            }

            if (string.Equals(role, "cashier", StringComparison.OrdinalIgnoreCase))
            {
                return PermissionConstants.DefaultCashierPermissions;
            }

            return Array.Empty<string>();
        }

        /// <summary>
        /// An explicit selection replaces the role defaults entirely rather than adding to them;
        /// the role is consulted only when the selection is null or holds only blank keys.
        /// </summary>
        public static IEnumerable<string> GetEffectivePermissions(string role, bool isOwner = false, IEnumerable<string> selectedPermissions = null)
        {
            // The list is materialized here so that Count can decide between the selection and the
            // defaults; for example, ["", " "] normalizes to nothing, and role "cashier" then
            // yields the two cashier keys.
            var normalized = NormalizePermissions(selectedPermissions).ToList();
            return normalized.Count > 0
                ? normalized
                : GetDefaultPermissions(role, isOwner);
        }
    }
}
