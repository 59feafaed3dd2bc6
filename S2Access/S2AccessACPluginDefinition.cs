using System;
using System.Collections.Generic;
using System.Globalization;
using VideoOS.Platform.AccessControl.Plugin;

namespace S2Access {
	/// <summary>
	/// 	<para>
	/// 		Plugin definition class - main class (entry definition) of this plugin. Serves as the Identification Card for
	/// 		this plugin.
	/// 	</para>
	/// 	<para>
	/// 		Within this class you will define details about the plugin (id, name etc). This class will tells server side
	/// 		engine what are the access control plugins you are providing within this assembly.
	/// 	</para>
	/// </summary>
	public class S2AccessACPluginDefinition : ACPluginDefinition {
		/// <summary>
		/// Filled by Init and emptied by Close; ACPlugins returns this same list, so it is empty
		/// before Init runs.
		/// </summary>
		private List<ACPlugin> _accessControlPlugins = new List<ACPlugin>();

		public override Guid Id {
			// Fixed identity of this plugin definition; changing it makes the server treat the
			// plugin as a different one.
			get { return new Guid("4c701c5e-27e2-45f9-aa8b-a5061955c965"); }
		}

		public override string Name {
			get { return AssemblyInfo.ProductName; }
		}

		public override string Manufacturer {
			get { return AssemblyInfo.CompanyName; }
		}

		public override string VersionString {
			get {
				int revisionInt;
				// Revisions 1 to 26 map to a letter suffix, so revision 1 gives "1.0a" and 26
				// gives "1.0z"; zero, non-numeric or out-of-range revisions give plain
				// "Major.Minor", e.g. "1.0".
				if (int.TryParse(AssemblyInfo.Revision, out revisionInt) && revisionInt > 0 && revisionInt < 27) {
					return string.Format(CultureInfo.InvariantCulture, "{0}.{1}{2}", new object[] {AssemblyInfo.Major, AssemblyInfo.Minor, (char)('a' + revisionInt - 1)});
				} else {
					return string.Format(CultureInfo.InvariantCulture, "{0}.{1}", new object[] {AssemblyInfo.Major, AssemblyInfo.Minor});
				}
			}
		}

		public override List<ACPlugin> ACPlugins {
			get { return _accessControlPlugins; }
		}

		public override void Init() {
			// Initialize the plugin here. This method is called once the plugin is loaded.
			_accessControlPlugins.Add(new Plugin.S2AccessPlugin());
		}

		public override void Close() {
			// Cleanup plugin resources here. It is not garanteed that this method will ever be called.
			_accessControlPlugins.Clear();
		}
	}
}
