// Small working replacement for the Okta SDK's user models (Okta.Core.Models), which no registry
// serves. It stores what is set and gives it back.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Okta.Core.Models
{
    public class User
    {
        public string Id { get; set; }
        public DateTime Activated { get; set; }
        public DateTime Created { get; set; }
        public DateTime LastLogin { get; set; }
        public DateTime LastUpdated { get; set; }
        public DateTime PasswordChanged { get; set; }
        public DateTime StatusChanged { get; set; }
        public string Status { get; set; }
        public string TransitioningToStatus { get; set; }
        public UserProfile Profile { get; set; }
        public LoginCredentials Credentials { get; set; }
    }

    public class LoginCredentials
    {
        public Password Password { get; set; }
        public RecoveryQuestion RecoveryQuestion { get; set; }
    }

    public class Password
    {
        public string Value { get; set; }
    }

    public class RecoveryQuestion
    {
        public string Question { get; set; }
        public string Answer { get; set; }
    }

    /// <summary>
    /// A user's profile. The typed properties and those set by name share one store; the typed
    /// ones are the mapped properties.
    /// </summary>
    public class UserProfile
    {
        static readonly string[] mappedNames = { nameof(Email), nameof(FirstName), nameof(LastName), nameof(Login), nameof(MobilePhone), nameof(SecondaryEmail) };

        readonly Dictionary<string, string> properties = new Dictionary<string, string>();

        public string Email { get { return this.GetProperty(nameof(Email)); } set { this.SetProperty(nameof(Email), value); } }
        public string FirstName { get { return this.GetProperty(nameof(FirstName)); } set { this.SetProperty(nameof(FirstName), value); } }
        public string LastName { get { return this.GetProperty(nameof(LastName)); } set { this.SetProperty(nameof(LastName), value); } }
        public string Login { get { return this.GetProperty(nameof(Login)); } set { this.SetProperty(nameof(Login), value); } }
        public string MobilePhone { get { return this.GetProperty(nameof(MobilePhone)); } set { this.SetProperty(nameof(MobilePhone), value); } }
        public string SecondaryEmail { get { return this.GetProperty(nameof(SecondaryEmail)); } set { this.SetProperty(nameof(SecondaryEmail), value); } }

        public string GetProperty(string name)
        {
            string value;
            return this.properties.TryGetValue(name, out value) ? value : null;
        }

        public void SetProperty(string name, string value)
        {
            this.properties[name] = value;
        }

        /// <summary>
        /// The names of the properties set beyond the typed ones.
        /// </summary>
        public IEnumerable<string> GetUnmappedPropertyNames()
        {
            return this.properties.Keys.Except(mappedNames);
        }
    }
}
