/*
 * The start: does the host's part and no more. It adds the plugin to a game object as the plugin
 * loader does, loads content as the game does, instantiates the registered survivor's body and
 * its lobby display, steps frames, and prints what came back.
 */
using System;
using System.Linq;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;
using Console = System.Console;

namespace TojiMod.Example
{
    public static class Program
    {
        public static void Main()
        {
            new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            ContentManager.LoadContent();
            SurvivorDef survivor = ContentManager.loadedContentPacks.SelectMany(pack => pack.survivorDefs).First();
            CharacterBody stats = survivor.bodyPrefab.GetComponent<CharacterBody>();
            Console.WriteLine("Survivor: " + Language.GetString(survivor.displayNameToken) + ", " + Language.GetString(stats.subtitleNameToken));
            Console.WriteLine("Health " + stats.baseMaxHealth + " + " + stats.levelMaxHealth + " a level, damage " + stats.baseDamage + " + " + stats.levelDamage
                + " a level, armor " + stats.baseArmor + ", speed " + stats.baseMoveSpeed + ", jumps " + stats.baseJumpCount
                + ", portrait " + stats.portraitIcon.width + "x" + stats.portraitIcon.height);
            SkillLocator slots = stats.GetComponent<SkillLocator>();
            GenericSkill[] skills = { slots.primary, slots.secondary, slots.utility, slots.special };
            string[] names = { "Primary", "Secondary", "Utility", "Special" };
            for (int i = 0; i < skills.Length; i++)
            {
                SkillDef[] variants = skills[i].skillFamily.variants.Select(variant => variant.skillDef).ToArray();
                Console.WriteLine(names[i] + ": " + string.Join(" | ", variants.Select(def => Language.GetString(def.skillNameToken)
                    + " (stock " + def.baseMaxStock + ", recharge " + def.baseRechargeInterval + " s)")));
            }

            GameObject body = UnityEngine.Object.Instantiate(survivor.bodyPrefab);
            GameObject display = UnityEngine.Object.Instantiate(survivor.displayPrefab);
            for (int frame = 0; frame < 30; frame++) Application.Step();
            Report("Body", body);
            Report("Display", display);
        }

        /// <summary>
        /// Counts the objects under the rig, leaving out the lobby light, and the meshes on them.
        /// </summary>
        static void Report(string label, GameObject instance)
        {
            Rig rig = instance.GetComponentInChildren<Rig>(true);
            Transform root = rig.transform.Find("Toji rig");
            int bones = root.GetComponentsInChildren<Transform>(true).Count(bone => bone != root && !bone.GetComponent<Light>());
            int meshes = root.GetComponentsInChildren<MeshFilter>(true).Length + root.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length;
            int hidden = instance.GetComponentsInChildren<Renderer>(true).Count(renderer => renderer.forceRenderingOff);
            Console.WriteLine(label + " rig: " + bones + " bones, " + meshes + " meshes, " + hidden + " host renderers hidden"
                + (root.gameObject.GetComponentInChildren<Light>(true) ? ", lobby fill light" : ""));
        }
    }
}
