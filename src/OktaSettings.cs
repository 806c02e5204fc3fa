/*
 * Stores the Okta module's settings as ORM-mapped fields and shows them in a property editor split
 * into a management section and an SSO section. It also copies the SSO values into the SAML
 * module's settings. SamlSettings loads and caches the SAMLSettings object, and SamlSettingsFound
 * and ValidForEditing decide which SSO properties the editor shows. On save, BeforeSave creates or
 * updates an identity provider entry named OKTA_PROVIDER_NAME, makes it the primary provider and
 * saves the SAML settings. It keeps a snapshot of the earlier SAML state so that disabling Okta
 * can put that state back. GetValidationIssues reports missing required SSO values or a missing
 * SAML module, and GetActions offers an Edit action to administrators.
 */
using DecisionsFramework;
using DecisionsFramework.Data.ORMapper;
using DecisionsFramework.Design.ConfigurationStorage.Attributes;
using DecisionsFramework.Design.Properties;
using DecisionsFramework.Design.Properties.Attributes;
using DecisionsFramework.ServiceLayer;
using DecisionsFramework.ServiceLayer.Actions;
using DecisionsFramework.ServiceLayer.Actions.Common;
using DecisionsFramework.ServiceLayer.Services.Accounts;
using DecisionsFramework.ServiceLayer.Services.Administration;
using DecisionsFramework.ServiceLayer.Utilities;
using DecisionsFramework.Utilities;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Decisions.SAML;

namespace Decisions.Okta
{
    [ValidationRules]
    public class OktaSettings : AbstractModuleSettings, INotifyPropertyChanged, IValidationSource
    {
        public OktaSettings()
        {
            EntityName = "Okta Settings";
        }
        /// <summary>
        /// These three fields hold a snapshot of the SAML settings' Enabled,
        /// PrimaryIdentityProviderName and LogSAML values. BeforeSave takes the snapshot when
        /// enabling Okta while Okta is not yet primary. Because the fields are ORM-mapped, a later
        /// disable in another session can still restore them.
        /// </summary>
        [ORMField, WritableValue]
        bool samlSettingsPrevEnabled;
        [ORMField, WritableValue]
        string samlSettingsPrevPrimary;
        [ORMField, WritableValue]
        bool samlSettingsPrevLog;

        [PropertyHidden(true)]
        public SAMLSettings SamlSettings
        {
            get
            {
                // The cache is only filled once the accessor returns non-null settings. While the
                // SAML module has no settings, every access repeats the lookup.
                if (samlSettings == null)
                {
                    samlSettings = ModuleSettingsAccessor<SAMLSettings>.GetSettings();
                }
                return samlSettings;
            }
        }
        [PropertyHidden(true)]
        public bool SamlSettingsFound
        {
            get
            {
                // Reading this triggers the lazy lookup in SamlSettings, so the editor's
                // visibility checks and validation both depend on it.
                return SamlSettings != null;
            }
        }

        const string SSO_SECTION_TITLE = "Okta SSO Settings";
        const string MANAGE_SECTION_TITLE = "Okta Management Settings";
        /// <summary>
        /// This name marks the single provider entry this class owns. BeforeSave also checks it
        /// against PrimaryIdentityProviderName to tell whether Okta currently controls the SAML
        /// settings.
        /// </summary>
        const string OKTA_PROVIDER_NAME = "Okta (Created by Okta Settings)";
        /// <summary>
        /// Assigned as the provider's NoUserFlowId only when CreateUsersAutomatically is on.
        /// </summary>
        const string OKTA_CREATE_USER_FLOW_ID = "9dd254d3-2b4b-11e7-85eb-fc54fd6e1dc7";

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises this object's PropertyChanged event.
        /// </summary>
        /// <param name="propertyName">The property that has a new value.</param>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            // Null or empty property names are dropped rather than raised.
            if (string.IsNullOrEmpty(propertyName)) return;

            // Copying the delegate to a local means a handler removed between the null check and
            // the call cannot cause a null reference.
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion

        /// <summary>
        /// BeforeSave does not copy these management values into the SAML settings; they are only
        /// stored and edited here.
        /// </summary>
        [PropertyClassification(0, "Okta Subdomain", MANAGE_SECTION_TITLE)]
        public string OktaSubdomain
        {
            get { return this.oktaSubdomain; }
            set
            {
                this.oktaSubdomain = value;
                this.OnPropertyChanged("OktaSubdomain");
            }
        }
        [ORMField, WritableValue]
        string oktaSubdomain;

