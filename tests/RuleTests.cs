/*
 * Checks the breeding rules on their own: how a herd's counts pick a verdict, how each tamed adult
 * lands in one bucket, how young are described by direction and distance, and how large counts are
 * capped. Most tests call Breeding and AnchorManager directly; only the bucket test builds a world
 * with extra objects through Session.
 */
using UnityEngine;
using Xunit;

namespace RemoteChunk.Tests
{
    public class RuleTests
    {
        private static readonly Vector3 Here = new Vector3(0f, 0f, 0f);

        [Fact]
        public void VerdictPrefersBreedingAndTiesGoToTheEarlierObstacle()
        {
            Assert.Equal(Verdict.OnlyYoung, Breeding.GetVerdict(new Herd { Young = 2 }));
            // Any pregnant adult makes the herd Breeding, even with 4 of 5 crowded.
            Assert.Equal(Verdict.Breeding, Breeding.GetVerdict(new Herd { Adults = 5, Pregnant = 1, Crowded = 4 }));
            // When counts tie, the earlier obstacle wins, in the order PenFull, Hungry, Alarmed,
            // NoPartner; otherwise the larger count wins, as NoPartner's 2 beats Hungry's 1.
            Assert.Equal(Verdict.PenFull, Breeding.GetVerdict(new Herd { Adults = 6, Crowded = 3, Hungry = 3 }));
            Assert.Equal(Verdict.Hungry, Breeding.GetVerdict(new Herd { Adults = 4, Hungry = 2, Alarmed = 2 }));
            Assert.Equal(Verdict.Alarmed, Breeding.GetVerdict(new Herd { Adults = 4, Alarmed = 2, NoPartner = 2 }));
            Assert.Equal(Verdict.NoPartner, Breeding.GetVerdict(new Herd { Adults = 3, NoPartner = 2, Hungry = 1 }));
        }

        [Fact]
        public void EachTamedAdultLandsInOneBucket()
        {
            // Sheep 1 is pregnant, so its other flags don't count. Sheep 2, alerted and hungry,
            // counts as alarmed, which leaves the one hungry to sheep 3. Sheep 4, far off at (20,
            // -20), has no partner. The untamed sheep is not an adult, and the tamed lamb is the
            // one young.
            using var s = new Session("object Sheep -20 -20 tamed pregnant alerted hungry\nobject Sheep -20 -12 tamed alerted hungry\n"
                + "object Sheep -12 -20 tamed hungry\nobject Sheep 20 -20 tamed\nobject Sheep -22 -22\nobject Lamb -18 -18 tamed\n");
            Assert.Contains("Sheep: Breeding · 4 adults: 1 pregnant, 1 hungry, 1 alarmed, 1 no partner · 1 young · pen 5/8 in 10 m",
                s.Run("anchor", "wait 0.5", "anchor list"));
        }

        [Fact]
        public void YoungAreToldByDirectionAndDistance()
        {
            var herd = new Herd { Species = "Sheep" };
            herd.YoungAt.AddRange(new[]
            {
                new Vector3(0f, 0f, 10f), new Vector3(10f, 0f, 0f), new Vector3(-7f, 0f, -7f), new Vector3(0.5f, -3f, 0f),
                new Vector3(0f, 0f, -5f), new Vector3(-5f, 0f, 0f), new Vector3(1f, 0f, 1f), new Vector3(2f, 0f, 2f),
            });
            // North is +z and east is +x. (-7, 0, -7) lies about 9.9 m off and rounds to 10, and
            // (0.5, -3, 0) differs only in height. Six are listed in the given order, not by
            // distance; the last two are only counted.
            Assert.Equal("Sheep young: 10 m north of you · 10 m east of you · 10 m south-west of you · where you stand, 3 m below · "
                + "5 m south of you · 5 m west of you · 2 more", Breeding.DescribeYoung(herd, Here));
            // A herd without young gives null.
            Assert.Null(Breeding.DescribeYoung(new Herd(), Here));
        }

        [Fact]
        public void CountsFrom100AreShownAs100Plus()
        {
            Assert.Equal("99", AnchorManager.CapCount(99));
            Assert.Equal("100+", AnchorManager.CapCount(100));
        }
    }
}
