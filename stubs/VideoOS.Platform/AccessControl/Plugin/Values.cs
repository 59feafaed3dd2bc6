// Stand-in for the video management server's SDK (VideoOS.Platform.AccessControl.Plugin): the value
// classes that pass between the host and a plug-in. Each keeps what it is given.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace VideoOS.Platform.AccessControl.Plugin
{
    public enum ACPropertyDefinitionTypes
    {
        StringType,
        PasswordStringType,
        BoolType
    }

    public enum ACExternalCommandTypes
    {
        OpenUrlInExternalBrowser
    }

    public class ACProperty
    {
        public ACProperty(string key, string value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; }
        public string Value { get; }
    }

    public class ACPropertyDefinition
    {
        public ACPropertyDefinition(string key, string displayName, string defaultValue, int sortIndex, bool ignored, string description,
                                    ACPropertyDefinitionTypes type, List<ACProperty> values)
        {
            Key = key;
            DisplayName = displayName;
            DefaultValue = defaultValue;
            SortIndex = sortIndex;
            Description = description;
            Type = type;
            Values = values;
        }

        public string Key { get; }
        public string DisplayName { get; }
        public string DefaultValue { get; }
        public int SortIndex { get; }
        public string Description { get; }
        public ACPropertyDefinitionTypes Type { get; }
        public List<ACProperty> Values { get; }
    }

    public class ACPropertyValidationResult
    {
        /// <summary>
        /// A result without a key or message reports success.
        /// </summary>
        public ACPropertyValidationResult()
        {
        }

        public ACPropertyValidationResult(string key, string message)
        {
            Key = key;
            Message = message;
        }

        public string Key { get; }
        public string Message { get; }
        public bool Success => Key == null && Message == null;
    }

    public class ACCategoryInfo
    {
    }

    public class ACIconInfo
    {
        public ACIconInfo(string key, Image icon)
        {
            Key = key;
            Icon = icon;
        }

        public string Key { get; }
        public Image Icon { get; }
    }

    public class ACExternalCommand
    {
        public ACExternalCommand(string name, string url, ACExternalCommandTypes type, int sortIndex)
        {
            Name = name;
            Url = url;
            Type = type;
            SortIndex = sortIndex;
        }

        public string Name { get; }
        public string Url { get; }
        public ACExternalCommandTypes Type { get; }
        public int SortIndex { get; }
    }

    public class ACState
    {
        public ACState(string id, List<string> stateTypeIds, string iconKey, IEnumerable<ACProperty> properties)
        {
            Id = id;
            StateTypeIds = stateTypeIds;
            IconKey = iconKey;
            Properties = properties;
        }

        public string Id { get; }
        public List<string> StateTypeIds { get; }
        public string IconKey { get; }
        public IEnumerable<ACProperty> Properties { get; }
    }

    public class ACEvent
    {
        public ACEvent(string id, string eventTypeId, string sourceId, DateTime timestamp, string message, string condition,
                       List<string> credentialHolderIds, List<string> sourceNames, List<ACProperty> properties)
        {
            Id = id;
            EventTypeId = eventTypeId;
            SourceId = sourceId;
            Timestamp = timestamp;
            Message = message;
            Condition = condition;
            CredentialHolderIds = credentialHolderIds;
            SourceNames = sourceNames;
            Properties = properties;
        }

        public string Id { get; }
        public string EventTypeId { get; }
        public string SourceId { get; }
        public DateTime Timestamp { get; }
        public string Message { get; }
        public string Condition { get; }
        public List<string> CredentialHolderIds { get; }
        public List<string> SourceNames { get; }
        public List<ACProperty> Properties { get; }
    }

    public class ACCredentialHolder
    {
        public ACCredentialHolder(string id, string name, List<string> categories, Bitmap image, List<ACProperty> properties)
        {
            Id = id;
            Name = name;
            Categories = categories;
            Image = image;
            Properties = properties;
        }

        public string Id { get; }
        public string Name { get; }
        public List<string> Categories { get; }
        public Bitmap Image { get; }
        public List<ACProperty> Properties { get; }
    }

    public class ACCredentialHolderSearchResult
    {
        public ACCredentialHolderSearchResult(string id, string name, List<string> categories)
        {
            Id = id;
            Name = name;
            Categories = categories;
        }

        public string Id { get; }
        public string Name { get; }
        public List<string> Categories { get; }
    }

    public class ACCredentialHolderSearchResults
    {
        public ACCredentialHolderSearchResults(List<ACCredentialHolderSearchResult> results, bool moreAvailable)
        {
            Results = results;
            MoreAvailable = moreAvailable;
        }

        public List<ACCredentialHolderSearchResult> Results { get; }
        public bool MoreAvailable { get; }
    }

    public class ACCommandResult
    {
        public ACCommandResult(bool success)
        {
            Success = success;
        }

        public bool Success { get; }
    }

    public class ACUserCredentialsValidationResult
    {
        public ACUserCredentialsValidationResult(bool success)
        {
            Success = success;
        }

        public bool Success { get; }
    }

    public class ACFetchConfigurationStatusChangedEventArgs : EventArgs
    {
        public ACFetchConfigurationStatusChangedEventArgs(ACConfiguration configuration)
        {
            Configuration = configuration;
        }

        public ACFetchConfigurationStatusChangedEventArgs(string error)
        {
            Error = error;
        }

        public ACConfiguration Configuration { get; }
        public string Error { get; }
    }

    public class ACFetchPersonalizedConfigurationStatusChangedEventArgs : EventArgs
    {
        public ACFetchPersonalizedConfigurationStatusChangedEventArgs(double progress, string message, string username)
        {
            Progress = progress;
            Message = message;
            Username = username;
        }

        public ACFetchPersonalizedConfigurationStatusChangedEventArgs(ACConfiguration configuration, string username, string configVersion)
        {
            Progress = 1;
            Configuration = configuration;
            Username = username;
            ConfigVersion = configVersion;
        }

        public ACFetchPersonalizedConfigurationStatusChangedEventArgs(string error, string username)
        {
            Error = error;
            Username = username;
        }

        public double Progress { get; }
        public string Message { get; }
        public string Username { get; }
        public ACConfiguration Configuration { get; }
        public string ConfigVersion { get; }
        public string Error { get; }
    }

    public static class ACUtil
    {
        public static void Log(bool isError, string source, string message)
        {
            Console.Error.WriteLine("{0:HH:mm:ss.fff} {1} [{2}] {3}", DateTime.Now, isError ? "ERROR" : "INFO", source, message);
        }
    }
}
