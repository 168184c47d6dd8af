/*
 * Stand-in for the game's skills and entity states (RoR2, RoR2.Skills, EntityStates): skill defs
 * and families, the skill slots with their stock and recharge, the state machines that run entity
 * states, and the states' base classes. The "Body" machine's main state runs each skill slot from
 * the body's input, as a player's buttons do.
 */
using System;
using System.Linq;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName, skillNameToken, skillDescriptionToken, activationStateMachineName;
        public Sprite icon;
        public SerializableEntityStateType activationState;
        public int baseMaxStock = 1, rechargeStock = 1, stockToConsume = 1, requiredStock = 1;
        public float baseRechargeInterval;
        public InterruptPriority interruptPriority;
        public bool mustKeyPress, canceledFromSprinting, cancelSprintingOnActivation, beginSkillCooldownOnSkillEnd;
    }

    public class SkillFamily : ScriptableObject
    {
        public Variant[] variants = new Variant[0];

        public struct Variant
        {
            public SkillDef skillDef;
            public ViewablesCatalog.Node viewableNode;
        }
    }
}

namespace RoR2
{
    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary, secondary, utility, special;
    }

    /// <summary>
    /// One skill slot. It plays its family's first variant unless the host picks another, as a
    /// loadout does; it starts with full stock, recharges over the def's interval and spends stock
    /// on each activation.
    /// </summary>
    public class GenericSkill : MonoBehaviour
    {
        SkillFamily _skillFamily = null;
        float rechargeStopwatch;

        public int variantIndex;
        public int stock;

        public SkillFamily skillFamily => _skillFamily;
        public SkillDef skillDef => _skillFamily != null && variantIndex < _skillFamily.variants.Length ? _skillFamily.variants[variantIndex].skillDef : null;
        public int maxStock => skillDef ? skillDef.baseMaxStock : 0;

        void Awake() => stock = maxStock;

        public void AddOneStock() => stock = Math.Min(stock + 1, maxStock);

        /// <summary>
        /// Needs requiredStock; the def's activation state goes to its machine as an interrupt at
        /// the def's priority, and only an accepted state takes stockToConsume.
        /// </summary>
        public bool ExecuteIfReady()
        {
            SkillDef def = skillDef;
            if (!def || stock < def.requiredStock) return false;
            EntityStateMachine machine = EntityStateMachine.FindByCustomName(gameObject, def.activationStateMachineName);
            if (!machine) return false;
            EntityState state = (EntityState)Activator.CreateInstance(def.activationState.stateType);
            if (state is BaseSkillState skillState) skillState.activatorSkillSlot = this;
            if (!machine.SetInterruptState(state, def.interruptPriority)) return false;
            stock -= def.stockToConsume;
            return true;
        }

        void FixedUpdate()
        {
            SkillDef def = skillDef;
            if (!def || stock >= maxStock)
            {
                rechargeStopwatch = 0;
                return;
            }
            rechargeStopwatch += Time.fixedDeltaTime;
            if (rechargeStopwatch + 1e-4f < def.baseRechargeInterval) return;
            rechargeStopwatch = 0;
            stock = Math.Min(stock + def.rechargeStock, maxStock);
        }
    }

    /// <summary>
    /// Runs one entity state at a time. A next state takes effect at the next fixed step, the old
    /// state's OnExit before the new one's OnEnter; an interrupt is refused while the current (or
    /// already chosen next) state asks for a higher priority.
    /// </summary>
    public class EntityStateMachine : MonoBehaviour
    {
        EntityState nextState;

        public string customName;
        public SerializableEntityStateType mainStateType;

        public EntityState state { get; private set; }

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            return gameObject.components.OfType<EntityStateMachine>().FirstOrDefault(machine => machine.customName == customName);
        }

        public void SetNextState(EntityState newNextState)
        {
            newNextState.outer = this;
            nextState = newNextState;
        }

        public void SetNextStateToMain() => SetNextState(MainState());

        EntityState MainState() => (EntityState)Activator.CreateInstance(mainStateType.stateType);

        public bool SetInterruptState(EntityState newNextState, InterruptPriority priority)
        {
            EntityState current = nextState ?? state;
            if (current != null && current.GetMinimumInterruptPriority() > priority) return false;
            SetNextState(newNextState);
            return true;
        }

        void SetState(EntityState newState)
        {
            nextState = null;
            state?.OnExit();
            state = newState;
            state.outer = this;
            state.OnEnter();
        }

        void Start()
        {
            if (state == null) SetState(MainState());
        }

        void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }

        void Update() => state?.Update();

        void OnDestroy() => state?.OnExit();
    }
}

