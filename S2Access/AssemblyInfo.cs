using System;

namespace S2Access
{
    /// <summary>
    /// This is generated from all the standalone option settings
    /// </summary>
    internal abstract class AssemblyInfo
    {
        internal const string Major = "1";
        internal const string Minor = "0";
        internal const string Build = "0";
        internal const string Revision = "0";
        internal const string BuildDate = "";
        internal const string Version = "1.0.0.0";
        internal const string FileVersion = "1.0.0.0";
        internal const string AssemblyVersion = "1.0.0.0";
        internal const string CompanyName = "ZALLENIX Group Inc";
        internal const string Copyright = "ZALLENIX Group Inc. All rights reserved";
        internal const string Trademark = "";
        internal const string ProductName = "S2Access";
        internal const string ProductNameShort = "S2Access";
        internal const string Description = "XProtect Access (ACM) integration for S2 Netbox Access Control";
        internal const string Configuration = "Release";
        internal const string FullDescription = "XProtect Access (ACM) integration for S2 Netbox Access Control";
    }
}
