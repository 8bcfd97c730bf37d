/*
 * Checks what gets drawn for tracked chunks: a shell mesh parented beside the chunk's piece, the
 * crypt's WaterCube renderer being switched off and back on, and on-screen markers recorded in
 * GUI.drawn. Each test builds a Host from cfg text, creates the chunk, camera or water first, then
 * calls Load and advances with Frames before asserting, so the scan that Frames runs already sees
 * those objects.
 */
using UnityEngine;
using Xunit;

namespace MuddyScrapPileHighlight.Tests
{
    /// <summary>What the tracked chunks get drawn with: the shell, the hidden water and the markers.</summary>
    public class HighlightTests
    {
        [Fact]
        public void A_tracked_chunk_gets_a_shell_ShellWidth_out_in_ShellColor_and_loses_it_out_of_range()
        {
            // ShellColor is read as RRGGBBAA, so 00FF0080 should come out as r 0, g 1, b 0 and
            // alpha 128/255, as asserted below.
            Host host = new Host("[Highlight]\nShellWidth = 0.1\nShellColor = 00FF0080\n");
            GameObject chunk = Host.Chunk(new Vector3(0f, 0f, 2f));
            host.Load();
            host.Frames();

            Transform shell = Host.Child(chunk, "MuddyScrapPileHighlight piece");
            Assert.NotNull(shell);
            // The shell must sit exactly on the chunk's piece child, so both world positions have
            // to match.
            Assert.Equal(Host.Child(chunk, "piece").position, shell.position);
            Vector3[] vertices = shell.GetComponent<MeshFilter>().sharedMesh.vertices;
            // With ShellWidth 0.1, vertex 1 of the shell mesh is expected 0.1 out in y while x
            // stays at 1, compared to five decimals.
            Assert.Equal(0.1f, vertices[1].y, 5);
            Assert.Equal(1f, vertices[1].x, 5);
            Color color = shell.GetComponent<MeshRenderer>().sharedMaterial.color;
            Assert.Equal(new[] { 0f, 1f, 0f, 128f / 255f }, new[] { color.r, color.g, color.b, color.a });

            // Moving the player to z -20 leaves the chunk at z 2 some 22 m away, past the default
            // MaxDistance of 5 m, so the next frames must drop it and remove its shell.
            host.Player.transform.position = new Vector3(0f, 0f, -20f);
            host.Frames();
            Assert.Null(Host.Child(chunk, "MuddyScrapPileHighlight piece"));
        }

        [Fact]
        public void With_Shell_off_no_chunk_gets_a_shell()
        {
            // Shell = false leaves tracking on: the chunk is still tracked but never gets a shell
            // child.
            Host host = new Host("[Highlight]\nShell = false\n");
            GameObject chunk = Host.Chunk(new Vector3(0f, 0f, 2f));
            host.Load();
            host.Frames();

            Assert.Single(host.Tracked());
            Assert.Null(Host.Child(chunk, "MuddyScrapPileHighlight piece"));
        }

        [Fact]
        public void The_crypt_water_is_hidden_while_active_in_the_crypt_and_shown_after_leaving_it()
        {
            Host host = new Host();
            Host.Chunk(new Vector3(0f, 0f, 2f));
            // The renderer of a GameObject named WaterCube is what gets disabled while tracking is
            // active in the crypt.
            MeshRenderer water = new GameObject("WaterCube").AddComponent<MeshRenderer>();
            host.Load();
            host.Frames();
            Assert.False(water.enabled);

            // An empty environment name counts as outside the crypt, and Frames(3) gives the next
            // crypt poll time to run and re-enable the water.
            EnvMan.instance.m_forceEnv = "";
            host.Frames(3);
            Assert.True(water.enabled);
        }

        [Fact]
        public void With_Marker_on_a_chunk_in_view_gets_a_dot_and_its_distance()
        {
            Host host = new Host("[Highlight]\nMarker = true\n");
            // Markers need a camera tagged MainCamera; this one sits at the origin facing +z.
            new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
            // The piece's mesh centre lies 3 m from the camera.
            Host.Chunk(new Vector3(0f, 0f, 2.5f));
            host.Load();
            host.Frames();

            // The draw with null text is the dot, and the label gives the distance in whole
            // metres.
            Assert.Contains(GUI.drawn, draw => draw.text == null);
            Assert.Contains(GUI.drawn, draw => draw.text == "3 m");
        }

        [Fact]
        public void With_Marker_on_a_chunk_below_or_right_of_the_view_gets_an_edge_arrow_pointing_to_it()
        {
            Host host = new Host("[Highlight]\nMarker = true\n");
            Camera cam = new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
            // The piece's mesh centre lies at (0, 0, 3), in front of the camera.
            Host.Chunk(new Vector3(-0.5f, 0f, 2.5f));
            host.Load();

            // Raised 50 m, the camera sees the chunk below the view, so the arrow's centre is
            // expected 36 px above Screen.height and rotated 180 degrees.
            cam.transform.position = new Vector3(0f, 50f, 0f);
            host.Frames();
            GUIDraw bottom = GUI.drawn.Find(draw => draw.text == "▲");
            Assert.Equal(Screen.height - 36f, bottom.rect.y + bottom.rect.height / 2f, 1);
            Assert.Equal(180f, bottom.rotation, 1);

            // From 50 m to the left the chunk lies right of the view: the arrow centre is 36 px in
            // from Screen.width and rotated 90 degrees.
            cam.transform.position = new Vector3(-50f, 0f, 0f);
            host.Frames();
            GUIDraw right = GUI.drawn.Find(draw => draw.text == "▲");
            Assert.Equal(Screen.width - 36f, right.rect.x + right.rect.width / 2f, 1);
            Assert.Equal(90f, right.rotation, 1);
        }

        [Fact]
        public void With_Marker_off_nothing_is_drawn()
        {
            Host host = new Host();
            new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
            Host.Chunk(new Vector3(0f, 0f, 3f));
            host.Load();
            host.Frames();

            // With Marker off the chunk is still tracked; only GUI drawing is skipped, so
            // GUI.drawn stays empty.
            Assert.Single(host.Tracked());
            Assert.Empty(GUI.drawn);
        }
    }
}