namespace EntityStates
{
    /// <summary>
    /// In the game's order: a state refuses interrupts of lower priority than its minimum.
    /// </summary>
    public enum InterruptPriority
    {
        Any,
        Skill,
        PrioritySkill,
        Pain
    }

    public struct SerializableEntityStateType
    {
        public SerializableEntityStateType(Type stateType)
        {
            this.stateType = stateType;
        }

        public Type stateType { get; }
    }

    public class EntityState
    {
        public EntityStateMachine outer;

        protected float age { get; set; }
        protected float fixedAge { get; set; }
        protected GameObject gameObject => outer.gameObject;
        protected Transform transform => outer.transform;
        protected CharacterBody characterBody => GetComponent<CharacterBody>();
        protected CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        protected CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        protected InputBankTest inputBank => GetComponent<InputBankTest>();
        protected HealthComponent healthComponent => GetComponent<HealthComponent>();
        protected SkillLocator skillLocator => GetComponent<SkillLocator>();

        /// <summary>
        /// Whether this client controls the body.
        /// </summary>
        protected bool isAuthority => characterBody && characterBody.hasEffectiveAuthority;

        protected T GetComponent<T>() => outer.GetComponent<T>();
        protected static void Destroy(UnityEngine.Object obj) => UnityEngine.Object.Destroy(obj);

        public virtual void OnEnter()
        {
        }

        public virtual void OnExit()
        {
        }

        public virtual void Update() => age += Time.deltaTime;
        public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;

        public virtual void OnSerialize(NetworkWriter writer)
        {
        }

        public virtual void OnDeserialize(NetworkReader reader)
        {
        }

        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
    }

    public class BaseState : EntityState
    {
        protected float damageStat => characterBody.damage;
        protected float attackSpeedStat => characterBody.attackSpeed;
        protected bool isGrounded => characterMotor && characterMotor.isGrounded;

        public Ray GetAimRay() => new Ray(inputBank.aimOrigin, inputBank.aimDirection);
        protected bool RollCrit() => characterBody.RollCrit();
        public TeamIndex GetTeam() => GetComponent<TeamComponent>().teamIndex;
    }

    public class BaseSkillState : BaseState
    {
        public GenericSkill activatorSkillSlot;

        /// <summary>
        /// The input of the slot that started this state.
        /// </summary>
        protected bool IsKeyDownAuthority()
        {
            SkillLocator slots = skillLocator;
            InputBankTest input = inputBank;
            if (!activatorSkillSlot || !slots || !input) return false;
            if (activatorSkillSlot == slots.primary) return input.skill1.down;
            if (activatorSkillSlot == slots.secondary) return input.skill2.down;
            if (activatorSkillSlot == slots.utility) return input.skill3.down;
            return activatorSkillSlot == slots.special && input.skill4.down;
        }
    }

    /// <summary>
    /// The state a machine rests in with nothing to do.
    /// </summary>
    public class Idle : EntityState
    {
    }

    /// <summary>
    /// The "Body" machine's main state: on the controlling client it runs each skill slot while
    /// its button is down, or only on a fresh press where the skill must be pressed anew.
    /// </summary>
    public class GenericCharacterMain : BaseState
    {
        readonly bool[] wasDown = new bool[4];

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            SkillLocator slots = skillLocator;
            InputBankTest input = inputBank;
            if (!isAuthority || !slots || !input) return;
            GenericSkill[] skills = { slots.primary, slots.secondary, slots.utility, slots.special };
            bool[] down = { input.skill1.down, input.skill2.down, input.skill3.down, input.skill4.down };
            for (int i = 0; i < 4; i++)
            {
                bool pressed = down[i] && !wasDown[i];
                wasDown[i] = down[i];
                if (!skills[i] || !skills[i].skillDef) continue;
                if (skills[i].skillDef.mustKeyPress ? pressed : down[i]) skills[i].ExecuteIfReady();
            }
        }
    }
}
