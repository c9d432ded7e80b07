// Stand-in for FishNet as the IL2CPP game exposes it (Il2CppFishNet.*): a single local peer; network
// behaviours carry their NetworkObject and connections are plain records.
using UnityEngine;

namespace Il2CppFishNet.Connection
{
    public class NetworkConnection
    {
        public int ClientId { get; set; }
    }
}

namespace Il2CppFishNet.Object
{
    public class NetworkObject : MonoBehaviour
    {
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject { get; set; }
    }
}
