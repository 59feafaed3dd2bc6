/*
 * Sends door commands from XProtect Access to S2 portals. Both ExecuteCommand overloads drop the
 * first character of the instance id to get the portal id, look up its partition through the
 * shared connection's controller, log the call and then set the door state. The first overload
 * uses the shared controller. The second builds its own controller from that controller's address
 * and the caller's S2 credentials, then connects and disconnects around the single command.
 */
using VideoOS.Platform.AccessControl.Plugin;

using S2Access.Plugin;
using System;

namespace S2Access.Managers {

	public class S2AccessCommandManager : ACCommandManager {
		#region Private members
		private ISystem _system;

		#endregion

		#region S2AccessCommandManager constructor

		internal S2AccessCommandManager(ISystem system) {
			_system = system;
		}

		public override ACCommandResult ExecuteCommand(string operationableInstanceId, string commandTypeId, string vmsUsername) {
			// An id shorter than one character makes Substring throw, so the command fails before
			// any logging.
			string portalId = operationableInstanceId.Substring(1);
			int partitionId = _system.ConnectionManager.Controller.getPortalPartitionId(portalId);
			ACUtil.Log(false, "ExecuteCommand", String.Format("Command: {0} - PartitionId: {1} - PortalId: {2} - VMSUser: {3}", commandTypeId, partitionId, operationableInstanceId, vmsUsername));

			_system.ConnectionManager.Controller.setDoorState(portalId, commandTypeId, partitionId);
			// Success is reported whenever setDoorState returns without throwing.
			return new ACCommandResult(true);
		}

        public override ACCommandResult ExecuteCommand(string operationableInstanceId, string commandTypeId, string username, string password, string vmsUsername) {
			string portalId = operationableInstanceId.Substring(1);
			int partitionId = _system.ConnectionManager.Controller.getPortalPartitionId(portalId);
			ACUtil.Log(false, "ExecuteCommand", String.Format("Command: {0} - PartitionId: {1} - PortalId: {2} - S2User: {3} - VMSUser: {4}", commandTypeId, partitionId, operationableInstanceId, username, vmsUsername));

			// Create controller object using BOTH the config and the username and password from the ACM user on XProtect
			ZALLENIX.S2API.Controller controller = new ZALLENIX.S2API.Controller(_system.ConnectionManager.Controller.Address, username, password, S2AccessConfigurationManager.log);
			controller.connect(false);

			try {
				controller.setDoorState(portalId, commandTypeId, partitionId);
			} finally {
				// Each command opens and closes its own connection, also when setDoorState throws.
				controller.disconnect();
			}
			return new ACCommandResult(true);
        }
		#endregion
	}
}
