using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Globalization;
using VideoOS.Platform.AccessControl.Plugin;

namespace S2Access.Plugin
{
    /// <summary>
    /// Definitions for an Access Control plugin for S2Access.
    /// </summary>
    public class S2AccessPlugin : ACPlugin
    {
        /// <summary>
        /// A unique Access Control plugin id which will never change for this plugin.
        /// </summary>
        public override System.Guid Id
        {
            // This id identifies the plugin type to the platform, so changing it makes existing
            // systems of this type unrecognised.
            get { return new System.Guid("879aaa65-2505-4b7f-aae4-c4a1567d83fa"); }
        }

        /// <summary>
        /// The human readable name of the Access Control plugin.
        /// </summary>
        public override string Name
        {
            get { return "S2Access"; }
        }

        /// <summary>
        /// The version of the plugin.
        /// </summary>
        public override System.Version Version
        {
            get { return new System.Version(AssemblyInfo.Version); }
        }

        private List<ACPropertyDefinition> _propertyDefinitions = new List<ACPropertyDefinition>();

        private List<ACCategoryInfo> _categories = new List<ACCategoryInfo>();

        private List<ACIconInfo> _icons = new List<ACIconInfo>();

        /// <summary>
        /// The plugin icon is presented together when upgrading the Access Control plugin for all systems of this type.
        /// </summary>
        public override Image Icon
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// The version string - which will be displayed in the Access Control plugin lists.
        /// The method below will generate a version number based on the fourth digit of the version.
        /// </summary>
        public override string VersionText
        {
            get
            {
                // Only values 1 to 26 get a letter suffix. Anything else, including the current
                // "0", yields the plain text "1.0".
                if (!int.TryParse(AssemblyInfo.Revision, out var number) || number <= 0 || number >= 27)
                    return string.Format(CultureInfo.InvariantCulture, "{0}.{1}", AssemblyInfo.Major, AssemblyInfo.Minor);

                // The number maps to a lowercase letter, so 1 gives "1.0a" and 3 gives "1.0c".
                return string.Format(CultureInfo.InvariantCulture, "{0}.{1}{2}", AssemblyInfo.Major, AssemblyInfo.Minor, (char)('a' + number - 1));
            }
        }

        /// <summary>
        /// Constructor to set up the plugin icons. The plugin icons are visible in the Administration client and Mobile client
        /// when using the Access Control feature. Each tile of the same type (for example 'Door') will be visible with the icon
        /// selected up to the state you change it to another icon. So each plugin that generates states (for example 'Alarm') must
        /// have icons for all the states (not needed for 'Normal' state as this uses the default icon).
        /// There is a hard limit that plugin icons must be 20 x 20 pixels.
        /// </summary>
        public S2AccessPlugin()
        {
            // Each icon name must match one of the CustomIcons constants, because states refer to
            // icons by these names.
            _icons.Add(new ACIconInfo(CustomIcons.InputNormal, S2Access.Properties.Resources.InputNormal));
            _icons.Add(new ACIconInfo(CustomIcons.InputAlarm, S2Access.Properties.Resources.InputAlarm));
            _icons.Add(new ACIconInfo(CustomIcons.InputInit, S2Access.Properties.Resources.InputInit));
            _icons.Add(new ACIconInfo(CustomIcons.OutputNormal, S2Access.Properties.Resources.OutputNormal));
            _icons.Add(new ACIconInfo(CustomIcons.OutputAlarm, S2Access.Properties.Resources.OutputAlarm));
            _icons.Add(new ACIconInfo(CustomIcons.OutputInit, S2Access.Properties.Resources.OutputInit));
        }

