/*
 * Runs on the shared TestDatabase fixture of the "db" collection, which empties the database,
 * builds the schema and signs in an owner before these tests. The tests check password changes,
 * uniqueness of usernames, phones and e-mails across owner and employee accounts, role-based
 * permission rules on in-memory users, and audit logging with date-range listing and a summary
 * report. Names come from TestDatabase.Unique so rows made by different tests in one run do not
 * clash. CurrentUser.Instance is shared by every test, so the audit test restores it when done.
 */
using System;
using System.Linq;
using OBRENEX.Database;
using OBRENEX.Models;
using OBRENEX.Services;
using Xunit;

namespace OBRENEX.Tests
{
    /// <summary>
    /// Joins the collection whose fixture is TestDatabase, so xUnit builds that fixture once for
    /// all classes in it and does not run them in parallel.
    /// </summary>
    [Collection("db")]
    public class UsersAndAuditTests
    {
        /// <summary>UpdatePassword (ChangePasswordWindow): only the new password signs in afterwards.</summary>
        [Fact]
        public async System.Threading.Tasks.Task ChangedPasswordReplacesTheOldOne()
        {
            var service = new UserService();
            var name = TestDatabase.Unique("user");
            var id = service.CreateUser(new User { Username = name, Role = "admin", is_owner = true, IsActive = true, user_uuid = Guid.NewGuid().ToString() }, "first-pass");

            Assert.Equal(id, (await service.AuthenticateUserAsync(name, "first-pass")).Id);
            // The freshly generated username cannot exist, so sign-in must yield null rather than
            // throw.
            Assert.Null(await service.AuthenticateUserAsync(TestDatabase.Unique("nobody"), "first-pass"));

            // After the update the old password must fail and only the new one succeed.
            service.UpdatePassword(id, "second-pass");
            Assert.Null(await service.AuthenticateUserAsync(name, "first-pass"));
            Assert.NotNull(await service.AuthenticateUserAsync(name, "second-pass"));
        }

        /// <summary>Usernames, phones and e-mails are unique over owners and employees; a user's own row does not count.</summary>
        [Fact]
        public void UsernamePhoneAndEmailMustBeFreeAcrossOwnersAndEmployees()
        {
            var service = new UserService();
            var owner = TestDatabase.Unique("own");
            var employee = TestDatabase.Unique("emp");
            // The username doubles as phone number and e-mail prefix, so each value is distinct
            // per test and easy to look up.
            var ownerId = service.CreateUser(new User { Username = owner, PhoneNumber = owner, Email = owner + "@x.example", is_owner = true, IsActive = true }, "pw123456");
            service.CreateEmployeeUser(new User { Username = employee, PhoneNumber = employee, Email = employee + "@x.example", Role = "cashier", IsActive = true }, "pw123456", null, ownerId, "");

            Assert.True(service.IsUsernameTaken(owner, 0));
            // The second argument is the id whose own row is excluded, so the owner's own name
            // counts as free for the owner.
            Assert.False(service.IsUsernameTaken(owner, ownerId));
            // Excluding the owner's id still finds the employee row, showing employee accounts are
            // searched as well.
            Assert.True(service.IsUsernameTaken(employee, ownerId));
            // A blank username is reported as taken, while blank phone and e-mail are reported
            // free.
            Assert.True(service.IsUsernameTaken(" ", 0));
            Assert.True(service.IsPhoneTaken(employee, ownerId));
            Assert.False(service.IsPhoneTaken(TestDatabase.Unique("03"), 0));
            Assert.False(service.IsPhoneTaken("", 0));
            Assert.True(service.IsEmailTaken(owner + "@x.example", 0));
            Assert.True(service.IsEmailTaken(employee + "@x.example", 0));
            Assert.False(service.IsEmailTaken("", 0));
        }

