/*
 * Exercises first-run registration and sign-in. A helper registers a business with a trial licence
 * through RegistrationSyncService and creates its owner account. The tests then authenticate,
 * check the login state and run the licence check. The second test rewrites the business row's
 * expiry and signature so the trial has run out, and it expects the licence check to refuse the
 * login.
 */
using System;
using System.Threading.Tasks;
using OBRENEX.Database;
using OBRENEX.Models;
using OBRENEX.Services;
using Xunit;

namespace OBRENEX.Tests
{
    [Collection("db")]
    public class SessionTests
    {
        /// <summary>The registration wizard's two steps: the business with its trial, then the owner account.</summary>
        private static async Task<(string Username, string Uuid, string Device, RegistrationSyncResult Result)> RegisterOwnerAsync()
        {
            var uuid = Guid.NewGuid().ToString();
            var device = TestDatabase.Unique("dev");
            var result = await RegistrationSyncService.Instance.RegisterBottlePosAsync("Shop", "Owner", "0300000000", "City", device, uuid);
            // If registration fails, the service's message becomes the assertion's failure text.
            Assert.True(result.Success, result.Message);
            var username = TestDatabase.Unique("first");
            new UserService().CreateUser(new User { user_uuid = uuid, Username = username, Role = "admin", is_owner = true, IsActive = true }, "secret123");
            return (username, uuid, device, result);
        }

        [Fact]
        public async Task FirstRunOwnerSignsInAndPassesLicenceCheck()
        {
            var (username, _, _, result) = await RegisterOwnerAsync();
            // Registration is expected to complete offline with a trial licence.
            Assert.True(result.IsOfflineSync);
            Assert.Equal("trial", result.LicenseType);

            var service = new UserService();
            var user = await service.AuthenticateUserAsync(username, "secret123");
            Assert.NotNull(user);
            Assert.True((await service.ValidateUserLoginStateAsync(user)).CanLogin);
            var (isValid, message) = await new BottlePosLicenseValidator().ValidateBottlePosForLoginAsync(user.user_id, user.user_uuid);
            Assert.True(isValid, message);
        }

        [Fact]
        public async Task WrongPasswordAndExpiredTrialAreRefused()
        {
            var (username, uuid, device, result) = await RegisterOwnerAsync();
            var service = new UserService();
            // A wrong password is expected to yield null rather than throw.
            Assert.Null(await service.AuthenticateUserAsync(username, "wrong-password"));

            // Eight days on: the trial row as the program signs it, with its expiry passed.
            var expiry = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd HH:mm:ss");
            // The signature is computed over the same fields and the same expiry string that is
            // then written, so the row matches its signature and the refusal is expected to come
            // from the passed date.
            var signature = LicenseKeyGenerator.ComputeBusinessRowSignatureForRecord(null, uuid, "Shop", "Owner", "0300000000", "City",
                result.LicenseKey, "active", "active", result.LicenseType, expiry, device);
            TestDatabase.Scalar("UPDATE businesses SET license_expiry = @e, license_signature = @s WHERE user_uuid = @u",
                ("@e", expiry), ("@s", signature), ("@u", uuid));

            // Authentication still succeeds. It is the licence check that refuses, with "expired"
            // in its message.
            var user = await service.AuthenticateUserAsync(username, "secret123");
            var (isValid, message) = await new BottlePosLicenseValidator().ValidateBottlePosForLoginAsync(user.user_id, user.user_uuid);
            Assert.False(isValid);
            Assert.Contains("expired", message);
        }
    }
}
