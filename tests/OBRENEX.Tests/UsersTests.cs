/*
 * Exercises UserService and AuditLogService with employee accounts made under a freshly signed-in
 * owner. The class keeps CurrentUser.Instance from when it is constructed, and Dispose puts it
 * back. xUnit makes a new instance for each test, so every test may sign in other owners or
 * employees. NewEmployee creates an active cashier with password secret123 and the given
 * permissions, then reads the account back by username. The later checks use the Id, hash and
 * IsEmployee from that read-back account.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using OBRENEX.Database;
using OBRENEX.Models;
using OBRENEX.Services;
using Xunit;

namespace OBRENEX.Tests
{
    /// <summary>The jobs behind UsersPage, CreateUserWindow, ChangePasswordWindow and UserLogsPage.</summary>
    [Collection("db")]
    public class UsersTests : IDisposable
    {
        /// <summary>
        /// Read when xUnit constructs the class for a test, before that test changes the signed-in
        /// user.
        /// </summary>
        private readonly User? _signedIn = CurrentUser.Instance;
        private readonly UserService _service = new UserService();

        public void Dispose() => CurrentUser.Instance = _signedIn;

        /// <summary>What CreateUserWindow saves: an employee under the owner, same business uuid.</summary>
        private User NewEmployee(User owner, params string[] permissions)
        {
            var name = TestDatabase.Unique("emp");
            // An owner without user_id falls back to its own Id as the parent id.
            _service.CreateEmployeeUser(new User { user_id = owner.user_id, user_uuid = owner.user_uuid, Username = name, Role = "cashier", IsActive = true },
                "secret123", permissions, owner.user_id ?? owner.Id, owner.user_uuid);
            return _service.GetUserByUsername(name)!;
        }

        [Fact]
        public async Task EmployeeCreatedWithPermissionsSignsInHoldingExactlyThose()
        {
            var owner = TestDatabase.SignInNewOwner();
            var name = TestDatabase.Unique("emp");
            var phone = TestDatabase.Unique("03");
            _service.CreateEmployeeUser(new User { user_uuid = owner.user_uuid, Username = name, Email = name + "@shop.test", PhoneNumber = phone, Role = "cashier", IsActive = true },
                "secret123", new[] { PermissionConstants.ProcessSales, PermissionConstants.AddProduct }, owner.Id, owner.user_uuid);

            var user = await _service.AuthenticateUserAsync(name, "secret123");
            Assert.NotNull(user);
            Assert.True(user.IsEmployee);
            // Sorted before comparing, so "product.add" comes ahead of "sale.process" whatever
            // order the keys are stored in.
            Assert.Equal(new[] { "product.add", "sale.process" }, user.Permissions!.OrderBy(p => p));
            Assert.True((await _service.ValidateUserLoginStateAsync(user)).CanLogin);
            Assert.Contains(_service.GetEmployeeUsersForOwner(owner.Id, owner.user_uuid), u => u.Username == name);

            // The window refuses a second account with the same name, phone or e-mail.
            Assert.True(_service.IsUsernameTaken(name, 0));
            Assert.True(_service.IsPhoneTaken(phone, 0));
            Assert.True(_service.IsEmailTaken(name + "@shop.test", 0));

            // Passwords are salted: the same password stores another hash. One stored unsalted still signs in.
            var other = NewEmployee(owner, PermissionConstants.ProcessSales);
            Assert.NotEqual(user.PasswordHash, other.PasswordHash);
            // The hash is written straight into EmployeeUsers, so the service's own hashing is not
            // used for it.
            TestDatabase.Scalar("UPDATE EmployeeUsers SET PasswordHash = '/PrzoywFDyuCgesadpp5icjJJHHBGimMKZj0sBI8giA=' WHERE Id = @id", ("@id", other.Id));
            Assert.NotNull(await _service.AuthenticateUserAsync(other.Username, "secret123"));

            // A Users account and an employee with the same Id, as on a new install, keep their own permissions.
            var next = TestDatabase.Scalar("SELECT GREATEST((SELECT MAX(Id) FROM Users), (SELECT MAX(Id) FROM EmployeeUsers)) + 1");
            TestDatabase.Scalar($"ALTER TABLE Users AUTO_INCREMENT = {next}; ALTER TABLE EmployeeUsers AUTO_INCREMENT = {next}");
            var manager = new User { user_uuid = owner.user_uuid, Username = TestDatabase.Unique("mgr"), Role = "manager", IsActive = true };
            var managerId = _service.CreateUser(manager, "secret123");
            var employee = NewEmployee(owner, PermissionConstants.ProcessSales);
            Assert.Equal(managerId, employee.Id);
            // Called without the IsEmployee argument, and it is used here to save the Users
            // account's permissions.
            _service.SaveUserPermissions(managerId, new[] { PermissionConstants.ViewReports });
            Assert.Equal(new[] { "sale.process" }, _service.GetUserByUsername(employee.Username)!.Permissions);
            Assert.Equal(new[] { "report.view" }, _service.GetUserByUsername(manager.Username)!.Permissions);
            Assert.True(_service.IsUsernameTaken(employee.Username, managerId)); // the manager renamed to the employee's name
        }

        [Fact]
        public async Task ProfileEditWithNewPasswordAndPermissions()
        {
            var user = NewEmployee(TestDatabase.SignInNewOwner(), PermissionConstants.ProcessSales);
            var newName = TestDatabase.Unique("renamed");

            // The arguments are Id, name, full name, phone, role, new password, then isEmployee
            // true and active true.
            _service.UpdateUserProfile(user.Id, newName, "New Name", "0311", "manager", "newpass1", true, true);
            _service.SaveUserPermissions(user.Id, new[] { PermissionConstants.ViewReports }, user.IsEmployee);
            // After the change the old password no longer signs in.
            Assert.Null(await _service.AuthenticateUserAsync(newName, "secret123"));
            var edited = await _service.AuthenticateUserAsync(newName, "newpass1");
            Assert.Equal(("New Name", "0311", "manager"), (edited!.FullName, edited.PhoneNumber, edited.Role));
            Assert.Equal(new[] { "report.view" }, edited.Permissions);

            // A blank password box keeps the stored password.
            _service.UpdateUserProfile(user.Id, newName, "New Name", "0311", "manager", "", true, true);
            Assert.NotNull(await _service.AuthenticateUserAsync(newName, "newpass1"));
        }

        [Fact]
        public async Task DeactivatedUserOrOwnerIsRefused()
        {
            var owner = TestDatabase.SignInNewOwner();
            var user = NewEmployee(owner);
            // A null password keeps the stored one, and the last false deactivates the account.
            _service.UpdateUserProfile(user.Id, user.Username, user.FullName, user.PhoneNumber, user.Role, null, true, false);

            var (canLogin, message, _) = await _service.ValidateUserLoginStateAsync(_service.GetUserByUsername(user.Username));
            Assert.False(canLogin);
            Assert.Contains("not active", message);
            // An inactive account makes AuthenticateUserAsync throw rather than return null.
            await Assert.ThrowsAsync<Exception>(() => _service.AuthenticateUserAsync(user.Username, "secret123"));

            // An active employee is refused once the owner is deactivated.
            var other = NewEmployee(owner);
            // The owner is updated as a non-employee with active false, and its phone is cleared.
            _service.UpdateUserProfile(owner.Id, owner.Username, owner.FullName, "", owner.Role, null, false, false);
            Assert.Contains("owner account is inactive", (await _service.ValidateUserLoginStateAsync(other)).Message);
        }

        [Fact]
        public void OwnersLogShowsAnEmployeesAction()
        {
            var owner = TestDatabase.SignInNewOwner();
            var employee = NewEmployee(owner);
            var audit = new AuditLogService();
            DateTime from = DateTime.Today, to = DateTime.Today.AddDays(1);
            // The owner's own entry, which the view for one user returns below.
            audit.LogAction(owner.Id, owner.Username, "Login", "Authentication", owner.Id);

            CurrentUser.Instance = employee;
            audit.LogAction(employee.Id, employee.Username, "Create Sale", "Sale", 7);
            // GetOwnerAuditLogs depends on the signed-in user: while an employee is signed in, the
            // owner's log view is empty.
            Assert.Empty(audit.GetOwnerAuditLogs(from, to));

            CurrentUser.Instance = owner;
            var logs = audit.GetOwnerAuditLogs(from, to);
            Assert.Equal("Create Sale", Assert.Single(logs, l => l.UserName == employee.Username).Action);
            Assert.Contains(logs, l => l.UserName == owner.Username);
            // The page's one-user choice: only that account's entries.
            Assert.Equal("Login", Assert.Single(audit.GetUserAuditLogs(owner.Id, from, to)).Action);

            // Another owner's log view must not contain the first owner's employee.
            TestDatabase.SignInNewOwner();
            Assert.DoesNotContain(audit.GetOwnerAuditLogs(from, to), l => l.UserName == employee.Username);
        }
    }
}
