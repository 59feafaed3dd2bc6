// Stand-in for the video management server's SDK (VideoOS.Platform): the host's identity.
namespace VideoOS.Platform
{
    public class EnvironmentManager
    {
        public static EnvironmentManager Instance { get; } = new EnvironmentManager();

        /// <summary>
        /// This host's site; its server id is fixed.
        /// </summary>
        public FQID MasterSite { get; } = new FQID("S2AccessHost");
    }

    public class FQID
    {
        public FQID(string serverId)
        {
            ServerId = serverId;
        }

        public string ServerId { get; }
    }
}
