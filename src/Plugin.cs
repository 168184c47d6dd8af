/*
 * Registers a new survivor with the game's content system. Awake adds this object as a content
 * pack provider and hooks global kill and client damage events. LoadStaticContentAsync then builds
 * the body, skills, buff and survivor into one ContentPack, which GenerateContentPackAsync copies
 * out. A kill by a body carrying Fighter adds a hidden stacking buff. Fighter, on the controlling
 * client, turns each new stack into a refunded dash charge and, while airborne, a short flight
 * toward an enemy in the aim cone. The static fields are only filled during Awake and loading, so
 * anything that reads them must run after that.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using EntityStates;
using R2API;
using R2API.Utils;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace TojiMod
{
    [BepInDependency(PrefabAPI.PluginGUID)]
    [BepInDependency(LanguageAPI.PluginGUID)]
    [BepInDependency("com.bepis.r2api.content_management")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    [BepInPlugin("shadow.tojisurvivor", "Toji Fushiguro", "1.14.1")]
    public class Plugin : BaseUnityPlugin, IContentPackProvider
    {
        /// <summary>
        /// Directory of the plugin assembly. The portrait and skill icon PNGs are read from here,
        /// so Awake must set it before content loading starts.
        /// </summary>
        internal static string Folder;
        /// <summary>
        /// This shader and the two materials below stay null until LoadStaticContentAsync has
        /// awaited their Addressables loads.
        /// </summary>
        internal static Shader SurfaceShader;
        internal static Material Tracer;
        internal static Material Dust;
        internal static GameObject Body;
        /// <summary>
        /// Filled once during static loading and copied as a whole into the game's output pack.
        /// </summary>
        private readonly ContentPack pack = new ContentPack();
        public string identifier => "shadow.tojisurvivor";

        void Update()
        {
            WeaponAudio.Update();
        }

        /// <summary>
        /// Every subscription made here except the provider registration is removed again in
        /// OnDestroy.
        /// </summary>
        void Awake()
        {
            Folder = Path.GetDirectoryName(Info.Location);
            StartCoroutine(LobbyPanelTint.Watch());
            ContentManager.collectContentPackProviders += add => add(this);
            GlobalEventManager.onCharacterDeathGlobal += OnKill;
            GlobalEventManager.onClientDamageNotified += RemoteKatanaContact;
        }

        /// <summary>
        /// Handles only hits whose attacker carries Fighter and is not controlled by this client.
        /// If that attacker's "Weapon" state machine is currently running Cut, the confirmed hit is
        /// passed on to it.
        /// </summary>
        static void RemoteKatanaContact(DamageDealtMessage hit)
        {
            if (!hit.attacker) return;
            Fighter fighter = hit.attacker.GetComponent<Fighter>();
            if (!fighter) return;
            CharacterBody attacker = hit.attacker.GetComponent<CharacterBody>();
            // Bodies this client has authority over are skipped, so only remote fighters reach
            // Cut.RemoteImpact.
            if (!attacker || attacker.hasEffectiveAuthority) return;
            EntityStateMachine machine = EntityStateMachine.FindByCustomName(hit.attacker, "Weapon");
            Cut cut = machine ? machine.state as Cut : null;
            if (cut != null) cut.RemoteImpact();
        }

        void OnDestroy()
        {
            GlobalEventManager.onCharacterDeathGlobal -= OnKill;
            GlobalEventManager.onClientDamageNotified -= RemoteKatanaContact;
        }

        /// <summary>
        /// Fires for every death, but only kills whose attacker body carries Fighter add one
        /// KillPulse stack. Stacks are never removed here. Fighter counts how many it has already
        /// handled.
        /// </summary>
        void OnKill(DamageReport report)
        {
            CharacterBody attacker = report.attackerBody;
            if (!attacker || !attacker.GetComponent<Fighter>()) return;
            attacker.AddBuff(Fighter.KillPulse);
        }

        /// <summary>
        /// Each Addressables handle is yielded before its Result is read, so the body, shader and
        /// materials are all ready before any cloning or setup begins.
        /// </summary>
        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            var body = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoBody.prefab");
            yield return body;
            var shader = Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader");
            yield return shader;
            SurfaceShader = shader.Result;
            var tracer = Addressables.LoadAssetAsync<Material>("RoR2/Base/Common/VFX/matTracerBright.mat");
            yield return tracer;
            Tracer = tracer.Result;
            var dust = Addressables.LoadAssetAsync<Material>("RoR2/Base/Common/VFX/matDustSoft.mat");
            yield return dust;
            Dust = dust.Result;

            // Cloned from the Commando body with network registration on, so the new body can be
            // spawned in multiplayer. It keeps all of Commando's components unless they are
            // changed below.
            Body = PrefabAPI.InstantiateClone(body.Result, "TojiBody", true);
            CharacterBody descriptor = Body.GetComponent<CharacterBody>();
            descriptor.baseNameToken = "TOJI_NAME";
            descriptor.subtitleNameToken = "TOJI_TITLE";
            // In the game's usual scaling, per-level values add on top of base values for each
            // level past the first. For example, level 3 gives 185 + 2 × 55 = 295 health before
            // items.
            descriptor.baseMaxHealth = 185f;
            descriptor.levelMaxHealth = 55f;
            descriptor.baseDamage = 24f;
            descriptor.levelDamage = 4.8f;
            descriptor.baseArmor = 24f;
            descriptor.baseMoveSpeed = 9f;
            descriptor.baseJumpCount = 2;

            // Enlarges every hurtbox collider, including inactive ones, by 25%. Capsules grow in
            // height and radius, and boxes grow on all axes. Other collider types are left
            // unchanged.
            foreach (HurtBox box in Body.GetComponentsInChildren<HurtBox>(true))
            {
                Collider collider = box.GetComponent<Collider>();
                CapsuleCollider capsule = collider as CapsuleCollider;
                SphereCollider sphere = collider as SphereCollider;
                BoxCollider boxCollider = collider as BoxCollider;
                if (capsule) { capsule.height *= 1.25f; capsule.radius *= 1.25f; }
                else if (sphere) sphere.radius *= 1.25f;
                else if (boxCollider) boxCollider.size *= 1.25f;
            }

            // The 2×2 size is only a starting size, because LoadImage resizes the texture to the
            // PNG. If the file is missing, File.ReadAllBytes throws and content loading stops.
            Texture2D portrait = new Texture2D(2, 2);
            ImageConversion.LoadImage(portrait, File.ReadAllBytes(Path.Combine(Folder, "portrait.png")));
            descriptor.portraitIcon = portrait;
            Body.AddComponent<Fighter>();
            Transform modelTransform = Body.GetComponent<ModelLocator>().modelTransform;
            modelTransform.gameObject.AddComponent<Rig>();

            SkillLocator locator = Body.GetComponent<SkillLocator>();
            // The slots, titles, descriptions and states arrays line up by index: 0 primary/Cut, 1
            // secondary/Hook, 2 utility/Dash, 3 special/Slam.
            GenericSkill[] slots = { locator.primary, locator.secondary, locator.utility, locator.special };
            string[] titles = { "Split Soul Katana", "Inverted Spear of Heaven", "Heavenly Restriction", "Playful Cloud" };
            string[] descriptions =
            {
                "Rising Fang cuts upward for 450%. Falling Fang cuts back down for 450%. Split Soul Draw slashes through the target for 900%. Press during a reel for a 1600% crossing slash.",
                "Throw for 1200%. Hold after impact to reel to terrain or enemies.",
                "Dash in your move direction with brief invulnerability. Kills restore one charge. Airborne kills propel you toward a nearby enemy.",
                "Slam for 3000%. Aim an aerial plunge for up to 5000% based on distance fallen."
            };
            Type[] states = { typeof(Cut), typeof(Hook), typeof(Dash), typeof(Slam) };
            for (int index = 0; index < slots.Length; index++)
            {
                SkillDef skill = ScriptableObject.CreateInstance<SkillDef>();
                skill.name = skill.skillName = "TojiSkill" + index;
                skill.skillNameToken = "TOJI_S" + index;
                skill.skillDescriptionToken = "TOJI_D" + index;
                LanguageAPI.Add(skill.skillNameToken, titles[index]);
                LanguageAPI.Add(skill.skillDescriptionToken, descriptions[index]);
                Texture2D texture = new Texture2D(2, 2);
                ImageConversion.LoadImage(texture, File.ReadAllBytes(Path.Combine(Folder, "skill" + index + ".png")));
                skill.icon = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f));
                skill.activationState = new SerializableEntityStateType(states[index]);
                skill.activationStateMachineName = "Weapon";
                // Only the utility dash holds two charges. Kill refunds in Fighter add to this
                // stock.
                skill.baseMaxStock = index == 2 ? 2 : 1;
                skill.rechargeStock = 1;
                skill.stockToConsume = 1;
                skill.requiredStock = 1;
                // The primary has no cooldown, secondary and utility recharge in 3 s, and the
                // special in 7 s.
                skill.baseRechargeInterval = new[] { 0f, 3f, 3f, 7f }[index];
                // Pain is a higher priority than Skill, so the dash can start over Weapon states
                // that would refuse a Skill-priority activation.
                skill.interruptPriority = index == 2 ? InterruptPriority.Pain : InterruptPriority.Skill;
                // Only the primary fires repeatedly while held. The other skills need a fresh
                // press.
                skill.mustKeyPress = index != 0;
                skill.canceledFromSprinting = false;
                skill.cancelSprintingOnActivation = false;
                // Each slot gets its own family with one variant. The special family gets a second
                // variant below.
                SkillFamily family = ScriptableObject.CreateInstance<SkillFamily>();
                family.name = "TojiFamily" + index;
                family.variants = new[] { new SkillFamily.Variant { skillDef = skill, viewableNode = new ViewablesCatalog.Node(skill.skillNameToken, false) } };
                if (index == 3)
                {
                    // The copy inherits the special's stock, 7 s recharge and priority, and then
                    // overrides the name, tokens, icon and state.
                    SkillDef charged = UnityEngine.Object.Instantiate(skill);
                    charged.name = charged.skillName = "TojiChargedDraw";
                    charged.skillNameToken = "TOJI_CHARGED_DRAW";
                    charged.skillDescriptionToken = "TOJI_CHARGED_DRAW_DESC";
                    LanguageAPI.Add(charged.skillNameToken, "Charged Split Soul Draw");
                    LanguageAPI.Add(charged.skillDescriptionToken,
                        "Hold Special to charge your sheathed katana. Release to surge 6–14 m forward, slashing the area for 900–2400% damage. Full charge takes 1.2 seconds and can be held. Cooldown: 7 seconds.");
                    // Reuses the primary's icon. This works only because the index 0 pass has
                    // already assigned slots[0] its new family, so the loop order matters.
                    charged.icon = slots[0].skillFamily.variants[0].skillDef.icon;
                    charged.activationState = new SerializableEntityStateType(typeof(ChargeDraw));
                    charged.beginSkillCooldownOnSkillEnd = true;
                    // Resizing keeps the original Slam variant at index 0, and the charged draw
                    // becomes index 1.
                    Array.Resize(ref family.variants, 2);
                    family.variants[1] = new SkillFamily.Variant { skillDef = charged, viewableNode = new ViewablesCatalog.Node(charged.skillNameToken, false) };
                    pack.skillDefs.Add(new[] { charged });
                    // ReleaseDraw is not the activation state of any skill, but it still has to be
                    // listed so it is known as an entity state type.
                    pack.entityStateTypes.Add(new[] { typeof(ChargeDraw), typeof(ReleaseDraw) });
                }
                // Writes the private backing field so the existing Commando slot uses the new
                // family instead of its own. If the field is not found, GetField returns null and
                // SetValue throws.
                typeof(GenericSkill).GetField("_skillFamily", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .SetValue(slots[index], family);
                pack.skillFamilies.Add(new[] { family });
                pack.skillDefs.Add(new[] { skill });
            }
            // Hidden and stackable, so that each kill adds one countable stack without showing an
            // icon.
            Fighter.KillPulse = ScriptableObject.CreateInstance<BuffDef>();
            Fighter.KillPulse.name = "TojiKillPulse";
            Fighter.KillPulse.isHidden = true;
            Fighter.KillPulse.canStack = true;
            pack.buffDefs.Add(new[] { Fighter.KillPulse });
            // The four activation states are registered once, after the loop.
            pack.entityStateTypes.Add(states);

            var display = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoDisplay.prefab");
            yield return display;
            // Created without network registration, since the lobby display is only shown locally.
            GameObject displayPrefab = PrefabAPI.InstantiateClone(display.Result, "TojiDisplayPrefab", false);
            displayPrefab.GetComponentInChildren<CharacterModel>(true).gameObject.AddComponent<Rig>();

            SurvivorDef survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            survivor.cachedName = "Toji";
            survivor.bodyPrefab = Body;
            survivor.displayPrefab = displayPrefab;
            survivor.displayNameToken = "TOJI_NAME";
            survivor.descriptionToken = "TOJI_DESC";
            survivor.outroFlavorToken = "TOJI_OUT";
            survivor.mainEndingEscapeFailureFlavorToken = "TOJI_FAIL";
            survivor.primaryColor = new Color(.65f, .45f, .72f);
            // Sets where the survivor appears in the character select ordering.
            survivor.desiredSortPosition = 22;
            LanguageAPI.Add("TOJI_NAME", "Toji Fushiguro");
            LanguageAPI.Add("TOJI_TITLE", "The Sorcerer Killer");
            LanguageAPI.Add("TOJI_DESC", "Catch a flying boss with the Inverted Spear of Heaven. Hold to reel in, cut across its path, then bring Playful Cloud down through it.");
            LanguageAPI.Add("TOJI_OUT", "And so he left, the debt collected.");
            LanguageAPI.Add("TOJI_FAIL", "And so he vanished, without a trace of cursed energy.");
            pack.bodyPrefabs.Add(new[] { Body });
            pack.survivorDefs.Add(new[] { survivor });
            // All content is already in the pack at this point, so progress jumps straight to
            // complete.
            args.ReportProgress(1);
            Logger.LogInfo("Toji content registered");
        }

        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            ContentPack.Copy(pack, args.output);
            args.ReportProgress(1);
            yield break;
        }

        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
        {
            args.ReportProgress(1);
            yield break;
        }
    }

    /// <summary>
    /// Sits on the body root and turns KillPulse stacks into dash refunds and airborne follow-up
    /// launches. It only acts on the client with authority over the body.
    /// </summary>
    public class Fighter : MonoBehaviour
    {
        internal static BuffDef KillPulse;
        internal int combo;
        internal float lastCut;
        /// <summary>
        /// Number of KillPulse stacks already handled. Any stacks beyond this count are new kills.
        /// </summary>
        private int seen;
        private CharacterBody body;
        /// <summary>
        /// The target search runs from chooseAt until chooseUntil. A chooseUntil of 0 means no
        /// search is pending.
        /// </summary>
        private float chooseAt;
        private float chooseUntil;
        /// <summary>
        /// Deadline for the current flight toward the destination.
        /// </summary>
        private float flyUntil;
        private HurtBox destination;

        /// <summary>
        /// Stops both a pending search and an active flight. flyUntil is left as it is because a
        /// new launch sets it again.
        /// </summary>
        internal void CancelLaunch()
        {
            destination = null;
            chooseUntil = 0;
        }

        void Start()
        {
            body = GetComponent<CharacterBody>();
        }

        /// <summary>
        /// Returns the main hurtbox of a living enemy that is 1–45 m from the body core, within 60°
        /// of the aim (dot ≥ 0.5), and not blocked by world geometry. Returns null if none
        /// qualifies.
        /// </summary>
        HurtBox FindFollowup()
        {
            Vector3 origin = body.corePosition;
            Vector3 direction = body.inputBank.aimDirection.normalized;
            HurtBox best = null;
            // Starts below any reachable score, so the first valid candidate always wins.
            float bestScore = -2;
            foreach (CharacterBody candidate in CharacterBody.readOnlyInstancesList)
            {
                if (candidate && candidate.teamComponent && TeamMask.GetEnemyTeams(body.teamComponent.teamIndex).HasTeam(candidate.teamComponent.teamIndex)
                    && candidate.healthComponent && candidate.healthComponent.alive)
                {
                    HurtBox box = candidate.mainHurtBox;
                    if (!box) continue;
                    Vector3 offset = box.transform.position - origin;
                    float distance = offset.magnitude;
                    if (distance < 1 || distance > 45) continue;
                    float aim = Vector3.Dot(direction, offset / distance);
                    if (aim < .5f || Physics.Linecast(origin, box.transform.position, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                    // Require the aim cone, then use distance as a deterministic tie-breaker.
                    float score = aim - distance * .0005f;
                    if (score > bestScore) { bestScore = score; best = box; }
                }
            }
            return best;
        }

        void FixedUpdate()
        {
            // Only the authoritative client drives the motor, and nothing runs before the buff
            // exists.
            if (!body || !body.hasEffectiveAuthority || !KillPulse) return;
            int count = body.GetBuffCount(KillPulse);
            // Catches up on every kill since the last tick, refunding one dash charge for each.
            while (seen < count)
            {
                seen++;
                body.skillLocator.utility.AddOneStock();
                if (!body.characterMotor.isGrounded)
                {
                    // Select the next target shortly after the kill; only the latest kill matters.
                    destination = null;
                    // A kill at t = 10.000 opens a search window from 10.055 to 10.285. A later
                    // kill restarts the window and drops any current target.
                    chooseAt = Time.fixedTime + .055f;
                    chooseUntil = chooseAt + .23f;
                }
            }
            if (chooseUntil > 0 && Time.fixedTime >= chooseAt)
            {
                // The search is abandoned when the window runs out or the body lands.
                if (Time.fixedTime > chooseUntil || body.characterMotor.isGrounded) { chooseUntil = 0; return; }
                destination = FindFollowup();
                // Once a target is found, the flight lasts up to 0.42 s.
                if (destination) { chooseUntil = 0; flyUntil = Time.fixedTime + .42f; }
            }
            if (!destination) return;
            Vector3 gap = destination.transform.position - body.corePosition;
            // The flight ends when the target dies, time runs out, the body is within 2.8 m, or
            // world geometry lies within 1.4 m ahead.
            if (!destination.healthComponent.alive || Time.fixedTime >= flyUntil || gap.magnitude < 2.8f
                || Physics.Raycast(body.corePosition, gap.normalized, 1.4f, LayerIndex.world.mask))
            {
                CancelLaunch();
            }
            else
            {
                // Keeps the motor from snapping back to the ground while the velocity is
                // overridden.
                body.characterMotor.Motor.ForceUnground(.1f);
                // The uncapped value would close the whole gap in one tick. For example, 10 m /
                // 0.02 s = 500, so at such steps the 46 cap applies.
                body.characterMotor.velocity = gap.normalized * Mathf.Min(46, gap.magnitude / Time.fixedDeltaTime);
            }
        }
    }
}
