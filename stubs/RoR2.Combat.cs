/*
 * Stand-in for the game's combat (RoR2): blast and bullet attacks that find their targets through
 * the physics queries and damage them, the damage and death events, buffs, and the friendly fire
 * rule. An enemy is a body of another team.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public enum AttackerFiltering
    {
        Default,
        AlwaysHit,
        NeverHitSelf
    }

    public class BuffDef : ScriptableObject
    {
        public bool isHidden, canStack;
    }

    public static class RoR2Content
    {
        public static class Buffs
        {
            public static readonly BuffDef HiddenInvincibility = new BuffDef { name = "bdHiddenInvincibility" };
        }
    }

    public class DamageReport
    {
        public CharacterBody attackerBody;
    }

    public class DamageDealtMessage
    {
        public GameObject attacker;
    }

    public static class GlobalEventManager
    {
        public static event Action<DamageReport> onCharacterDeathGlobal;
        public static event Action<DamageDealtMessage> onClientDamageNotified;

        internal static void NotifyDamage(DamageDealtMessage message) => onClientDamageNotified?.Invoke(message);
        internal static void NotifyDeath(DamageReport report) => onCharacterDeathGlobal?.Invoke(report);
    }

    public static class FriendlyFireManager
    {
        /// <summary>
        /// A direct hit lands only on another team.
        /// </summary>
        public static bool ShouldDirectHitProceed(HealthComponent victim, TeamIndex attackerTeam)
        {
            TeamComponent team = victim.GetComponent<TeamComponent>();
            return !team || team.teamIndex != attackerTeam;
        }
    }

    public class BlastAttack
    {
        public GameObject attacker, inflictor;
        public Vector3 position;
        public float baseDamage, baseForce, radius, procCoefficient;
        public TeamIndex teamIndex;
        public bool crit;
        public FalloffModel falloffModel;
        public LoSType losType;
        public AttackerFiltering attackerFiltering;

        public enum FalloffModel
        {
            None,
            Linear
        }

        public enum LoSType
        {
            None,
            NearestHit
        }

        public struct HitPoint
        {
            public HurtBox hurtBox;
            public Vector3 hitPosition;
            public float distanceSqr;
        }

        public struct Result
        {
            public int hitCount;
            public HitPoint[] hitPoints;
        }

        /// <summary>
        /// Damages every living enemy body with a hurtbox overlapping the sphere, once a body at
        /// its nearest hurtbox, never the attacker; a crit doubles the damage.
        /// </summary>
        public Result Fire()
        {
            Dictionary<HealthComponent, HitPoint> nearest = new Dictionary<HealthComponent, HitPoint>();
            foreach (Collider collider in Physics.OverlapSphere(position, radius, LayerIndex.entityPrecise.mask))
            {
                HurtBox box = collider.GetComponent<HurtBox>();
                if (!box || !box.healthComponent || !box.healthComponent.alive || box.teamIndex == teamIndex) continue;
                if (attackerFiltering == AttackerFiltering.NeverHitSelf && box.healthComponent.gameObject == attacker) continue;
                Vector3 point = collider.ClosestPoint(position);
                HitPoint hit = new HitPoint { hurtBox = box, hitPosition = point, distanceSqr = (point - position).sqrMagnitude };
                if (!nearest.TryGetValue(box.healthComponent, out HitPoint known) || hit.distanceSqr < known.distanceSqr) nearest[box.healthComponent] = hit;
            }
            HitPoint[] hits = nearest.Values.ToArray();
            foreach (HitPoint hit in hits) hit.hurtBox.healthComponent.TakeDamage(baseDamage * (crit ? 2 : 1), attacker);
            return new Result { hitCount = hits.Length, hitPoints = hits };
        }
    }

    public class BulletAttack
    {
        public GameObject owner, weapon;
        public Vector3 origin, aimVector;
        public float maxDistance = 200, radius, damage, procCoefficient = 1;
        public bool isCrit, smartCollision;
        public FalloffModel falloffModel;
        public LayerMask stopperMask;

        public enum FalloffModel
        {
            None,
            DefaultBullet
        }

        /// <summary>
        /// Damages the first enemy hurtbox along the ray within radius and maxDistance; the owner's
        /// own hurtboxes are passed through, and anything else on the stopper mask ends the shot.
        /// </summary>
        public void Fire()
        {
            TeamComponent team = owner ? owner.GetComponent<TeamComponent>() : null;
            TeamIndex ownerTeam = team ? team.teamIndex : TeamIndex.None;
            foreach (RaycastHit hit in Physics.SphereCastAll(origin, radius, aimVector, maxDistance, stopperMask | LayerIndex.entityPrecise.mask).OrderBy(hit => hit.distance))
            {
                HurtBox box = hit.collider.GetComponent<HurtBox>();
                if (box && box.healthComponent)
                {
                    if (box.healthComponent.gameObject == owner) continue;
                    if (FriendlyFireManager.ShouldDirectHitProceed(box.healthComponent, ownerTeam))
                    {
                        box.healthComponent.TakeDamage(damage * (isCrit ? 2 : 1), owner);
                        return;
                    }
                }
                if ((stopperMask & (1 << hit.collider.gameObject.layer)) != 0) return;
            }
        }
    }
}
