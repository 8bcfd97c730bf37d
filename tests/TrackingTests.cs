/*
 * Checks which objects the scan tracks and what it logs: nothing outside the sunken crypt,
 * fracturable chunks within MaxDistance, an intact pile only with OnlyChunks off, and a MineRock5
 * whose m_name holds mud. Each test sets the forced environment and scene, calls Load and Frames,
 * then compares host.Tracked() and the log.
 */
using UnityEngine;
using Xunit;

namespace MuddyScrapPileHighlight.Tests
{
    /// <summary>The crypt gate, which objects are tracked, and the diagnostics of a scan.</summary>
    public class TrackingTests
    {
        [Fact]
        public void Outside_the_crypt_nothing_is_tracked_and_leaving_it_empties_the_tracked_set()
        {
            Host host = new Host();
            Host.Chunk(new Vector3(0f, 0f, 2f));
            // With the environment forced to Meadows the crypt gate stays shut, so the first scan
            // tracks nothing.
            EnvMan.instance.m_forceEnv = "Meadows";
            host.Load();
            host.Frames();
            Assert.Empty(host.Tracked());

            // The crypt is polled every three seconds.
            EnvMan.instance.m_forceEnv = "sunkencrypt";
            host.Frames(3);
            Assert.Single(host.Tracked());

            // A null environment also counts as leaving, and the next poll empties the set.
            EnvMan.instance.m_forceEnv = null;
            host.Frames(3);
            Assert.Empty(host.Tracked());
        }

        [Fact]
        public void A_chunk_within_MaxDistance_is_tracked_and_one_beyond_it_is_not()
        {
            Host host = new Host();
            // At the default 5 m, the chunk 4 m out along z is kept and the one at 7 m is left
            // out, and the log reports one pile within 5 m.
            GameObject near = Host.Chunk(new Vector3(0f, 0f, 4f));
            Host.Chunk(new Vector3(0f, 0f, 7f));
            host.Load();
            host.Frames();

            Assert.Equal(new[] { near }, host.Tracked());
            Assert.Contains("Tracking 1 Muddy Scrap Pile(s) within 5 m", host.Log.ToString());
        }

        [Fact]
        public void With_OnlyChunks_off_and_no_chunk_the_intact_pile_is_tracked_and_the_missing_chunk_is_reported()
        {
            // With OnlyChunks off and only an intact pile present, the pile itself is tracked and
            // a warning reports the missing fracturable chunk.
            Host host = new Host("[General]\nOnlyChunks = false\n");
            GameObject pile = Host.IntactPile(new Vector3(1f, 0f, 1f));
            host.Load();
            host.Frames();

            Assert.Equal(new[] { pile }, host.Tracked());
            Assert.Contains("[Warning:MuddyScrapPileHighlight] Found 1 Muddy Scrap Pile(s) in range but no fracturable chunk", host.Log.ToString());
        }

        [Fact]
        public void An_intact_pile_stays_dark_with_OnlyChunks_on()
        {
            Host host = new Host();
            // OnlyChunks is on by default, so the same intact pile leaves the tracked set empty.
            Host.IntactPile(new Vector3(1f, 0f, 1f));
            host.Load();
            host.Frames();

            Assert.Empty(host.Tracked());
        }

        [Fact]
        public void A_MineRock5_counts_when_its_m_name_holds_mud_and_not_otherwise()
        {
            Host host = new Host();
            // Both rocks have a Rubble parent and a Rock piece, so only m_name tells them apart.
            // "$piece_MudPile" is tracked despite its capital M and "$piece_rock" is not.
            GameObject muddy = Host.Chunk(new Vector3(0f, 0f, 4f), "Rock");
            muddy.transform.parent.gameObject.name = "Rubble";
            muddy.GetComponent<MineRock5>().m_name = "$piece_MudPile";
            GameObject plain = Host.Chunk(new Vector3(0f, 0f, -4f), "Rock");
            plain.transform.parent.gameObject.name = "Rubble";
            plain.GetComponent<MineRock5>().m_name = "$piece_rock";
            host.Load();
            host.Frames();

            Assert.Equal(new[] { muddy }, host.Tracked());
        }
    }
}
