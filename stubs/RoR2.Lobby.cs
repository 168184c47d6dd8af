/*
 * Stand-in for the game's lobby (RoR2, RoR2.UI): the first local user and the network user behind
 * it with its survivor preference, the pre-game controller, and the character select screen.
 */
using UnityEngine;

namespace RoR2
{
    public static class LocalUserManager
    {
        static readonly LocalUser first = new LocalUser();

        /// <summary>
        /// The one local player of this machine.
        /// </summary>
        public static LocalUser GetFirstLocalUser() => first;
    }

    public class LocalUser
    {
        public NetworkUser currentNetworkUser { get; set; }
    }

    public class NetworkUser : MonoBehaviour
    {
        SurvivorDef preference;

        public SurvivorDef GetSurvivorPreference() => preference;
        public void SetSurvivorPreference(SurvivorDef survivorDef) => preference = survivorDef;
    }

    /// <summary>
    /// Exists while the lobby is open.
    /// </summary>
    public class PreGameController : MonoBehaviour
    {
        public static PreGameController instance { get; private set; }

        void Awake() => instance = this;

        void OnDestroy()
        {
            if (instance == this) instance = null;
        }
    }
}

namespace RoR2.UI
{
    public class CharacterSelectController : MonoBehaviour
    {
    }
}
