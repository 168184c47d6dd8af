/*
 * Stand-in for the game's sound settings and listener (RoR2, RoR2.ConVar): the console with its
 * volume variables, which the host may set, and the live camera rigs. Also the smallest types of
 * RoR2.Audio and RoR2.Projectile, which the mod names only in using directives.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using RoR2.ConVar;
using UnityEngine;

namespace RoR2.ConVar
{
    public class BaseConVar
    {
        string value;

        internal BaseConVar(string name, string value)
        {
            this.name = name;
            this.value = value;
        }

        internal string name { get; }
        public string GetString() => value;
        public void SetString(string newValue) => value = newValue;
    }
}

namespace RoR2
{
    public class Console
    {
        readonly Dictionary<string, BaseConVar> variables = new Dictionary<string, BaseConVar>
        {
            ["volume_master"] = new BaseConVar("volume_master", "100"),
            ["volume_sfx"] = new BaseConVar("volume_sfx", "100")
        };

        public static Console instance { get; } = new Console();

        /// <summary>
        /// Null for a name that no variable has.
        /// </summary>
        public BaseConVar FindConVar(string name) => variables.TryGetValue(name, out BaseConVar variable) ? variable : null;
    }

    public class CameraRigController : MonoBehaviour
    {
        static readonly List<CameraRigController> instances = new List<CameraRigController>();

        public static ReadOnlyCollection<CameraRigController> readOnlyInstancesList => instances.AsReadOnly();

        void Awake() => instances.Add(this);
        void OnDestroy() => instances.Remove(this);
    }
}

namespace RoR2.Audio
{
    public class NetworkSoundEventDef : ScriptableObject
    {
    }
}

namespace RoR2.Projectile
{
    public class ProjectileController : MonoBehaviour
    {
    }
}