        [PropertyClassification(1, "Okta Api Token", MANAGE_SECTION_TITLE)]
        public string ApiToken
        {
            get { return this.apiToken; }
            set
            {
                this.apiToken = value;
                this.OnPropertyChanged("ApiToken");
            }
        }
        [ORMField, WritableValue]
        string apiToken;

        [PropertyClassification(2, "User Role Attribute", MANAGE_SECTION_TITLE)]
        public string UserRoleAttributeName
        {
            get { return this.userRoleAttributeName; }
            set
            {
                this.userRoleAttributeName = value;
                this.OnPropertyChanged("UserRoleAttributeName");
            }
        }
        [ORMField, WritableValue]
        string userRoleAttributeName;

        #region SAML Settings
        /// <summary>
        /// The Enabled checkbox is tied to SamlSettingsFound, so it only shows when the SAML
        /// module's settings exist.
        /// </summary>
        [BooleanPropertyHidden("SamlSettingsFound", false)]
        [PropertyClassification(3, "Enabled", SSO_SECTION_TITLE)]
        public bool Enabled
        {
            get { return this.isEnabled; }
            set
            {
                this.isEnabled = value;
                this.OnPropertyChanged("Enabled");
                // ValidForEditing is derived from Enabled and controls the visibility of every SSO
                // field below. It has to be re-raised here so those fields appear or disappear
                // when Enabled is toggled.
                this.OnPropertyChanged("ValidForEditing");
            }
        }
        [ORMField, WritableValue]
        bool isEnabled;

        [PropertyHidden(true)]
        public bool ValidForEditing
        {
            get
            {
                // Both conditions must hold. For example, when Enabled is true but SAML settings
                // are missing, the SSO fields stay hidden.
                return this.SamlSettingsFound && Enabled;
            }
        }

        [PropertyClassification(4, "Login URL", SSO_SECTION_TITLE)]
        [BooleanPropertyHidden("ValidForEditing", false)]
        public string LoginUrl
        {
            get { return this.loginUrl; }
            set
            {
                this.loginUrl = value;
                this.OnPropertyChanged("LoginUrl");
            }
        }

        [ORMField, WritableValue]
        string loginUrl;

        [PropertyClassification(5, "Logout URL", SSO_SECTION_TITLE)]
        [BooleanPropertyHidden("ValidForEditing", false)]
        public string LogoutUrl
        {
            get { return this.logoutUrl; }
            set
            {
                this.logoutUrl = value;
                this.OnPropertyChanged("LogoutUrl");
            }
        }

        [ORMField, WritableValue]
        string logoutUrl;

        [PropertyClassification(6, "Issuer/Entity ID", SSO_SECTION_TITLE)]
        [BooleanPropertyHidden("ValidForEditing", false)]
        public string Issuer
        {
            get { return this.issuer; }
            set
            {
                this.issuer = value;
                this.OnPropertyChanged("Issuer");
            }
        }

        [ORMField, WritableValue]
        string issuer;

        [PropertyClassification(7, "Name ID Policy", SSO_SECTION_TITLE)]
        [BooleanPropertyHidden("ValidForEditing", false)]
        public SAMLNameIDFormat NameIdFormat
        {
            get { return this.nameIdFormat; }
            set
            {
                this.nameIdFormat = value;
                this.OnPropertyChanged("NameIdFormat");
            }
        }

        [ORMField, WritableValue]
        SAMLNameIDFormat nameIdFormat;

        /// <summary>
        /// Hidden when NameIdFormat is EmailAddress, in addition to the ValidForEditing gate.
        /// </summary>
        [PropertyClassification(8, "User ID Attribute Name", SSO_SECTION_TITLE)]
        [PropertyHiddenByValue("NameIdFormat", SAMLNameIDFormat.EmailAddress, true)]
        [BooleanPropertyHidden("ValidForEditing", false)]
        public string UserIDAttributeName
        {
            // The first read with a null field stores "user_id" in the field. Reading therefore
            // changes stored state, and setting null only resets the value to "user_id" on the
            // next read.
            get { return this.userIdAttributeName ?? (this.userIdAttributeName = "user_id"); }
            set
            {
                this.userIdAttributeName = value;
                this.OnPropertyChanged("UserIDAttributeName");
            }
        }

        [ORMField, WritableValue]
        string userIdAttributeName;

