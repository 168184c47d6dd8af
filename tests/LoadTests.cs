/*
 * Job 1: loading and registering the survivor, as the host adds the plugin and loads content.
 */
using System;
using System.IO;
using System.Linq;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

namespace TojiMod.Tests
{
    /// <summary>
    /// Each test clears the objects it made when xUnit disposes the class instance, so the static
    /// caches the mod keeps in this shared process see no leftovers in the next test.
    /// </summary>
    public class LoadTests : IDisposable
    {
        public void Dispose() => Game.Clear();

        [Fact]
        public void LoadingRegistersTheBodySkillsBuffStatesAndSurvivor()
        {
            Assert.Contains("Toji content registered", Game.Log.ToString());
            GameObject body = Assert.Single(Game.Pack.bodyPrefabs);
            Assert.Equal("TojiBody", body.name);
            Assert.False(body.activeInHierarchy);
            CharacterBody stats = body.GetComponent<CharacterBody>();
            Assert.Equal(("TOJI_NAME", "TOJI_TITLE"), (stats.baseNameToken, stats.subtitleNameToken));
            // The seven base stats are packed into one tuple, so a single mismatch fails with both
            // tuples shown side by side.
            Assert.Equal((185f, 55f, 24f, 4.8f, 24f, 9f, 2), (stats.baseMaxHealth, stats.levelMaxHealth, stats.baseDamage, stats.levelDamage, stats.baseArmor, stats.baseMoveSpeed, stats.baseJumpCount));
            byte[] png = File.ReadAllBytes(Path.Combine(Game.Folder, "portrait.png"));
            // In a PNG, the IHDR width and height are big-endian at bytes 16–19 and 20–23; only
            // the low two bytes of each are read here, which is enough for images narrower and
            // shorter than 65536 pixels.
            Assert.Equal((png[18] << 8 | png[19], png[22] << 8 | png[23]), (stats.portraitIcon.width, stats.portraitIcon.height));
            Assert.NotNull(body.GetComponent<Fighter>());
            Assert.NotNull(body.GetComponent<ModelLocator>().modelTransform.GetComponent<Rig>());

            // Every hurtbox collider, the inactive one too, is a quarter larger than the host's.
            GameObject host = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoBody.prefab").Result;
            // GetComponentsInChildren returns hurtboxes in hierarchy order, and the index pairs
            // below assume both bodies list them the same way: capsule, sphere, box.
            Collider[] before = host.GetComponentsInChildren<HurtBox>(true).Select(box => box.GetComponent<Collider>()).ToArray();
            Collider[] after = body.GetComponentsInChildren<HurtBox>(true).Select(box => box.GetComponent<Collider>()).ToArray();
            Assert.Equal(3, after.Length);
            // Precision 4 compares to four decimal places. For example, a host radius of 0.5 must
            // become 0.625.
            Assert.Equal(((CapsuleCollider)before[0]).radius * 1.25f, ((CapsuleCollider)after[0]).radius, 4);
            Assert.Equal(((CapsuleCollider)before[0]).height * 1.25f, ((CapsuleCollider)after[0]).height, 4);
            Assert.Equal(((SphereCollider)before[1]).radius * 1.25f, ((SphereCollider)after[1]).radius, 4);
            Assert.Equal(((BoxCollider)before[2]).size.y * 1.25f, ((BoxCollider)after[2]).size.y, 4);

            SkillLocator slots = body.GetComponent<SkillLocator>();
            SkillFamily[] families = { slots.primary.skillFamily, slots.secondary.skillFamily, slots.utility.skillFamily, slots.special.skillFamily };
            // The pack must list the families in slot order: primary, secondary, utility, special.
            Assert.Equal(families, Game.Pack.skillFamilies.ToArray());
            // The defs are flattened by slot and then by variant, so the five entries show that
            // the special family holds two variants: Slam first and ChargeDraw second.
            SkillDef[] defs = families.SelectMany(family => family.variants.Select(variant => variant.skillDef)).ToArray();
            // Only the set of names is checked here, so the pack may register skill defs in any
            // order.
            Assert.Equal(defs.OrderBy(def => def.name), Game.Pack.skillDefs.OrderBy(def => def.name));
            Assert.Equal(new[] { typeof(Cut), typeof(Hook), typeof(Dash), typeof(Slam), typeof(ChargeDraw) }, defs.Select(def => def.activationState.stateType));
            Assert.Equal(new[] { 1, 1, 2, 1, 1 }, defs.Select(def => def.baseMaxStock));
            Assert.Equal(new[] { 0f, 3, 3, 7, 7 }, defs.Select(def => def.baseRechargeInterval));
            Assert.Equal(new[] { InterruptPriority.Skill, InterruptPriority.Skill, InterruptPriority.Pain, InterruptPriority.Skill, InterruptPriority.Skill }, defs.Select(def => def.interruptPriority));
            Assert.Equal(new[] { false, true, true, true, true }, defs.Select(def => def.mustKeyPress));
            Assert.All(defs, def => Assert.Equal("Weapon", def.activationStateMachineName));
            Assert.All(defs, def => Assert.NotNull(def.icon));
            // defs[4] is the charged draw, which reuses the Cut icon.
            Assert.Same(defs[0].icon, defs[4].icon);
            Assert.True(defs[4].beginSkillCooldownOnSkillEnd);

            BuffDef pulse = Assert.Single(Game.Pack.buffDefs);
            Assert.Equal(("TojiKillPulse", true, true), (pulse.name, pulse.isHidden, pulse.canStack));
            // ReleaseDraw has no skill def of its own; it is entered from ChargeDraw but must
            // still be registered as a state type.
            Assert.Equal(new[] { typeof(Cut), typeof(Hook), typeof(Dash), typeof(Slam), typeof(ChargeDraw), typeof(ReleaseDraw) }.OrderBy(type => type.Name),
                Game.Pack.entityStateTypes.OrderBy(type => type.Name));

            SurvivorDef survivor = Game.Survivor;
            Assert.Same(body, survivor.bodyPrefab);
            Assert.NotNull(survivor.displayPrefab.GetComponentInChildren<Rig>(true));
            Assert.Equal(22f, survivor.desiredSortPosition);
            string[] tokens = { survivor.displayNameToken, survivor.descriptionToken, survivor.outroFlavorToken, survivor.mainEndingEscapeFailureFlavorToken, stats.subtitleNameToken };
            // A token whose lookup returns the token itself counts as untranslated and fails the
            // test.
            Assert.All(tokens.Concat(defs.SelectMany(def => new[] { def.skillNameToken, def.skillDescriptionToken })),
                token => Assert.NotEqual(token, Language.GetString(token)));
            Assert.Equal("Toji Fushiguro", Language.GetString(survivor.displayNameToken));
        }

        [Fact]
        public void LoadingStopsWithoutThePortrait()
        {
            // Folder and Body are static, so both are saved here and restored in the finally
            // block; this keeps a half-run load from leaking into later tests in this process.
            string folder = Plugin.Folder;
            GameObject body = Plugin.Body;
            GameObject holder = Game.Keep(new GameObject("Loader"));
            // The holder is deactivated before the plugin is added, so Unity does not run the
            // spare's callbacks; only the content load is driven by hand.
            holder.SetActive(false);
            Plugin spare = holder.AddComponent<Plugin>();
            try
            {
                Plugin.Folder = Directory.CreateTempSubdirectory().FullName;
                var load = spare.LoadStaticContentAsync(new RoR2.ContentManagement.LoadStaticContentAsyncArgs());
                // The load is an iterator, so nothing runs at the call. The missing portrait
                // throws only while MoveNext pumps it.
                Assert.Throws<FileNotFoundException>(() => { while (load.MoveNext()) { } });
            }
            finally
            {
                Plugin.Folder = folder;
                Plugin.Body = body;
            }
        }
    }
}
