/*
 * Plain data holders: one carries debug settings and reply text, the other a port with its client
 * strings.
 */
using System.Collections.Generic;

namespace Janus.Debug
{
    public class DebugStatus
    {
        public uint MaxLength;
        public uint Level;
        public bool PrintOn;
        public bool RollingTraceOn;
        public bool ShowCategoryOn;
        public bool PersistOn;
        public string SubSystemPattern;
        public Dictionary<string, int> SubSystems;
        public string Error;
        public string Response;
        public string DriverVersion;

        /// <summary>
        /// Sets nothing, so every field starts at zero, false or null.
        /// </summary>
        public DebugStatus()
        {
        }
    }

    public class DebugBroadcastClients
    {
		public int Port { get; set; }

        /// <summary>
        /// Null until a caller assigns a list.
        /// </summary>
        public List<string> Clients { get; set; }
    }
}
