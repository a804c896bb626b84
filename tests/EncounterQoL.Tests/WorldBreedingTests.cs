/*
 * Checks that a tamed animal's pregnancy rolls the child's level from both parents and that the
 * birth uses that level. A level 1 mother and a level 3 father stand one unit apart. NextRoll
 * steers Unity's random generator so the roll falls on a chosen side of a limit, and about 21
 * seconds of frames are run so the birth happens. Dispose hands every spawned piglet to the scene
 * so it is destroyed along with the rest.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace EncounterQoL.Tests
{
    [Collection("Plugin")]
    public sealed class WorldBreedingTests : IDisposable
    {
        private readonly WorldScene _scene = new WorldScene();

        public void Dispose()
        {
            // Unity names instantiated copies with a "(Clone)" suffix, which tells the born
            // piglets apart from the prefab.
            foreach (Character child in UnityEngine.Object.FindObjectsByType<Character>(FindObjectsSortMode.None).Where(c => c.name == "Piglet(Clone)"))
            {
                _scene.Track(child.gameObject);
            }
            _scene.Dispose();
        }

        private Procreation Boar(Vector3 position, int level, GameObject offspring)
        {
            GameObject go = _scene.AddAt("Boar", position, typeof(ZNetView), typeof(Character), typeof(Procreation));
            Character boar = go.GetComponent<Character>();
            boar.SetTamed(true);
            boar.SetLevel(level);
            Procreation procreation = go.GetComponent<Procreation>();
            procreation.m_offspring = offspring;
            return procreation;
        }

        /// <summary>Leaves the random generator where its next value is below (or from) the limit.</summary>
        private static void NextRoll(float limit, bool below)
        {
            // The state is saved before each draw, and the loop repeats until the drawn value
            // falls on the wanted side of the limit.
            UnityEngine.Random.State state;
            do
            {
                state = UnityEngine.Random.state;
            }
            while (UnityEngine.Random.value < limit != below);
            // Restoring the state saved just before the matching draw makes the next draw repeat
            // that same value.
            UnityEngine.Random.state = state;
        }

        [Theory]
        [InlineData(0.1f, true, 3)]
        [InlineData(0.6f, false, 1)]
        public void APregnancyRollsTheChildsStarsFromBothParentsAndTheBirthUsesThem(float limit, bool below, int childLevel)
        {
            _scene.AddPlayer(1L, "Host", Vector3.zero);
            GameObject piglet = _scene.Prefab("Piglet", typeof(Character));
            Procreation mother = Boar(new Vector3(5f, 0f, 0f), 1, piglet);
            Boar(new Vector3(6f, 0f, 0f), 3, piglet);
            _scene.Net.m_netTime = 1000.0;

            // A roll below 0.1 must give the father's level 3, and a roll of at least 0.6 must
            // give the mother's level 1.
            NextRoll(limit, below);
            mother.MakePregnant();
            EngineHost.RunFrames((int)(21f / EngineHost.FrameSeconds));

            Character child = UnityEngine.Object.FindObjectsByType<Character>(FindObjectsSortMode.None).Single(c => c.name == "Piglet(Clone)");
            Assert.Equal(childLevel, child.GetLevel());
            Assert.True(child.IsTamed());
        }
    }
}
