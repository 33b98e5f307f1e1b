// Stand-in for the host "core server": the part of it that a provider calls back.
using System.Collections.Generic;
using System.Threading;

namespace Lanralin.Core
{
    public class CoreServerStub : ICoreServer
    {
        private int m_CacheClears;

        /// <summary>The host's own field metadata, filled by whoever hosts this stand-in.</summary>
        public Dictionary<string, FieldInfo> Fields { get; } = new Dictionary<string, FieldInfo>();

        public int CacheClears
        {
            get { return Volatile.Read(ref m_CacheClears); }
        }

        public void ClearProvidersCache()
        {
            Interlocked.Increment(ref m_CacheClears);
            Logger.WriteInfo("CoreServer: providers cache cleared");
        }

        public FieldInfo GetFieldInfo(string symbol, string userId)
        {
            FieldInfo fi;
            Fields.TryGetValue(symbol, out fi);
            return fi;
        }
    }
}
