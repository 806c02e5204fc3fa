// Plain in-memory stand-in for the host platform that loads the module (namespaces
// DecisionsFramework.*). It holds only what the module, its tests and the example call.
using DecisionsFramework.ServiceLayer;
using DecisionsFramework.ServiceLayer.Actions;
using DecisionsFramework.ServiceLayer.Services.Accounts;
using DecisionsFramework.ServiceLayer.Services.Administration;
using DecisionsFramework.ServiceLayer.Services.Folder;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DecisionsFramework
{
    public enum BreakLevel
    {
        Low,
        Fatal
    }

    public class ValidationIssue
    {
        public ValidationIssue(object source, string message, string text, BreakLevel level)
        {
            this.Message = message;
            this.BreakLevel = level;
        }

        public string Message { get; }
        public BreakLevel BreakLevel { get; }
    }

    public interface IValidationSource
    {
        ValidationIssue[] GetValidationIssues();
    }

    public class ValidationRulesAttribute : Attribute
    {
    }
}

namespace DecisionsFramework.Data.ORMapper
{
    public class ORMFieldAttribute : Attribute
    {
        public ORMFieldAttribute() { }

        public ORMFieldAttribute(Type converterType)
        {
            this.ConverterType = converterType;
        }

        public Type ConverterType { get; }
    }

    public class TextFieldConverter
    {
    }
}

namespace DecisionsFramework.Design.ConfigurationStorage.Attributes
{
    public class WritableValueAttribute : Attribute
    {
    }
}

namespace DecisionsFramework.Design.Properties
{
    public class PropertyClassificationAttribute : Attribute
    {
        public PropertyClassificationAttribute(int order, string name, string section)
        {
            this.Order = order;
            this.Name = name;
            this.Section = section;
        }

        public int Order { get; }
        public string Name { get; }
        public string Section { get; }
    }

    public class PropertyHiddenAttribute : Attribute
    {
        public PropertyHiddenAttribute(bool hidden)
        {
            this.Hidden = hidden;
        }

        public bool Hidden { get; }
    }

    public class ReadonlyEditorAttribute : Attribute
    {
    }

    public class LongTextPropertyEditorAttribute : Attribute
    {
        public LongTextPropertyEditorAttribute(int height)
        {
            this.Height = height;
        }

        public int Height { get; }
    }
}

namespace DecisionsFramework.Design.Properties.Attributes
{
    /// <summary>
    /// Hides the property while the named boolean property holds the given value.
    /// </summary>
    public class BooleanPropertyHiddenAttribute : Attribute
    {
        public BooleanPropertyHiddenAttribute(string propertyName, bool value)
        {
            this.PropertyName = propertyName;
            this.Value = value;
        }

        public string PropertyName { get; }
        public bool Value { get; }
    }

    /// <summary>
    /// Sets the property hidden or shown while the named property holds the given value.
    /// </summary>
    public class PropertyHiddenByValueAttribute : Attribute
    {
        public PropertyHiddenByValueAttribute(string propertyName, object value, bool hidden)
        {
            this.PropertyName = propertyName;
            this.Value = value;
            this.Hidden = hidden;
        }

        public string PropertyName { get; }
        public object Value { get; }
        public bool Hidden { get; }
    }
}

namespace DecisionsFramework.ServiceLayer
{
    /// <summary>
    /// The user a call is made for. The host hands it in.
    /// </summary>
    public class AbstractUserContext
    {
        Account account;

        public AbstractUserContext(Account account)
        {
            this.account = account;
        }

        public Account GetAccount()
        {
            return this.account;
        }
    }
}

namespace DecisionsFramework.ServiceLayer.Actions
{
    public class EntityActionType
    {
    }

    public class BaseActionType
    {
        public BaseActionType(string name)
        {
            this.Name = name;
        }

        public string Name { get; }
    }
}

namespace DecisionsFramework.ServiceLayer.Actions.Common
{
    public class EditEntityAction : BaseActionType
    {
        public EditEntityAction(Type entityType, string name, string description) : base(name) { }

        public bool IsDefaultGridAction { get; set; }
    }
}

namespace DecisionsFramework.ServiceLayer.Services.Accounts
{
    public class Account
    {
        public List<object> UserRights { get; } = new List<object>();
        public List<(string FolderId, FolderPermission Permission)> FolderPermissions { get; } = new List<(string, FolderPermission)>();

        /// <summary>
        /// Returns the account's right of type T, or null when it has none.
        /// </summary>
        public T GetUserRights<T>() where T : class
        {
            return this.UserRights.OfType<T>().FirstOrDefault();
        }
    }
}

namespace DecisionsFramework.ServiceLayer.Services.Administration
{
    public class PortalAdministratorModuleRight
    {
    }

    /// <summary>
    /// A module's settings object, kept by the host in a folder.
    /// </summary>
    public abstract class AbstractModuleSettings
    {
        public string EntityName { get; set; }
        public string EntityFolderID { get; set; }

        public virtual void BeforeSave() { }

        public virtual BaseActionType[] GetActions(AbstractUserContext userContext, EntityActionType[] types)
        {
            return new BaseActionType[0];
        }
    }
}

namespace DecisionsFramework.ServiceLayer.Services.Folder
{
    public enum FolderPermission
    {
        Administrate
    }
}

namespace DecisionsFramework.ServiceLayer.Utilities
{
    /// <summary>
    /// The host's store of installed module settings, one object per settings type.
    /// </summary>
    public static class ModuleSettingsAccessor<T> where T : AbstractModuleSettings
    {
        static T settings;

        /// <summary>
        /// Installs a module's settings as the host does; null leaves the module uninstalled.
        /// </summary>
        public static void Install(T moduleSettings)
        {
            settings = moduleSettings;
        }

        /// <summary>
        /// Returns the installed settings, or null while the module is not installed.
        /// </summary>
        public static T GetSettings()
        {
            return settings;
        }

        public static void SaveSettings()
        {
            settings.BeforeSave();
        }
    }
}

namespace DecisionsFramework.Utilities
{
    public static class FolderPermissionHelper
    {
        public static bool VerifyAccountPermission(string folderId, Account account, FolderPermission permission)
        {
            return account.FolderPermissions.Contains((folderId, permission));
        }
    }
}
