/*
 * Stand-in for the game's character bodies (RoR2, KinematicCharacterController): the body with its
 * stats, buffs and authority, its motor, input, facing, health, hurtboxes, team and model. The
 * motor moves the body by its velocity each fixed step; whether it stands on ground is set by the
 * scene.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2
{
    public enum TeamIndex : sbyte
    {
        None = -1,
        Neutral,
        Player,
        Monster
    }

    public struct TeamMask
    {
        int bits;

        /// <summary>
        /// Every team but the given one.
        /// </summary>
        public static TeamMask GetEnemyTeams(TeamIndex teamIndex)
        {
            TeamMask mask = new TeamMask { bits = (1 << 3) - 1 };
            if (teamIndex >= 0) mask.bits &= ~(1 << (int)teamIndex);
            return mask;
        }

        public bool HasTeam(TeamIndex teamIndex) => teamIndex >= 0 && (bits & (1 << (int)teamIndex)) != 0;
    }

    public struct LayerIndex
    {
        public int intVal;

        public LayerMask mask => 1 << intVal;
        public static LayerIndex world => new LayerIndex { intVal = 11 };
        public static LayerIndex entityPrecise => new LayerIndex { intVal = 10 };

        /// <summary>
        /// The layer of the bodies' own capsules, which the motors collide with.
        /// </summary>
        internal static LayerIndex body => new LayerIndex { intVal = 8 };
    }

    public class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex = TeamIndex.Player;
    }

    public class CharacterBody : MonoBehaviour
    {
        static readonly List<CharacterBody> instances = new List<CharacterBody>();
        static readonly System.Random dice = new System.Random(1);
        readonly Dictionary<BuffDef, int> buffs = new Dictionary<BuffDef, int>();
        readonly List<KeyValuePair<BuffDef, float>> timedBuffs = new List<KeyValuePair<BuffDef, float>>();

        public string baseNameToken, subtitleNameToken;
        public float baseMaxHealth = 110, levelMaxHealth = 33, baseDamage = 12, levelDamage = 2.4f, baseArmor, baseMoveSpeed = 7;
        public float baseAttackSpeed = 1, baseCrit;
        public int baseJumpCount = 1;
        public float level = 1;
        public Texture portraitIcon;
        public HurtBox mainHurtBox;
        public bool isSprinting;

        /// <summary>
        /// True on the client that controls this body; false makes it a remote copy.
        /// </summary>
        public bool hasEffectiveAuthority { get; set; } = true;

        public static ReadOnlyCollection<CharacterBody> readOnlyInstancesList => instances.AsReadOnly();

        /// <summary>
        /// Per-level values add on top of the base for each level past the first.
        /// </summary>
        public float maxHealth => baseMaxHealth + levelMaxHealth * (level - 1);
        public float damage => baseDamage + levelDamage * (level - 1);
        public float attackSpeed => baseAttackSpeed;
        public float crit => baseCrit;
        public Vector3 corePosition => transform.position;
        public float radius => characterMotor ? characterMotor.Motor.Capsule.radius : 0.5f;

        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public CharacterDirection characterDirection => GetComponent<CharacterDirection>();

        void Awake() => instances.Add(this);
        void OnDestroy() => instances.Remove(this);

        /// <summary>
        /// A buff that cannot stack stays at one.
        /// </summary>
        public void AddBuff(BuffDef buffDef)
        {
            buffs.TryGetValue(buffDef, out int count);
            buffs[buffDef] = buffDef.canStack ? count + 1 : 1;
        }

        /// <summary>
        /// A buff that cannot stack keeps one timer, refreshed to the longer duration.
        /// </summary>
        public void AddTimedBuff(BuffDef buffDef, float duration)
        {
            int running = buffDef.canStack ? -1 : timedBuffs.FindIndex(entry => entry.Key == buffDef);
            if (running >= 0)
            {
                timedBuffs[running] = new KeyValuePair<BuffDef, float>(buffDef, Math.Max(duration, timedBuffs[running].Value));
                return;
            }
            AddBuff(buffDef);
            timedBuffs.Add(new KeyValuePair<BuffDef, float>(buffDef, duration));
        }

        public int GetBuffCount(BuffDef buffDef) => buffs.TryGetValue(buffDef, out int count) ? count : 0;

        internal bool RollCrit() => crit > 0 && dice.NextDouble() * 100 < crit;

        /// <summary>
        /// Timed buffs run out here, one stack each.
        /// </summary>
        void FixedUpdate()
        {
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                float left = timedBuffs[i].Value - Time.fixedDeltaTime;
                BuffDef buff = timedBuffs[i].Key;
                if (left > 1e-4f)
                {
                    timedBuffs[i] = new KeyValuePair<BuffDef, float>(buff, left);
                    continue;
                }
                timedBuffs.RemoveAt(i);
                buffs[buff] = Math.Max(0, GetBuffCount(buff) - 1);
            }
        }
    }

    /// <summary>
    /// Moves the body by its velocity each fixed step, with nothing in the way.
    /// </summary>
    public class CharacterMotor : MonoBehaviour
    {
        public Vector3 velocity;
        public bool isGrounded;

        public KinematicCharacterController.KinematicCharacterMotor Motor => GetComponent<KinematicCharacterController.KinematicCharacterMotor>();

        void FixedUpdate() => Motor.SetPosition(Motor.TransientPosition + velocity * Time.fixedDeltaTime, true);
    }

    public class InputBankTest : MonoBehaviour
    {
        public Vector3 aimDirection = Vector3.forward;
        public Vector3 moveVector;
        public ButtonState skill1, skill2, skill3, skill4;

        /// <summary>
        /// Aim rays start at the body's core.
        /// </summary>
        public Vector3 aimOrigin => transform.position;

        public struct ButtonState
        {
            public bool down;
        }
    }

    public class CharacterDirection : MonoBehaviour
    {
        public Vector3 forward = Vector3.forward;
    }

    /// <summary>
    /// Health starts full when the body wakes. Damage lowers it, none is taken under
    /// HiddenInvincibility, and the body dies at zero; each damage dealt and each death is
    /// announced through GlobalEventManager.
    /// </summary>
    public class HealthComponent : MonoBehaviour
    {
        public float health;

        public bool alive => health > 0;
        public CharacterBody body => GetComponent<CharacterBody>();

        void Awake() => health = body ? body.maxHealth : 100;

        public void TakeDamage(float damage, GameObject attacker)
        {
            if (!alive || (body && body.GetBuffCount(RoR2Content.Buffs.HiddenInvincibility) > 0)) return;
            health = Math.Max(0, health - damage);
            GlobalEventManager.NotifyDamage(new DamageDealtMessage { attacker = attacker });
            if (!alive) GlobalEventManager.NotifyDeath(new DamageReport { attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null });
        }
    }

    public class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;

        public TeamIndex teamIndex
        {
            get
            {
                TeamComponent team = healthComponent ? healthComponent.GetComponent<TeamComponent>() : null;
                return team ? team.teamIndex : TeamIndex.None;
            }
        }
    }

    public class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform;
    }

    public class CharacterModel : MonoBehaviour
    {
        public CharacterBody body;
    }
}

namespace KinematicCharacterController
{
    public struct CharacterGroundingReport
    {
        public Vector3 GroundNormal;
    }

    public class KinematicCharacterMotor : MonoBehaviour
    {
        public CapsuleCollider Capsule;
        public LayerMask CollidableLayers;

        /// <summary>
        /// Set by the scene; level ground unless it says otherwise.
        /// </summary>
        public CharacterGroundingReport GroundingStatus = new CharacterGroundingReport { GroundNormal = Vector3.up };

        /// <summary>
        /// How long ground snapping stays off; grounding itself is the scene's to set.
        /// </summary>
        internal float ungroundTime;

        public Vector3 TransientPosition => transform.position;

        public void SetPosition(Vector3 position, bool bypassInterpolation) => transform.position = position;
        public void ForceUnground(float time) => ungroundTime = time;
    }
}