        /// <summary>
        /// Called for each Access Control plugin once when loaded from the Management Application.
        /// Use this function for initial setup of the property definitions (that can be used to edit the configuration of an Access Control system).
        /// </summary>
        public override void Init()
        {
            // The keys "Address", "Username", "Password" and "EnableBeta" must match the keys that
            // S2AccessSystem.SetProperties checks. Otherwise the entered values are never applied.
            _propertyDefinitions.Add(new ACPropertyDefinition("Address",
                "Address of my access control system", "", 0, /*this parameter is ignored*/ false, "Full URL required (ie http://192.168.0.250)",
                ACPropertyDefinitionTypes.StringType, new List<ACProperty>()));

            _propertyDefinitions.Add(new ACPropertyDefinition("Username",
                "Username", "", 0, /*this parameter is ignored*/ false, "",
                ACPropertyDefinitionTypes.StringType, new List<ACProperty>()));
            _propertyDefinitions.Add(new ACPropertyDefinition("Password",
                "Password", "", 0, /*this parameter is ignored*/ false, "",
                ACPropertyDefinitionTypes.PasswordStringType, new List<ACProperty>()));

            // The default is the string "false" because SetProperties passes the stored value to
            // Convert.ToBoolean.
            _propertyDefinitions.Add(new ACPropertyDefinition("EnableBeta",
                "Enable beta features", "false", 1, /*this parameter is ignored*/ false, "",
                ACPropertyDefinitionTypes.BoolType, new List<ACProperty>()));
        }

        /// <summary>
        /// Called once when the Access Control plugin is unloaded.
        /// </summary>
        public override void Close()
        {
            // All three lists are emptied, so GetIcons and GetPropertyDefinitions return empty
            // views after Close until they are filled again.
            _propertyDefinitions.Clear();
            _categories.Clear();
            _icons.Clear();
        }

        /// <summary>
        /// The plugin icons used for the states of the access control objects.
        /// </summary>
        public override IEnumerable<ACIconInfo> GetIcons()
        {
            // This is a read-only view over the live list, so callers cannot add icons, but later
            // changes to _icons show through.
            return new ReadOnlyCollection<ACIconInfo>(_icons);
        }

        /// <summary>
        /// The categories defined by this plugin.
        /// </summary>
        public override IEnumerable<ACCategoryInfo> GetCategories()
        {
            return new ReadOnlyCollection<ACCategoryInfo>(_categories);
        }

        /// <summary>
        /// The property definitions used to configure an Access Control system of this type.
        /// </summary>
        public override IEnumerable<ACPropertyDefinition> GetPropertyDefinitions()
        {
            return new ReadOnlyCollection<ACPropertyDefinition>(_propertyDefinitions);
        }

        /// <summary>
        /// Called multiple times if multiple systems of this type are added on the Access Control page in Management Application.
        /// </summary>
        /// <returns></returns>
        public override ACSystem GenerateAccessControlSystem()
        {
            // Each call returns a separate instance, so every configured system keeps its own
            // managers and settings.
            return new S2AccessSystem();
        }

        /// <summary>
        /// Called when a new plugin is added (and the user has entered configuration properties in the user interface).
        /// In case of successful validation the plugin user interface will display 'OK' or otherwise display the detailed error message.
        /// Do not do changes in this method, it is called in connection with the user editing properties for an Access Control system.
        /// </summary>
        /// <param name="properties">Current plugin properties values (for an existing system)</param>
        /// <returns>Result with property key and message in case of error, if the whole object is null no additional information is available.</returns>
        public override ACPropertyValidationResult ValidateProperties(IEnumerable<ACProperty> properties)
        {
            // Properties whose key has no matching definition are skipped, so unknown keys never
            // cause a validation error.
            foreach (ACProperty property in properties)
            {
                ACPropertyDefinition propertyDefinition = null;
                foreach (ACPropertyDefinition pd in _propertyDefinitions)
                {
                    if (pd.Key.Equals(property.Key))
                    {
                        propertyDefinition = pd;
                        break;
                    }
                }

                if (propertyDefinition != null)
                {
                    var key = property.Value;
                    if (string.IsNullOrWhiteSpace(key))
                    {
                        return new ACPropertyValidationResult(property.Key, propertyDefinition.DisplayName + " cannot be empty.");
                    }
                }
            }
            // A result built without a key or message reports success.
            return new ACPropertyValidationResult();
        }
    }
}
