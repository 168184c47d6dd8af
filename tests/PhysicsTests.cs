/*
 * Jobs 5, 7 and 8 and the finisher's carry: the moves that ask the physics queries about enemies
 * and world, in scenes built from a ground box, walls and enemies from the host's body prefab.
 */
using System;
using System.Linq;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace TojiMod.Tests
{
    public class PhysicsTests : IDisposable
    {
        public PhysicsTests() => Game.Block(new Vector3(0, -0.5f, 0), new Vector3(400, 1, 400));

        public void Dispose() => Game.Clear();

        static CharacterBody Target(Vector3 position)
        {
            CharacterBody enemy = Game.Enemy(position);
            enemy.healthComponent.health = 10000;
            return enemy;
        }

        /// <summary>
        /// Holds skill4 with the charged draw picked until its state has aged 0.58 s, then lets go,
        /// so the draw is released at 0.6 s.
        /// </summary>
        static void HoldDraw(CharacterBody body)
        {
            body.skillLocator.special.variantIndex = 1;
            body.inputBank.skill4.down = true;
            Game.Steps(29);
            Assert.IsType<ChargeDraw>(Game.Weapon(body).state);
            body.inputBank.skill4.down = false;
        }

        static float Taken(CharacterBody enemy) => 10000 - enemy.healthComponent.health;

        [Fact]
        public void HookHitsReelsAndCrosses()
        {
            CharacterBody toji = Game.Spawn(new Vector3(0, 1, 0));
            CharacterBody enemy = Target(new Vector3(0, 1, 12));
            toji.inputBank.skill2.down = true;
            Game.Steps(4);
            Hook hook = Assert.IsType<Hook>(Game.Weapon(toji).state);
            Assert.Equal(0, Taken(enemy));
            Game.Steps(2);
            Assert.Equal(12 * 24, Taken(enemy), 2);

            // Held, it reels the user in at up to 62; skill1 pressed early waits for 8 m, then the
            // cross flies 51 along and 12 up with its 16x blast.
            toji.inputBank.skill1.down = true;
            Game.StepUntil(() => toji.characterMotor.velocity != Vector3.zero);
            Assert.Equal(new Vector3(0, 0, 62), toji.characterMotor.velocity);
            Game.StepUntil(() => Taken(enemy) > 12 * 24);
            Assert.Equal(28 * 24, Taken(enemy), 2);
            Assert.True(toji.corePosition.z > 11.6f - 8);
            Assert.Equal(51, toji.characterMotor.velocity.z, 2);
            Assert.Equal(12, toji.characterMotor.velocity.y, 2);

            // A copy on a remote body keeps the cast point and the victim: its chain ends on the
            // victim and follows it.
            NetworkWriter writer = new NetworkWriter();
            hook.OnSerialize(writer);
            UnityEngine.Object.Destroy(toji.gameObject);
            CharacterBody copy = Game.Spawn(new Vector3(-5, 1, 0));
            copy.hasEffectiveAuthority = false;
            Hook remote = new Hook();
            remote.OnDeserialize(new NetworkReader(writer.ToArray()));
            Game.Weapon(copy).SetNextState(remote);
            Game.Steps(8);
            Transform tip = UnityEngine.Object.FindObjectOfType<Chain>().GetComponentsInChildren<Transform>(true).Single(part => part.name.StartsWith("spear"));
            Vector3 before = tip.position;
            Assert.Equal(11.6f, before.z, 1);
            enemy.transform.position += new Vector3(3, 0, 0);
            Game.Steps(1);
            Assert.True(before + new Vector3(3, 0, 0) == tip.position);

            // Aimed at nothing, it ends at 0.22 s.
            CharacterBody miss = Game.Spawn(new Vector3(30, 1, 0));
            miss.inputBank.aimDirection = Vector3.up;
            miss.inputBank.skill2.down = true;
            Game.Steps(11);
            Assert.IsType<Hook>(Game.Weapon(miss).state);
            Game.Steps(2);
            Assert.IsType<Idle>(Game.Weapon(miss).state);
        }

        [Fact]
        public void SlamBurstsAfterWindupOrAfterAFallThatSizesIt()
        {
            CharacterBody standing = Game.Spawn(new Vector3(0, 1, 0));
            CharacterBody near = Target(new Vector3(6, 1, 0));
            standing.inputBank.skill4.down = true;
            Game.Steps(20);
            Assert.Equal(0, Taken(near));
            Game.Steps(2);
            Assert.Equal(30 * 24, Taken(near), 2);
            Game.Clear();

            float[] dealt = new float[2];
            float[] heights = { 6, 40 };
            for (int i = 0; i < 2; i++)
            {
                Game.Block(new Vector3(0, -0.5f, 0), new Vector3(400, 1, 400));
                CharacterBody diver = Game.Spawn(new Vector3(0, heights[i], 0), false);
                CharacterBody below = Target(new Vector3(0, 1, 6));
                // The first dive is aimed level at an enemy hidden behind a wall, so it is forced
                // down along (0.90, -0.43, 0), 0.48 down for each 1 along.
                if (i == 0)
                {
                    Target(new Vector3(10, 6, 0));
                    Game.Block(new Vector3(5, 6, 0), new Vector3(1, 2, 4));
                }
                diver.inputBank.aimDirection = i == 0 ? Vector3.right : Vector3.down;
                diver.inputBank.skill4.down = true;
                Game.StepUntil(() => Taken(below) > 0);
                // The dive bursts on the ground box, within 2.7 of it.
                Assert.InRange(diver.corePosition.y, 0, 2.7f);
                Assert.Equal(i == 0 ? (6 - diver.corePosition.y) / .48f : 0, diver.corePosition.x, 2);
                dealt[i] = Taken(below);
                Game.Clear();
            }
            Assert.InRange(dealt[0], 31 * 24, 49 * 24);
            Assert.Equal(50 * 24, dealt[1], 2);
        }

        [Fact]
        public void ChargedDrawBlastsByChargeAndStopsShortOfWalls()
        {
            CharacterBody toji = Game.Spawn(new Vector3(0, 1, 0));
            CharacterBody enemy = Target(new Vector3(1, 1, 5));
            HoldDraw(toji);
            Game.Steps(2);
            ReleaseDraw draw = Assert.IsType<ReleaseDraw>(Game.Weapon(toji).state);
            Game.Steps(5);
            // Released at 0.6 s: charge 0.5, a 16.5x blast halfway along a 10 m draw.
            Assert.Equal(16.5f * 24, Taken(enemy), 1);
            Assert.Equal(10, toji.corePosition.z, 2);

            NetworkWriter writer = new NetworkWriter();
            draw.OnSerialize(writer);
            ReleaseDraw remote = new ReleaseDraw();
            remote.OnDeserialize(new NetworkReader(writer.ToArray()));
            Assert.Equal((draw.charge, draw.direction), (remote.charge, remote.direction));

            // A wall 7.5 ahead of the capsule's centre stops it 0.035 short.
            CharacterBody walled = Game.Spawn(new Vector3(50, 1, 0));
            Game.Block(new Vector3(50, 2, 8), new Vector3(4, 4, 1));
            HoldDraw(walled);
            Game.Steps(7);
            Assert.Equal(7.5f - 0.5f - 0.035f, walled.corePosition.z, 3);
        }

        [Fact]
        public void FinisherCarryStopsShortOfABodyItDidNotHit()
        {
            CharacterBody toji = Game.Spawn(new Vector3(0, 1, 0));
            Target(new Vector3(0, 1, 3));
            Game.Keep(UnityEngine.Object.Instantiate(Game.Survivor.bodyPrefab)).transform.position = new Vector3(0, 1, 5);
            toji.inputBank.skill1.down = true;
            Rig rig = Game.RigOf(toji);
            Game.StepUntil(() => rig.action == "cut2");
            Game.StepUntil(() => toji.corePosition.z > 0, 40);
            // The ally's capsule, 5 ahead, stops the sweep of 0.94 of the radius 0.025 short.
            Assert.Equal(5 - 0.5f - 0.47f - 0.025f, toji.corePosition.z, 3);
        }
    }
}
