using System.Net.Sockets;

namespace HugeLauncher
{
    /// <summary>服务器列表条目。</summary>
    internal class ServerEntry
    {
        public string Address;
        public string DisplayName;
        public string Intro;
        public string Category;
        public bool Pinned;
        public string Ver;
    }
}
