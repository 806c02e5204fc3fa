/*
 * Checks the conversions between the SDK's user models and OktaUser in both directions. Building
 * OktaUser from an SDK User is expected to copy the id, six timestamps, the statuses and the typed
 * profile fields. Unmapped profile properties become CustomAttributes, and the nested credentials
 * are flattened into three strings. ConvertToSdkType goes the other way, writing the typed fields
 * and each custom attribute back into a UserProfile.
 */
using Okta.Core.Models;
using System;
using System.Linq;
using Xunit;

namespace Decisions.Okta.Tests
{
    public class OktaUserTests
    {
        [Fact]
        public void FromSdkUser_CopiesDatesStatusProfileCustomAttributesAndCredentials()
        {
            // The six typed fields and "department" share one store. Only "department" is outside
            // the mapped names, so it is the only unmapped property.
            var profile = new UserProfile { Email = "ann@example.com", FirstName = "Ann", LastName = "Lee", Login = "ann", MobilePhone = "555-0100", SecondaryEmail = "ann@home.example" };
            profile.SetProperty("department", "Sales");
            // The timestamps differ only in day, 1 to 6, so the Day check below shows each one
            // landed in its matching property.
            var sdkUser = new User
            {
                Id = "00u1",
                Activated = new DateTime(2026, 1, 1),
                Created = new DateTime(2026, 1, 2),
                LastLogin = new DateTime(2026, 1, 3),
                LastUpdated = new DateTime(2026, 1, 4),
                PasswordChanged = new DateTime(2026, 1, 5),
                StatusChanged = new DateTime(2026, 1, 6),
                Status = "ACTIVE",
                TransitioningToStatus = "DEPROVISIONED",
                Profile = profile,
                Credentials = new LoginCredentials
                {
                    Password = new Password { Value = "secret" },
                    RecoveryQuestion = new RecoveryQuestion { Question = "Pet?", Answer = "Rex" }
                }
            };

            var user = new OktaUser(sdkUser);

            Assert.Equal("00u1", user.Id);
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, new[] { user.Activated, user.Created, user.LastLogin, user.LastUpdated, user.PasswordChanged, user.StatusChanged }.Select(x => x.Day));
            Assert.Equal("ACTIVE", user.Status);
            Assert.Equal("DEPROVISIONED", user.TransitioningToStatus);
            Assert.Equal(new[] { "ann@example.com", "Ann", "Lee", "ann", "555-0100", "ann@home.example" },
                new[] { user.Profile.Email, user.Profile.FirstName, user.Profile.LastName, user.Profile.Login, user.Profile.MobilePhone, user.Profile.SecondaryEmail });
            // The single unmapped property is expected as one CustomAttribute whose ToString joins
            // name and value with " : ".
            var attribute = Assert.Single(user.Profile.CustomAttributes);
            Assert.Equal("department : Sales", attribute.ToString());
            // Password.Value, RecoveryQuestion.Question and RecoveryQuestion.Answer are expected
            // flattened onto Password, RecoveryQuestion and RecoveryAnswer.
            Assert.Equal(new[] { "secret", "Pet?", "Rex" }, new[] { user.Credentials.Password, user.Credentials.RecoveryQuestion, user.Credentials.RecoveryAnswer });

            // A federated user has neither a password nor a recovery question.
            sdkUser.Credentials = new LoginCredentials();
            var federated = new OktaUser(sdkUser).Credentials;
            // new string[3] is three nulls, so the conversion must give nulls, not throw, when
            // Password and RecoveryQuestion are null.
            Assert.Equal(new string[3], new[] { federated.Password, federated.RecoveryQuestion, federated.RecoveryAnswer });
        }

        [Fact]
        public void ConvertToSdkType_SetsTypedFieldsAndCustomAttributes()
        {
            // Two custom attributes are given, so the test can check that both are written and
            // that their order is kept.
            var profile = new OktaUserProfile
            {
                Email = "ann@example.com",
                FirstName = "Ann",
                LastName = "Lee",
                Login = "ann",
                MobilePhone = "555-0100",
                SecondaryEmail = "ann@home.example",
                CustomAttributes = new[]
                {
                    new CustomAttribute { Name = "department", Value = "Sales" },
                    new CustomAttribute { Name = "costCenter", Value = "42" }
                }
            };

            var sdkProfile = profile.ConvertToSdkType();

            Assert.Equal(new[] { "ann@example.com", "Ann", "Lee", "ann", "555-0100", "ann@home.example" },
                new[] { sdkProfile.Email, sdkProfile.FirstName, sdkProfile.LastName, sdkProfile.Login, sdkProfile.MobilePhone, sdkProfile.SecondaryEmail });
            // GetUnmappedPropertyNames leaves out the six typed names, so only the two custom
            // names remain, in the order given.
            Assert.Equal(new[] { "department", "costCenter" }, sdkProfile.GetUnmappedPropertyNames());
            Assert.Equal("Sales", sdkProfile.GetProperty("department"));
            Assert.Equal("42", sdkProfile.GetProperty("costCenter"));
        }
    }
}