        [Fact]
        public void PermissionRulesForOwnerAdminManagerAndEmployee()
        {
            // An owner passes any permission check, even a made-up name, but a blank name is
            // refused.
            var owner = new User { is_owner = true, Role = "admin" };
            Assert.True(PermissionHelper.CanManageUsers(owner));
            Assert.True(PermissionHelper.HasPermission(owner, "anything.at.all"));
            Assert.False(PermissionHelper.HasPermission(owner, " "));

            var admin = new User { Role = "admin", Permissions = PermissionHelper.GetEffectivePermissions("admin").ToList() };
            Assert.True(PermissionHelper.CanDeleteProduct(admin) && PermissionHelper.CanManageSettings(admin));
            Assert.True(PermissionHelper.CanManageUserPermissions(admin));

            var manager = new User { Role = "manager", Permissions = PermissionHelper.GetEffectivePermissions("manager").ToList() };
            Assert.True(PermissionHelper.CanEditProduct(manager) && PermissionHelper.CanManagePurchase(manager));
            // A manager may edit and buy stock but not delete products, manage users or change
            // settings.
            Assert.False(PermissionHelper.CanDeleteProduct(manager) || PermissionHelper.CanManageUsers(manager) || PermissionHelper.CanManageSettings(manager));
            Assert.False(PermissionHelper.CanManageUserPermissions(manager));

            var cashier = new User { Role = "cashier", Permissions = PermissionHelper.GetEffectivePermissions("cashier").ToList() };
            Assert.True(PermissionHelper.CanProcessSales(cashier) && PermissionHelper.CanViewReports(cashier));
            Assert.False(PermissionHelper.CanViewDashboard(cashier));

            // The custom list is trimmed, lower-cased, stripped of blanks and de-duplicated, so
            // three entries become one.
            var employee = new User { Role = "employee", Permissions = PermissionHelper.GetEffectivePermissions("employee", false, new[] { " Product.Add ", "", "product.add" }).ToList() };
            Assert.Equal(new[] { "product.add" }, employee.Permissions);
            Assert.True(PermissionHelper.HasPermission(employee, "PRODUCT.ADD"));
            Assert.False(PermissionHelper.CanProcessSales(employee));
            // Without a custom list an employee has no permissions.
            Assert.Empty(PermissionHelper.GetEffectivePermissions("employee"));
        }

        [Fact]
        public void AuditActionsAreLoggedListedByDateAndSummed()
        {
            // The fixture's owner is kept so it can be restored at the end for later tests.
            var owner = CurrentUser.Instance;
            var signedIn = TestDatabase.SignInNewOwner();
            try
            {
                var audit = new AuditLogService();
                var from = DateTime.Now.AddMinutes(-1);
                audit.LogAction(signedIn.Id, signedIn.Username, "Create", "Product", 7, "added");
                audit.LogAction(signedIn.Id, signedIn.Username, "Create", "Customer", 8);
                // An entry with user id 0 and name "system" is stored as given, as checked below.
                audit.LogAction(0, "system", "Delete", "Product", 7);
                var to = DateTime.Now.AddMinutes(1);

                var logs = audit.GetAuditLogs(from, to);
                Assert.Equal(3, logs.Count);
                Assert.Contains(logs, l => l.Action == "Create" && l.EntityType == "Product" && l.Details == "added" && l.UserId == signedIn.Id);
                Assert.Equal(0, logs.Single(l => l.Action == "Delete").UserId);
                // A range ending a day before the calls finds none of the entries.
                Assert.Empty(audit.GetAuditLogs(from.AddDays(-2), from.AddDays(-1)));

                var report = audit.GetAuditReport(from, to);
                // The three entries give two Create actions and two Product entities, the Product
                // ones being the Create and the Delete.
                Assert.Contains("Total Actions: 3", report);
                Assert.Contains("Create: 2", report);
                Assert.Contains("Product: 2", report);
            }
            finally
            {
                CurrentUser.Instance = owner;
            }
        }
    }
}
