/*
 * Tests OktaSettings against the installed SAML settings and the accessor. They cover change
 * notifications and ValidForEditing, validation levels, and how SaveSettings adds or updates an
 * Okta identity provider in SAML and makes it primary. They also check that a disabled save hands
 * SAML back its earlier state, and which accounts get the Edit action. Fill supplies the fields
 * that enabled validation requires. Tests that uninstall SAML rely on the constructor reinstalling
 * it before the next test.
 */
using Decisions.SAML;
using DecisionsFramework;
using DecisionsFramework.ServiceLayer;
using DecisionsFramework.ServiceLayer.Actions.Common;
using DecisionsFramework.ServiceLayer.Services.Accounts;
using DecisionsFramework.ServiceLayer.Services.Administration;
using DecisionsFramework.ServiceLayer.Services.Folder;
using DecisionsFramework.ServiceLayer.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Decisions.Okta.Tests
{
    /// <summary>
    /// The host stand-in keeps installed settings in static state, so these tests stay in one class,
    /// which xunit runs one test at a time. Each test starts with both modules installed afresh.
    /// </summary>
    public class OktaSettingsTests
    {
        /// <summary>
        /// The provider name the tests expect in SAML's provider list and as its primary provider.
        /// </summary>
        const string OKTA = "Okta (Created by Okta Settings)";

        /// <summary>
        /// Baseline SAML state: disabled, "Corporate" as the only and primary provider, logging
        /// off. The disable test expects this state to come back.
        /// </summary>
        readonly SAMLSettings saml = new SAMLSettings
        {
            Enabled = false,
            PrimaryIdentityProviderName = "Corporate",
            LogSAML = false,
            IdentityProviders = new[] { new SAMLIdentityProvider { Name = "Corporate" } }
        };
        /// <summary>
        /// Matches the folder id given Administrate to folderAdmin in the actions test.
        /// </summary>
        readonly OktaSettings okta = new OktaSettings { EntityFolderID = "settings-folder" };

        public OktaSettingsTests()
        {
            ModuleSettingsAccessor<SAMLSettings>.Install(this.saml);
            ModuleSettingsAccessor<OktaSettings>.Install(this.okta);
        }

        /// <summary>
        /// Issuer, LoginUrl and Certificate are what enabled validation demands. LogoutUrl and
        /// LogOkta are set so the save test can check they are copied.
        /// </summary>
        void Fill()
        {
            this.okta.Enabled = true;
            this.okta.Issuer = "http://www.okta.com/exk1";
            this.okta.LoginUrl = "https://example.okta.com/sso/saml";
            this.okta.LogoutUrl = "https://example.okta.com/logout";
            this.okta.Certificate = "-----BEGIN CERTIFICATE-----";
            this.okta.LogOkta = true;
        }

        [Fact]
        public void Editing_RaisesChangesAndShowsSsoFieldsOnlyWithSamlAndEnabled()
        {
            var raised = new List<string>();
            this.okta.PropertyChanged += (sender, e) => raised.Add(e.PropertyName);

            // ValidForEditing needs both Enabled and an installed SAML module, as the check at the
            // end of this test shows.
            Assert.False(this.okta.ValidForEditing);
            this.okta.Enabled = true;
            // Both notifications are expected, in this order, from a single assignment.
            Assert.Equal(new[] { "Enabled", "ValidForEditing" }, raised);
            Assert.True(this.okta.ValidForEditing);
            // The default is "user_id", and the save test expects it copied to the provider.
            Assert.Equal("user_id", this.okta.UserIDAttributeName);
            this.okta.UserIDAttributeName = "uid";
            Assert.Equal("uid", this.okta.UserIDAttributeName);

            ModuleSettingsAccessor<SAMLSettings>.Install(null);
            Assert.False(new OktaSettings { Enabled = true }.ValidForEditing);
        }

        [Fact]
        public void Validation_EnabledNeedsIssuerLoginUrlAndCertificate()
        {
            this.okta.Enabled = true;
            // A whitespace-only Issuer counts as missing. All three messages are expected in this
            // order, and each one is Fatal.
            this.okta.Issuer = " ";
            var issues = this.okta.GetValidationIssues();
            Assert.Equal(new[] { "Issuer is required", "Login Url is required", "Certificate is required" }, issues.Select(x => x.Message));
            Assert.All(issues, x => Assert.Equal(BreakLevel.Fatal, x.BreakLevel));

            this.Fill();
            Assert.Empty(this.okta.GetValidationIssues());
        }

        [Fact]
        public void Validation_MissingSamlIsFatalOnlyWhenEnabled()
        {
            ModuleSettingsAccessor<SAMLSettings>.Install(null);

            // Without SAML there is exactly one issue: Low while disabled, so saving still goes
            // ahead, and Fatal once Enabled.
            Assert.Equal(BreakLevel.Low, Assert.Single(new OktaSettings().GetValidationIssues()).BreakLevel);
            Assert.Equal(BreakLevel.Fatal, Assert.Single(new OktaSettings { Enabled = true }.GetValidationIssues()).BreakLevel);
        }

        [Fact]
        public void SaveEnabled_MakesOktaThePrimaryProvider()
        {
            this.Fill();
            this.okta.NameIdFormat = SAMLNameIDFormat.EmailAddress;
            this.okta.IgnoreDateConditions = true;

            ModuleSettingsAccessor<OktaSettings>.SaveSettings();

            // LogSAML follows LogOkta. The Okta provider is appended after the existing one rather
            // than replacing it, and it becomes primary.
            Assert.True(this.saml.Enabled);
            Assert.True(this.saml.LogSAML);
            Assert.Equal(OKTA, this.saml.PrimaryIdentityProviderName);
            Assert.Equal(new[] { "Corporate", OKTA }, this.saml.IdentityProviders.Select(x => x.Name));
            var provider = this.saml.IdentityProviders[1];
            Assert.Equal(this.okta.LoginUrl, provider.LoginUrl);
            Assert.Equal(this.okta.LogoutUrl, provider.LogoutUrl);
            Assert.Equal(this.okta.Issuer, provider.Issuer);
            Assert.Equal(SAMLNameIDFormat.EmailAddress, provider.NameIdFormat);
            Assert.Equal("user_id", provider.UserIDAttributeName);
            Assert.True(provider.IgnoreDateConditions);
            Assert.Equal(this.okta.Certificate, provider.Certificate);
            // With the default CreateUsersAutomatically, the provider gets CreateUser, this fixed
            // flow id and ReTryLoginAfterFlow set.
            Assert.Equal(ProcessFlowType.CreateUser, provider.ProcessFlowType);
            Assert.Equal("9dd254d3-2b4b-11e7-85eb-fc54fd6e1dc7", provider.NoUserFlowId);
            Assert.True(provider.ReTryLoginAfterFlow);
        }

        [Fact]
        public void SaveTwiceThenDisabled_KeepsOneProviderAndGivesSamlBackItsEarlierState()
        {
            // Set before the first enabled save, whose LogOkta is false, so the later disable must
            // restore true rather than keep the saved value.
            this.saml.LogSAML = true;
            this.Fill();
            this.okta.LogOkta = false;
            ModuleSettingsAccessor<OktaSettings>.SaveSettings();
            this.okta.Issuer = "http://www.okta.com/exk2";
            // A second enabled save updates the Okta provider in place: one Okta entry, two
            // providers in all.
            ModuleSettingsAccessor<OktaSettings>.SaveSettings();

            Assert.Equal("http://www.okta.com/exk2", Assert.Single(this.saml.IdentityProviders, x => x.Name == OKTA).Issuer);
            Assert.Equal(2, this.saml.IdentityProviders.Length);

            this.okta.Enabled = false;
            // Disabling gives SAML back the state it had before the first enabled save: disabled,
            // "Corporate" primary, logging as it was.
            ModuleSettingsAccessor<OktaSettings>.SaveSettings();

            Assert.False(this.saml.Enabled);
            Assert.Equal("Corporate", this.saml.PrimaryIdentityProviderName);
            Assert.True(this.saml.LogSAML);

            // SAML reconfigured since the disable keeps its settings on the next disabled save.
            this.saml.Enabled = true;
            this.saml.PrimaryIdentityProviderName = "Other";
            // The expected outcome is that this second disabled save leaves the new SAML values
            // untouched.
            ModuleSettingsAccessor<OktaSettings>.SaveSettings();
            Assert.True(this.saml.Enabled);
            Assert.Equal("Other", this.saml.PrimaryIdentityProviderName);
        }

        [Fact]
        public void SaveWithoutAutomaticSync_GivesNoCreateUser()
        {
            this.Fill();
            // Turning automatic creation off is expected to give NoCreateUser and no flow id.
            this.okta.CreateUsersAutomatically = false;

            ModuleSettingsAccessor<OktaSettings>.SaveSettings();

            var provider = Assert.Single(this.saml.IdentityProviders, x => x.Name == OKTA);
            Assert.Equal(ProcessFlowType.NoCreateUser, provider.ProcessFlowType);
            Assert.Null(provider.NoUserFlowId);
        }

        [Fact]
        public void SaveWithoutSaml_ThrowsOnlyWhenEnabled()
        {
            ModuleSettingsAccessor<SAMLSettings>.Install(null);
            this.okta.OktaSubdomain = "acme";

            // While disabled, a save without SAML completes. Once Enabled, the same save throws
            // InvalidOperationException.
            ModuleSettingsAccessor<OktaSettings>.SaveSettings();
            this.okta.Enabled = true;
            Assert.Throws<InvalidOperationException>(() => ModuleSettingsAccessor<OktaSettings>.SaveSettings());
        }

        [Fact]
        public void Actions_EditOnlyForPortalAdministratorOrFolderAdministrator()
        {
            var admin = new Account();
            admin.UserRights.Add(new PortalAdministratorModuleRight());
            var folderAdmin = new Account();
            folderAdmin.FolderPermissions.Add(("settings-folder", FolderPermission.Administrate));
            var otherFolderAdmin = new Account();
            otherFolderAdmin.FolderPermissions.Add(("other-folder", FolderPermission.Administrate));

            foreach (var account in new[] { admin, folderAdmin })
            {
                // Both the portal right and Administrate on the settings' own folder are expected
                // to give exactly one default-grid EditEntityAction named Edit; the null action
                // types are accepted.
                var action = Assert.IsType<EditEntityAction>(Assert.Single(this.okta.GetActions(new AbstractUserContext(account), null)));
                Assert.Equal("Edit", action.Name);
                Assert.True(action.IsDefaultGridAction);
            }
            // Administrate on another folder, or no rights at all, gives no actions.
            Assert.Empty(this.okta.GetActions(new AbstractUserContext(otherFolderAdmin), null));
            Assert.Empty(this.okta.GetActions(new AbstractUserContext(new Account()), null));
        }
    }
}
