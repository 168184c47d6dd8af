/*
 * Stand-in for the engine's asset loading (UnityEngine.AddressableAssets,
 * UnityEngine.ResourceManagement.AsyncOperations) and for the game assets that the mod loads
 * through it. Each known key gives a finished handle on a plain placeholder: a survivor body
 * prefab with every part that the mod and the host touch, its lobby display prefab, the standard
 * shader and two effect materials. Prefabs sit under an inactive holder, so none of their
 * behaviours run until they are instantiated. An unknown key fails.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using EntityStates;
using KinematicCharacterController;
using RoR2;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    /// <summary>
    /// Always finished: as an enumerator it has nothing left to wait for.
    /// </summary>
    public struct AsyncOperationHandle<TObject> : IEnumerator
    {
        internal AsyncOperationHandle(TObject result)
        {
            Result = result;
        }

        public TObject Result { get; }
        object IEnumerator.Current => null;
        bool IEnumerator.MoveNext() => false;

        void IEnumerator.Reset()
        {
        }
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();
        static GameObject holder;

        /// <summary>
        /// The inactive parent of every prefab.
        /// </summary>
        internal static Transform Holder
        {
            get
            {
                if (!holder)
                {
                    holder = new GameObject("Prefabs");
                    holder.SetActive(false);
                }
                return holder.transform;
            }
        }

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            string name = key as string;
            if (name == null || !assets.TryGetValue(name, out Object asset))
            {
                asset = Make(name);
                assets[name] = asset;
            }
            if (!(asset is TObject result)) throw new InvalidCastException(name + " is a " + asset.GetType().Name + ", not a " + typeof(TObject).Name);
            return new AsyncOperationHandle<TObject>(result);
        }

        static Object Make(string key)
        {
            switch (key)
            {
                case "RoR2/Base/Commando/CommandoBody.prefab": return Body();
                case "RoR2/Base/Commando/CommandoDisplay.prefab": return Display();
                case "RoR2/Base/Shaders/HGStandard.shader": return new Shader { name = "HGStandard" };
                case "RoR2/Base/Common/VFX/matTracerBright.mat": return Effect("matTracerBright");
                case "RoR2/Base/Common/VFX/matDustSoft.mat": return Effect("matDustSoft");
                default: throw new KeyNotFoundException("No asset has the key " + key);
            }
        }

        static Material Effect(string name)
        {
            return new Material(LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").Result) { name = name };
        }

        static GameObject Child(Transform parent, string name, Vector3 position, int layer)
        {
            GameObject child = new GameObject(name) { layer = layer };
            child.transform.SetParent(parent, false);
            child.transform.localPosition = position;
            return child;
        }

        static HurtBox Hurtbox(Transform model, string name, HealthComponent health)
        {
            HurtBox box = Child(model, name, Vector3.zero, LayerIndex.entityPrecise.intVal).AddComponent<HurtBox>();
            box.healthComponent = health;
            return box;
        }

        /// <summary>
        /// The body's root is its core, 0.91 above the feet, with a 1.82 tall capsule on the
        /// bodies' layer; the model below it starts at the feet and carries the hurtboxes.
        /// </summary>
        static GameObject Body()
        {
            GameObject body = new GameObject("CommandoBody") { layer = LayerIndex.body.intVal };
            body.transform.SetParent(Holder, false);
            CharacterBody character = body.AddComponent<CharacterBody>();
            character.baseNameToken = "COMMANDO_BODY_NAME";
            body.AddComponent<TeamComponent>();
            HealthComponent health = body.AddComponent<HealthComponent>();
            body.AddComponent<InputBankTest>();
            body.AddComponent<CharacterDirection>();
            ModelLocator locator = body.AddComponent<ModelLocator>();
            SkillLocator skills = body.AddComponent<SkillLocator>();
            skills.primary = body.AddComponent<GenericSkill>();
            skills.secondary = body.AddComponent<GenericSkill>();
            skills.utility = body.AddComponent<GenericSkill>();
            skills.special = body.AddComponent<GenericSkill>();
            EntityStateMachine main = body.AddComponent<EntityStateMachine>();
            main.customName = "Body";
            main.mainStateType = new SerializableEntityStateType(typeof(GenericCharacterMain));
            EntityStateMachine weapon = body.AddComponent<EntityStateMachine>();
            weapon.customName = "Weapon";
            weapon.mainStateType = new SerializableEntityStateType(typeof(Idle));
            CapsuleCollider capsule = body.AddComponent<CapsuleCollider>();
            capsule.radius = 0.5f;
            capsule.height = 1.82f;
            KinematicCharacterMotor motor = body.AddComponent<KinematicCharacterMotor>();
            motor.Capsule = capsule;
            motor.CollidableLayers = LayerIndex.world.mask | LayerIndex.body.mask;
            body.AddComponent<CharacterMotor>();

            Transform model = Child(Child(body.transform, "ModelBase", new Vector3(0, -0.91f, 0), 0).transform, "mdlCommando", Vector3.zero, 0).transform;
            locator.modelTransform = model;
            model.gameObject.AddComponent<CharacterModel>().body = character;
            Child(model, "CommandoMesh", Vector3.zero, 0).AddComponent<MeshRenderer>();
            HurtBox chest = Hurtbox(model, "MainHurtbox", health);
            chest.transform.localPosition = new Vector3(0, 0.91f, 0);
            CapsuleCollider trunk = chest.gameObject.AddComponent<CapsuleCollider>();
            trunk.radius = 0.4f;
            trunk.height = 1.6f;
            character.mainHurtBox = chest;
            HurtBox head = Hurtbox(model, "HeadHurtbox", health);
            head.transform.localPosition = new Vector3(0, 1.65f, 0);
            head.gameObject.AddComponent<SphereCollider>().radius = 0.2f;
            // A hurtbox that only some poses switch on, so it starts inactive.
            HurtBox kit = Hurtbox(model, "PackHurtbox", health);
            kit.transform.localPosition = new Vector3(0, 1.2f, -0.3f);
            kit.gameObject.AddComponent<BoxCollider>().size = new Vector3(0.4f, 0.5f, 0.2f);
            kit.gameObject.SetActive(false);
            return body;
        }

        static GameObject Display()
        {
            GameObject display = new GameObject("CommandoDisplay");
            display.transform.SetParent(Holder, false);
            GameObject model = Child(display.transform, "mdlCommando", Vector3.zero, 0);
            model.AddComponent<CharacterModel>();
            Child(model.transform, "CommandoMesh", Vector3.zero, 0).AddComponent<MeshRenderer>();
            return display;
        }
    }
}
