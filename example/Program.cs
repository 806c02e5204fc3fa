/*
 * Runs a line-driven console session against one OktaSettings object. Main installs the object in
 * ModuleSettingsAccessor, and also installs a SAMLSettings unless --no-saml is given, then records
 * every PropertyChanged name the object raises. Each input line goes to Show, Save, Actions or
 * Set. Show and Set use reflection over the settings' properties and attributes. Save and Actions
 * go through the installed object and the accessor. The okta instance and the accessor's static
 * store are shared across all commands, so every command sees the effects of the earlier ones.
 */
using Decisions.SAML;
using DecisionsFramework;
using DecisionsFramework.Design.Properties;
using DecisionsFramework.Design.Properties.Attributes;
using DecisionsFramework.ServiceLayer;
using DecisionsFramework.ServiceLayer.Actions;
using DecisionsFramework.ServiceLayer.Services.Accounts;
using DecisionsFramework.ServiceLayer.Services.Administration;
using DecisionsFramework.ServiceLayer.Services.Folder;
using DecisionsFramework.ServiceLayer.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Decisions.Okta.Example
{
    /// <summary>
    /// Plays the host's part for the module: installs its settings in a folder, then reads commands
    /// from standard input, one a line, and prints what each did. With --no-saml the SAML module is
    /// left uninstalled.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Used as the settings' EntityFolderID, so it is also the folder id that the "folder"
        /// account in Actions is given Administrate on.
        /// </summary>
        const string SETTINGS_FOLDER_ID = "Settings";

        static void Main(string[] args)
        {
            var okta = new OktaSettings { EntityFolderID = SETTINGS_FOLDER_ID };
            // The installed instance must be this same okta object: Save calls the accessor's
            // SaveSettings, which acts on whatever is installed, not on the object edited here.
            ModuleSettingsAccessor<OktaSettings>.Install(okta);
            // Without SAML, GetSettings returns null. saml.* commands then report an error and
            // Save skips its SAML printout. The tests expect validation to give one Low issue
            // while disabled and a Fatal one once Enabled.
            if (!args.Contains("--no-saml"))
                ModuleSettingsAccessor<SAMLSettings>.Install(new SAMLSettings());
            var raised = new List<string>();
            // Subscribed once for the whole session; the list is cleared before each plain
            // assignment so only that assignment's notifications are reported.
            okta.PropertyChanged += (sender, e) => raised.Add(e.PropertyName);

            string line;
            // ReadLine gives null at end of input, which ends the program. Blank lines match no
            // branch and print nothing.
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    // Order matters: the saml. prefix is tested before the general '=' case,
                    // otherwise "saml.Enabled=true" would be looked up as a property named
                    // "saml.Enabled" on OktaSettings and rejected.
                    if (line == "show")
                        Show(okta);
                    else if (line == "save")
                        Save(okta);
                    else if (words.Length == 2 && words[0] == "actions")
                        Actions(okta, words[1]);
                    else if (line.StartsWith("saml.") && line.Contains('='))
                    {
                        // Turning the missing module into an ArgumentException lets the catch
                        // below report it like any bad command.
                        SAMLSettings saml = ModuleSettingsAccessor<SAMLSettings>.GetSettings() ?? throw new ArgumentException("the SAML module is not installed");
                        // For example "saml.LogSAML=true" becomes "LogSAML=true" set on
                        // SAMLSettings; no change names are reported because no handler watches
                        // that object.
                        Set(saml, line.Substring("saml.".Length));
                        Console.WriteLine("set");
                    }
                    else if (line.Contains('='))
                    {
                        raised.Clear();
                        Set(okta, line);
                        // The tests expect "Enabled=true" to report "raised: Enabled,
                        // ValidForEditing".
                        Console.WriteLine("raised: " + (raised.Count == 0 ? "nothing" : string.Join(", ", raised)));
                    }
                    else if (line.Length > 0)
                        Console.WriteLine($"error: unknown command '{line}'");
                }
                catch (Exception e) when (e is ArgumentException || e is FormatException)
                {
                    // Only these two types are handled here; any other exception leaves the loop
                    // and ends the program.
                    Console.WriteLine("error: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Sets a property from "Name=Value" through its setter, as the host's editor does.
        /// </summary>
        static void Set(object target, string assignment)
        {
            // The first '=' splits name from value, so the value may itself contain '=':
            // "Issuer=a=b" sets Issuer to "a=b".
            int equals = assignment.IndexOf('=');
            string name = assignment.Substring(0, equals);
            string text = assignment.Substring(equals + 1);
            // The lookup is case-sensitive and the name is not trimmed, so "Issuer =x" looks for
            // "Issuer " and fails with an ArgumentException.
            PropertyInfo property = target.GetType().GetProperty(name);
            if (property == null || !property.CanWrite)
                throw new ArgumentException($"{name} is not a property that can be set");
            Type type = property.PropertyType;
            // Enum.Parse accepts a member name (case-sensitive) or a number, and an unknown name
            // throws ArgumentException. Convert.ChangeType turns "true" into a bool but throws
            // FormatException for "yes". An empty value sets a string property to "", not null.
            property.SetValue(target, type.IsEnum ? Enum.Parse(type, text) : Convert.ChangeType(text, type));
        }

        /// <summary>
        /// Prints the editor as the host lays it out from the attributes.
        /// </summary>
        static void Show(OktaSettings okta)
        {
            // Only properties carrying PropertyClassificationAttribute and not hidden are listed.
            // OrderBy is stable, so fields with equal Order keep reflection order.
            var fields = okta.GetType().GetProperties()
                .Select(p => (Property: p, Classification: p.GetCustomAttribute<PropertyClassificationAttribute>()))
                .Where(x => x.Classification != null && !Hidden(okta, x.Property))
                .OrderBy(x => x.Classification.Order);
            // A header is printed whenever the section differs from the previous field's. Fields
            // of one section whose Orders are interleaved with another section's therefore print
            // the header again. A leading null section prints no header.
            string section = null;
            foreach (var field in fields)
            {
                if (field.Classification.Section != section)
                    Console.WriteLine(section = field.Classification.Section);
                // A null value prints as nothing after "= ".
                Console.WriteLine($"  {field.Classification.Name} = {field.Property.GetValue(okta)}");
            }
        }

        /// <summary>
        /// A property is hidden if any one of its hiding attributes applies. A
        /// PropertyHiddenByValueAttribute with Hidden false never hides here and cannot override
        /// the others. Equals on boxed values needs the attribute value to have the same type as
        /// the property, for example the same enum type.
        /// </summary>
        static bool Hidden(object target, PropertyInfo property)
        {
            // Looks the named property up on the target afresh each time it is read.
            Func<string, object> read = name => target.GetType().GetProperty(name).GetValue(target);
            return property.GetCustomAttribute<PropertyHiddenAttribute>()?.Hidden == true
                || property.GetCustomAttributes<BooleanPropertyHiddenAttribute>().Any(a => (bool)read(a.PropertyName) == a.Value)
                || property.GetCustomAttributes<PropertyHiddenByValueAttribute>().Any(a => a.Hidden && Equals(read(a.PropertyName), a.Value));
        }

        static void Save(OktaSettings okta)
        {
            ValidationIssue[] issues = okta.GetValidationIssues();
            foreach (ValidationIssue issue in issues)
                Console.WriteLine($"{issue.BreakLevel}: {issue.Message}");
            // Only Fatal issues stop the save; Low ones are printed and saving goes on.
            if (issues.Any(x => x.BreakLevel == BreakLevel.Fatal))
            {
                Console.WriteLine("Nothing was saved.");
                return;
            }

            // The catch covers every exception type, for example the InvalidOperationException the
            // tests expect when Enabled is saved without SAML. The SAML printout below still runs
            // after a failure.
            try
            {
                ModuleSettingsAccessor<OktaSettings>.SaveSettings();
                Console.WriteLine("Saved.");
            }
            catch (Exception e)
            {
                Console.WriteLine("Save failed: " + e.Message);
            }

            SAMLSettings saml = ModuleSettingsAccessor<SAMLSettings>.GetSettings();
            if (saml == null)
                return;
            Console.WriteLine($"SAML: Enabled={saml.Enabled}, Primary={saml.PrimaryIdentityProviderName}, LogSAML={saml.LogSAML}");
            // A null provider array is treated as empty.
            foreach (SAMLIdentityProvider provider in saml.IdentityProviders ?? new SAMLIdentityProvider[0])
            {
                // Only properties whose value is not null are listed. bool and enum values are
                // never null, so they always appear.
                var members = provider.GetType().GetProperties().Where(p => p.GetValue(provider) != null).Select(p => $"{p.Name}={p.GetValue(provider)}");
                Console.WriteLine("  Provider: " + string.Join(", ", members));
            }
        }

        /// <summary>
        /// Asks for the actions of an account with the portal administrator right ("admin"), with
        /// Administrate on the settings' folder ("folder"), or with neither ("user").
        /// </summary>
        static void Actions(OktaSettings okta, string who)
        {
            // A fresh account per command, so rights from an earlier "actions" call never carry
            // over.
            var account = new Account();
            if (who == "admin")
                account.UserRights.Add(new PortalAdministratorModuleRight());
            else if (who == "folder")
                account.FolderPermissions.Add((okta.EntityFolderID, FolderPermission.Administrate));
            else if (who != "user")
                throw new ArgumentException($"unknown account '{who}': use admin, folder or user");

            // The tests expect one action named Edit for the admin and folder accounts and none
            // for the user account.
            BaseActionType[] actions = okta.GetActions(new AbstractUserContext(account), new EntityActionType[0]);
            Console.WriteLine(actions.Length == 0 ? "no actions" : "actions: " + string.Join(", ", actions.Select(x => x.Name)));
        }
    }
}
