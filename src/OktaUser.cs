/*
 * Maps Okta SDK users to plain objects and back. The internal constructor copies an SDK User's
 * read-only metadata, profile and credentials, and gathers profile properties without a mapped
 * field into CustomAttributes. OktaUserProfile.ConvertToSdkType does the reverse, building an SDK
 * UserProfile and setting each custom attribute on it as a property. OktaLoginCredentials only
 * holds password and recovery values; nothing here converts it back to SDK form.
 */
using Okta.Core.Models;
using System;
using System.Linq;

namespace Decisions.Okta
{
    public class OktaUser
    {
        /// <summary>
        /// These get-only values are set only by the internal constructor. The parameterless
        /// constructor leaves them null or DateTime.MinValue.
        /// </summary>
        public string Id { get; }
        public DateTime Activated { get; }
        public DateTime Created { get; }
        public DateTime LastLogin { get; }
        public DateTime LastUpdated { get; }
        public DateTime PasswordChanged { get; }
        public DateTime StatusChanged { get; }
        public string Status { get; }
        public string TransitioningToStatus { get; }
        /// <summary>
        /// Profile and Credentials stay settable so objects built with the parameterless
        /// constructor can be filled in.
        /// </summary>
        public OktaUserProfile Profile { get; set; }
        public OktaLoginCredentials Credentials { get; set; }

        public OktaUser() { }

        /// <summary>
        /// Requires sdkUser, its Profile and Credentials to be non-null. A user without a password
        /// or recovery question, such as a federated one, gets null for those credentials.
        /// </summary>
        internal OktaUser(User sdkUser)
        {
            Id = sdkUser.Id;
            Activated = sdkUser.Activated;
            Created = sdkUser.Created;
            LastLogin = sdkUser.LastLogin;
            LastUpdated = sdkUser.LastUpdated;
            PasswordChanged = sdkUser.PasswordChanged;
            StatusChanged = sdkUser.StatusChanged;
            Status = sdkUser.Status;
            TransitioningToStatus = sdkUser.TransitioningToStatus;
            // Each name from GetUnmappedPropertyNames becomes a Name/Value pair. Extra profile
            // fields with no typed property here are therefore kept.
            Profile = new OktaUserProfile
            {
                Email = sdkUser.Profile.Email,
                FirstName = sdkUser.Profile.FirstName,
                LastName = sdkUser.Profile.LastName,
                Login = sdkUser.Profile.Login,
                MobilePhone = sdkUser.Profile.MobilePhone,
                SecondaryEmail = sdkUser.Profile.SecondaryEmail,
                CustomAttributes = sdkUser.Profile.GetUnmappedPropertyNames().Select(propName => new CustomAttribute
                {
                    Name = propName,
                    Value = sdkUser.Profile.GetProperty(propName)
                }).ToArray()
            };
            Credentials = new OktaLoginCredentials
            {
                Password = sdkUser.Credentials.Password?.Value,
                RecoveryAnswer = sdkUser.Credentials.RecoveryQuestion?.Answer,
                RecoveryQuestion = sdkUser.Credentials.RecoveryQuestion?.Question
            };
        }
    }

    public class CustomAttribute
    {
        public string Name { get; set; }
        public string Value { get; set; }

        public override string ToString()
        {
            // Produces "Name : Value", for example "department : Sales".
            return $"{Name} : {Value}";
        }
    }

    public class OktaUserProfile
    {
        /// <summary>
        /// Defaults to an empty array so that ConvertToSdkType can loop without a null check.
        /// Assigning null would make that loop throw.
        /// </summary>
        public CustomAttribute[] CustomAttributes { get; set; } = { };
        public string Email { get; set; }

        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Login { get; set; }
        public string MobilePhone { get; set; }
        public string SecondaryEmail { get; set; }

        public UserProfile ConvertToSdkType()
        {
            var sdkProfile = new UserProfile
            {
                Email = Email,
                FirstName = FirstName,
                LastName = LastName,
                Login = Login,
                MobilePhone = MobilePhone,
                SecondaryEmail = SecondaryEmail
            };

            foreach (var customAttribute in CustomAttributes)
            {
                // Custom attributes are applied after the mapped fields are set in the
                // initializer.
                sdkProfile.SetProperty(customAttribute.Name, customAttribute.Value);
            }

            return sdkProfile;
        }
    }

    public class OktaLoginCredentials
    {
        public string Password { get; set; }
        public string RecoveryAnswer { get; set; }
        public string RecoveryQuestion { get; set; }
    }
}
