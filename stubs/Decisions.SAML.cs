// Plain stand-in for the host's SAML module (Decisions.SAML): its settings and identity providers,
// holding what is set on them.
using DecisionsFramework.ServiceLayer.Services.Administration;

namespace Decisions.SAML
{
    public enum SAMLNameIDFormat
    {
        Unspecified,
        EmailAddress
    }

    public enum ProcessFlowType
    {
        CreateUser,
        NoCreateUser
    }

    public class SAMLIdentityProvider
    {
        public string Name { get; set; }
        public string LoginUrl { get; set; }
        public string LogoutUrl { get; set; }
        public string Issuer { get; set; }
        public SAMLNameIDFormat NameIdFormat { get; set; }
        public string UserIDAttributeName { get; set; }
        public bool IgnoreDateConditions { get; set; }
        public string Certificate { get; set; }
        public ProcessFlowType ProcessFlowType { get; set; }
        public string NoUserFlowId { get; set; }
        public bool ReTryLoginAfterFlow { get; set; }
    }

    public class SAMLSettings : AbstractModuleSettings
    {
        public bool Enabled { get; set; }
        public string PrimaryIdentityProviderName { get; set; }
        public bool LogSAML { get; set; }
        public SAMLIdentityProvider[] IdentityProviders { get; set; }
    }
}
