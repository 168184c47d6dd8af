/*
 * Jobs 4, 6, 9 and 10: the katana cuts, the dash, the kill refund with its follow-up flight, and
 * the contact sound of a remote fighter, each from a spawned body's inputs as a player uses them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2;
using UnityEngine;
using Xunit;

namespace TojiMod.Tests
{
    /// <summary>
    /// Drives spawned fighters through the simulated game frame by frame by setting input-bank
    /// buttons, movement and aim, then checks weapon states, velocities, buff counts, dash stock,
    /// enemy damage and mixed sound samples. Each test builds its scene with the Game helpers and
    /// reads the weapon state machine through Weapon. Dispose clears the game after every test, so
    /// bodies and state do not carry into the next one. Timing checks count frames stepped by
    /// Game.Steps.
    /// </summary>
    public class SkillTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test and disposes it afterwards, so the shared
        /// game is reset between tests.
        /// </summary>
        public void Dispose() => Game.Clear();

        /// <summary>
        /// Returns the current state of the body's weapon state machine, which the tests compare
        /// against Cut, Dash and Idle.
        /// </summary>
        static EntityState Weapon(CharacterBody body) => Game.Weapon(body).state;

        [Fact]
        public void HeldPrimaryCutsThreeStepsAndCarriesOrLunges()
        {
            CharacterBody toji = Game.Spawn(new Vector3(0, 1, 0));
            CharacterBody enemy = Game.Enemy(new Vector3(0, 1, 3));
            // A thousand health means six cuts cannot kill the enemy (108 + 108 + 216 + 108 + 108
            // = 648); the local health variable starts at the same value to measure each hit.
            enemy.healthComponent.health = 1000;
            Rig rig = Game.RigOf(toji);
            // Holding primary keeps chaining cuts with no further input.
            toji.inputBank.skill1.down = true;
            List<string> cuts = new List<string>();
            List<int> started = new List<int>(), landed = new List<int>();
            List<float> damage = new List<float>();
            // health tracks the enemy's last seen health, so each drop becomes one damage entry;
            // carriedTo stays 0 until the finisher has moved the fighter past z = 1.
            float health = 1000, carriedTo = 0;
            // Runs until six cuts have started, capped at 300 frames so a broken chain fails the
            // assertions instead of looping forever.
            for (int frame = 0; cuts.Count < 6 && frame < 300; frame++)
            {
                string before = rig.action;
                Game.Steps(1);
                // A cut counts only on the frame the rig switches to a new cut animation while the
                // weapon is in Cut.
                if (rig.action.StartsWith("cut") && rig.action != before && Weapon(toji) is Cut)
                {
                    cuts.Add(rig.action);
                    started.Add(frame);
                }
                // Any drop since the previous frame is one landed hit, recorded with its frame.
                if (enemy.healthComponent.health < health)
                {
                    damage.Add(health - enemy.healthComponent.health);
                    landed.Add(frame);
                    health = enemy.healthComponent.health;
                }
                // Stores the first z above 1 seen after the third cut has started, which is where
                // the finisher carried the fighter.
                if (cuts.Count == 3 && carriedTo == 0 && toji.corePosition.z > 1) carriedTo = toji.corePosition.z;
            }
            Assert.Equal(new[] { "cut0", "cut1", "cut2", "cut0", "cut1", "cut2" }, cuts);
            // Each step lands at its contact phase: 4.5x, 4.5x, then the 9x finisher.
            Assert.Equal(new[] { 108f, 108f, 216f }, damage.Select(d => (float)Math.Round(d, 2)));
            // Subtracting each cut's start frame from its hit frame gives the contact delay; a
            // finisher started on frame f lands on f + 19.
            Assert.Equal(new[] { 4, 5, 19 }, landed.Select((frame, i) => frame - started[i]));
            // The finisher carries the fighter past the enemy it hit: 3 + both radii + 1.8.
            Assert.Equal(5.8f, carriedTo, 2);

            // Over the enemy now behind, the second finisher hits nothing and lunges at 34.
            Game.StepUntil(() => toji.characterMotor.velocity != Vector3.zero);
            // The second finisher's lunge is straight along z, and the unchanged health shows it
            // hit nothing.
            Assert.Equal(new Vector3(0, 0, 34), toji.characterMotor.velocity);
            Assert.Equal(health, enemy.healthComponent.health);

            // One more cut leaves step 1 next, but after more than 1.1 s the steps begin at 0.
            toji.inputBank.skill1.down = false;
            // Waits for the chain to end so the next press starts a new Cut.
            Game.StepUntil(() => !(Weapon(toji) is Cut));
            toji.inputBank.skill1.down = true;
            Game.Steps(1);
            Assert.Equal("cut0", rig.action);
            toji.inputBank.skill1.down = false;
            // Sixty idle frames pass the reset window, so the step falls back from cut1 to cut0.
            Game.Steps(60);
            toji.inputBank.skill1.down = true;
            Game.Steps(1);
            Assert.Equal("cut0", rig.action);
        }

        [Fact]
        public void DashHasTwoChargesInvincibilityAndInterruptsCuts()
        {
            CharacterBody toji = Game.Spawn(new Vector3(0, 1, 0));
            // The dash grants this buff; its count shows when invulnerability opens and closes.
            BuffDef invincible = RoR2Content.Buffs.HiddenInvincibility;
            // With movement held along +x, the dash follows movement at 49.
            toji.inputBank.moveVector = new Vector3(1, 0, 0);
            toji.inputBank.skill3.down = true;
            Game.Steps(1);
            Assert.IsType<Dash>(Weapon(toji));
            Assert.Equal(new Vector3(49, 0, 0), toji.characterMotor.velocity);
            // One buff stack, and one charge left of the two the fighter starts with.
            Assert.Equal((1, 1), (toji.GetBuffCount(invincible), toji.skillLocator.utility.stock));
            // The buff lasts through frame 12 and is gone by frame 14, when the weapon is back in
            // Idle.
            Game.Steps(11);
            Assert.Equal(1, toji.GetBuffCount(invincible));
            Game.Steps(2);
            Assert.Equal(0, toji.GetBuffCount(invincible));
            Assert.IsType<Idle>(Weapon(toji));

            // A Cut refuses the hook but not the dash, which takes the second charge.
            toji.inputBank.skill3.down = false;
            toji.inputBank.skill1.down = true;
            Game.Steps(2);
            // Secondary is pressed during the Cut, and the weapon stays in Cut.
            toji.inputBank.skill2.down = true;
            Game.Steps(1);
            Assert.IsType<Cut>(Weapon(toji));
            // With no movement input the dash follows the aim instead, here -x.
            toji.inputBank.moveVector = Vector3.zero;
            toji.inputBank.aimDirection = new Vector3(-1, 0, 0);
            toji.inputBank.skill3.down = true;
            Game.Steps(1);
            Assert.IsType<Dash>(Weapon(toji));
            Assert.Equal(new Vector3(-49, 0, 0), toji.characterMotor.velocity);
            Assert.Equal(0, toji.skillLocator.utility.stock);
            toji.inputBank.skill1.down = toji.inputBank.skill2.down = toji.inputBank.skill3.down = false;
            // Twelve frames later a new press still gets no Dash, as no charge has returned.
            Game.Steps(12);
            toji.inputBank.skill3.down = true;
            Game.Steps(1);
            Assert.IsNotType<Dash>(Weapon(toji));
        }

        [Fact]
        public void AirborneKillRefundsADashAndFliesAtTheNextEnemy()
        {
            // The kill must happen in the air, so the fighter starts at height 6.
            CharacterBody toji = Game.Spawn(new Vector3(0, 6, 0), false);
            CharacterBody prey = Game.Enemy(new Vector3(0, 6, 2.6f));
            CharacterBody next = Game.Enemy(new Vector3(2, 7, 14));
            // Nearer and closer to the aim, but hidden behind world.
            Game.Enemy(new Vector3(-1, 6, 9));
            // The box spans x -2.4 to -0.4 and z 4.5 to 5.5; the line to (-1, 6, 9) crosses it at
            // z = 5, x ≈ -0.56, so that enemy is unseen.
            Game.Block(new Vector3(-1.4f, 6, 5), new Vector3(2, 4, 1));
            // One health makes the first cut lethal.
            prey.healthComponent.health = 1;
            Game.Steps(1);
            toji.skillLocator.utility.stock = 1;
            // A single-frame press starts one cut; releasing stops the chain.
            toji.inputBank.skill1.down = true;
            Game.Steps(1);
            toji.inputBank.skill1.down = false;
            Game.StepUntil(() => !prey.healthComponent.alive);
            Game.Steps(1);
            // One frame after the kill, the fighter has one KillPulse and the stock has gone from
            // 1 to 2.
            Assert.Equal((1, 2), (toji.GetBuffCount(Fighter.KillPulse), toji.skillLocator.utility.stock));

            // The flight starts within the search window and holds 46 toward the enemy until it
            // is within 2.8 m; then the fighter stops steering.
            Game.Steps(3);
            Vector3 heading = toji.characterMotor.velocity;
            Assert.Equal(46, heading.magnitude, 2);
            // A dot product above 0.99 means the flight points within about 8 degrees of next, not
            // toward the hidden enemy.
            Assert.True(Vector3.Dot(heading.normalized, (next.corePosition - toji.corePosition).normalized) > .99f);
            Game.StepUntil(() => Vector3.Distance(toji.corePosition, next.mainHurtBox.transform.position) < 2.8f);
            Game.Steps(1);
            // After the fighter is within range, zeroed velocity stays zero a frame later, so
            // nothing reapplies the flight speed.
            toji.characterMotor.velocity = Vector3.zero;
            Game.Steps(1);
            Assert.Equal(Vector3.zero, toji.characterMotor.velocity);
        }

        [Fact]
        public void RemoteFighterPlaysTheContactSoundOnce()
        {
            CharacterBody remote = Game.Spawn(new Vector3(0, 1, 0));
            CharacterBody own = Game.Spawn(new Vector3(20, 1, 0));
            CharacterBody victim = Game.Enemy(new Vector3(10, 1, 0));
            victim.healthComponent.health = 1000;
            // Only remote loses effective authority; own keeps it.
            remote.hasEffectiveAuthority = false;
            // Both weapon machines are put into Cut directly, so the sound depends on authority,
            // not input.
            foreach (CharacterBody fighter in new[] { remote, own }) EntityStateMachine.FindByCustomName(fighter.gameObject, "Weapon").SetNextState(new Cut());
            Game.Steps(1);
            // The samples are katana-contact's (kind 4), not katana-air's.
            Assert.Equal(2 * Game.ToneLength(4), Game.Sound(() =>
            {
                // Two hits credited to remote give one stereo contact tone, so the second hit adds
                // no sound.
                victim.healthComponent.TakeDamage(1, remote.gameObject);
                victim.healthComponent.TakeDamage(1, remote.gameObject);
            }).Length);
            // Hits credited to own produce no samples at all.
            Assert.Empty(Game.Sound(() => victim.healthComponent.TakeDamage(1, own.gameObject)));
        }
    }
}