        [PropertyClassification(9, "Ignore Date Conditions", SSO_SECTION_TITLE)]
        [BooleanPropertyHidden("ValidForEditing", false)]
        public bool IgnoreDateConditions
        {
            get { return this.ignoreDateConditions; }
            set
            {
                this.ignoreDateConditions = value;
                this.OnPropertyChanged("IgnoreDateConditions");
            }
        }

        [ORMField, WritableValue]
        bool ignoreDateConditions;

        [PropertyClassification(10, "X.509 Certificate (PEM Format)", SSO_SECTION_TITLE)]
        [LongTextPropertyEditor(250)]
        [BooleanPropertyHidden("ValidForEditing", false)]
        public string Certificate
        {
            get { return this.certificate; }
            set
            {
                this.certificate = value;
                this.OnPropertyChanged("Certificate");
            }
        }

        /// <summary>
        /// The certificate uses TextFieldConverter, unlike the default mapping on the other fields,
        /// to suit its long PEM text.
        /// </summary>
        [ORMField(typeof(TextFieldConverter))]
        [WritableValue]
        string certificate;

        [PropertyClassification(11, "Log Okta Requests & Responses", SSO_SECTION_TITLE)]
        [BooleanPropertyHidden("ValidForEditing", false)]
        public bool LogOkta
        {
            get { return this.logOkta; }
            set
            {
                this.logOkta = value;
                this.OnPropertyChanged("LogOkta");
            }
        }

        [ORMField, WritableValue]
        bool logOkta;

        [PropertyClassification(12, "Automatically Sync New Users on First Login", SSO_SECTION_TITLE)]
        [BooleanPropertyHidden("ValidForEditing", false)]
        public bool CreateUsersAutomatically
        {
            get { return this.createUsersAutomatically; }
            set
            {
                this.createUsersAutomatically = value;
                this.OnPropertyChanged("CreateUsersAutomatically");
            }
        }

        /// <summary>
        /// New instances start with automatic user creation on.
        /// </summary>
        [ORMField, WritableValue]
        bool createUsersAutomatically = true;

        [PropertyClassification(13, "Details:", SSO_SECTION_TITLE)]
        [BooleanPropertyHidden("ValidForEditing", false)]
        [ReadonlyEditor]
        public string CreateUsersCheckboxInfo
        {
            // Fixed explanatory text for the editor. The empty setter lets the property be bound
            // without storing anything.
            get { return "If this setting is off, users that have not been synced into Decisions will not be able to log in until the next sync cycle."; }
            set
            {
                // Do Nothing
            }
        }
        #endregion

        /// <summary>
        /// Backing cache for SamlSettings. It has no ORMField, so it is not persisted and is
        /// reloaded through the accessor.
        /// </summary>
        SAMLSettings samlSettings;

        /// <summary>
        /// Runs before the settings row is saved and pushes these values into the shared SAML
        /// settings. It throws when the SAML module's settings are missing and Enabled is on, the
        /// case validation marks as fatal.
        /// </summary>
        public override void BeforeSave()
        {
            base.BeforeSave();

            // This matches the Fatal validation issue, so a save that validation would block also
            // fails here.
            if (Enabled && !SamlSettingsFound)
                throw new InvalidOperationException("SAML Settings not found");

            if (Enabled)
            {
                // The snapshot is only taken while Okta is not yet primary. Repeated saves while
                // enabled therefore do not overwrite the saved pre-Okta state with Okta's own
                // values.
                if (SamlSettings.PrimaryIdentityProviderName != OKTA_PROVIDER_NAME)
                {
                    this.samlSettingsPrevEnabled = SamlSettings.Enabled;
                    this.samlSettingsPrevPrimary = SamlSettings.PrimaryIdentityProviderName;
                    this.samlSettingsPrevLog = SamlSettings.LogSAML;
                }

                SamlSettings.Enabled = true;
                SamlSettings.PrimaryIdentityProviderName = OKTA_PROVIDER_NAME;
                SamlSettings.LogSAML = LogOkta;
                // A null provider array is treated as an empty list.
                var providers = SamlSettings.IdentityProviders?.ToList() ?? new List<SAMLIdentityProvider>();
                // An existing entry with the Okta name is updated in place, otherwise a new one is
                // made. For example, [A, Okta] updates the second entry, while [A] becomes [A,
                // Okta].
                var provider = providers.FirstOrDefault(x => x.Name == OKTA_PROVIDER_NAME) ?? new SAMLIdentityProvider();
                provider.Name = OKTA_PROVIDER_NAME;
                provider.LoginUrl = LoginUrl;
                provider.LogoutUrl = LogoutUrl;
                provider.Issuer = Issuer;
                provider.NameIdFormat = NameIdFormat;
                provider.UserIDAttributeName = UserIDAttributeName;
                provider.IgnoreDateConditions = IgnoreDateConditions;
                provider.Certificate = Certificate;
                if (CreateUsersAutomatically)
                {
                    provider.ProcessFlowType = ProcessFlowType.CreateUser;
                    provider.NoUserFlowId = OKTA_CREATE_USER_FLOW_ID;
                    provider.ReTryLoginAfterFlow = true;
                }
                else
                {
                    // On a reused entry, NoUserFlowId and ReTryLoginAfterFlow keep whatever values
                    // an earlier save set.
                    provider.ProcessFlowType = ProcessFlowType.NoCreateUser;
                }

                // A reused entry is already in the list, so only a newly created one is appended.
                if (!providers.Contains(provider))
                    providers.Add(provider);
                // The provider list is written back as a new array and then persisted. Without
                // SaveSettings, the changes would stay in the cached object only.
                SamlSettings.IdentityProviders = providers.ToArray();
                ModuleSettingsAccessor<SAMLSettings>.SaveSettings();
            }
            else if (SamlSettings?.PrimaryIdentityProviderName == OKTA_PROVIDER_NAME)
            {
                // Restores the snapshot taken on the last enable, only while Okta is still primary,
                // so SAML settings that Okta never took over or that were changed since are kept.
                SamlSettings.Enabled = samlSettingsPrevEnabled;
                SamlSettings.PrimaryIdentityProviderName = samlSettingsPrevPrimary;
                SamlSettings.LogSAML = samlSettingsPrevLog;
                ModuleSettingsAccessor<SAMLSettings>.SaveSettings();
            }
        }

        public override BaseActionType[] GetActions(AbstractUserContext userContext, EntityActionType[] types)
        {
            List<BaseActionType> actions = new List<BaseActionType>();
            // Rights are checked on the caller's account.
            Account acc = userContext.GetAccount();
            
            // Either the portal administrator right or Administrate permission on this entity's
            // folder is enough.
            if (
                acc.GetUserRights<PortalAdministratorModuleRight>() != null ||
                FolderPermissionHelper.VerifyAccountPermission(EntityFolderID, acc, DecisionsFramework.ServiceLayer.Services.Folder.FolderPermission.Administrate)
            )
            {
                // A single Edit action, also used as the default action when the settings row is
                // clicked in a grid.
                actions.AddRange(new BaseActionType[] { new EditEntityAction(this.GetType(), "Edit", "Edits the Okta settings object") { IsDefaultGridAction = true } });
            }

            // Callers without either right get an empty array.
            return actions.ToArray();
        }

        #region IValidationSource
        /// <summary>
        /// The outcome depends on SAML settings being found and on Enabled. With SAML found and
        /// Okta disabled, the result is empty. With SAML missing, the issue is Fatal if Enabled is
        /// on, which BeforeSave would reject, and only Low otherwise.
        /// </summary>
        public DecisionsFramework.ValidationIssue[] GetValidationIssues()
        {
            var issues = new List<ValidationIssue>();
            if (SamlSettingsFound)
            {
                if (Enabled)
                {
                    // Each required field is checked separately, so all missing values are
                    // reported at once. Whitespace-only values count as missing.
                    if (string.IsNullOrWhiteSpace(Issuer))
                    {
                        issues.Add(new ValidationIssue(this, "Issuer is required", "", BreakLevel.Fatal));
                    }

                    if (string.IsNullOrWhiteSpace(LoginUrl))
                    {
                        issues.Add(new ValidationIssue(this, "Login Url is required", "", BreakLevel.Fatal));
                    }

                    if (string.IsNullOrWhiteSpace(Certificate))
                    {
                        issues.Add(new ValidationIssue(this, "Certificate is required", "", BreakLevel.Fatal));
                    }
                }
            }
            else
            {
                if (Enabled)
                {
                    issues.Add(new ValidationIssue(this, "Can't find SAML Settings. Verify that the Decisions.SAML module is installed.", "", BreakLevel.Fatal));
                }
                else
                {
                    issues.Add(new ValidationIssue(this, "Can't find SAML Settings. Okta SSO requires the Decisions.SAML module.", "", BreakLevel.Low));
                }
            }

            return issues.ToArray();
        }
        #endregion
    }
}
