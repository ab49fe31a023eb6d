/*
 * Unit tests that drive Module1 directly on fresh unmanaged blocks. They start twists with
 * BeginTwist, finish them at once through AdvanceFrame and compare every slot's colour. The tests
 * cover reset, hiding the outer cell, the slices and orders of turns, the length of an animated
 * twist, and auto-rotation.
 */
using System.Linq;
using Magic120Cell;
using Xunit;

public unsafe class PuzzleTests
{
    static readonly int[] s_solved = Enumerable.Range(0, Module1.Slots).Select(i => i / 63).ToArray();

    // As CubeFrame.Run joins it.
    static CMagic120Cell* NewCube()
    {
        // ConstructRenderer clears sizeof(CMagic120Cell) bytes, so the block must be at least that
        // large.
        Assert.True(sizeof(CMagic120Cell) <= 1125808);
        return (CMagic120Cell*)Module1.ConstructRenderer((CRenderer*)Module1.@new(1125808u));
    }

    static int[] Colours(CMagic120Cell* m)
    {
        // s_solved only supplies the index range, and every slot's colour is read.
        return s_solved.Select((c, i) => m->colour[i]).ToArray();
    }

    static int[] Twist(CMagic120Cell* m, int sticker, int direction, int slicemask = 0)
    {
        STwist twist = new STwist { sticker = sticker, direction = direction, slicemask = slicemask };
        Module1.BeginTwist(m, &twist);
        // Passing true applies the twist without animating it.
        Module1.AdvanceFrame((CRenderer*)m, true);
        return Colours(m);
    }

    [Fact]
    public void ResetBringsTwistedColoursBack()
    {
        CMagic120Cell* m = NewCube();
        Twist(m, 5, 1);
        Assert.NotEqual(s_solved, Twist(m, 300, -1, 2));
        Module1.ResetCube(m);
        Assert.Equal(s_solved, Colours(m));
    }

    [Fact]
    public void OuterCellIsDrawnOnlyWithShowOuterFace()
    {
        CMagic120Cell* m = NewCube();
        // The view starts as the identity, so the cell nearest the 4D eye has w near 1.
        int near = Enumerable.Range(0, 120).Single(c => Module1.s_pos[c * 63][3] > 0.9);
        foreach (bool showOuterFace in new[] { false, true })
        {
            m->showOuterFace = showOuterFace;
            Module1.RenderScene((CRenderer*)m, 400, 400);
            // Hiding skips exactly that cell's 63 slots; at 400 by 400 every other slot projects
            // in front of the eye.
            Assert.Equal(showOuterFace ? Module1.Slots : Module1.Slots - 63, m->drawn);
            Assert.Equal(showOuterFace, Enumerable.Range(0, m->drawn).Any(k => m->order[k] / 63 == near));
        }
    }

    [Fact]
    public void TwistsTurnTheirSlicesAndRepeatToTheStart()
    {
        // Face, edge and corner stickers of cell 0 with their orders, then a middle slice.
        foreach (int[] c in new[] { new[] { 1, 5, 0 }, new[] { 13, 2, 0 }, new[] { 43, 3, 0 }, new[] { 20, 2, 2 } })
        {
            CMagic120Cell* m = NewCube();
            // start is taken after a twist about sticker 700, which lies in cell 11. The checks
            // require a permutation confined to the chosen slice of cell 0, a return to start
            // after order turns, and a turn undone by its reverse.
            int[] start = Twist(m, 700, 1), once = Twist(m, c[0], 1, c[2]);
            Assert.NotEqual(start, once);
            Assert.Equal(start.OrderBy(x => x), once.OrderBy(x => x));
            for (int i = 0; i < Module1.Slots; i++)
            {
                double d = Enumerable.Range(0, 4).Sum(k => Module1.s_pos[i][k] * Module1.s_pos[0][k]);
                Assert.True(start[i] == once[i] || (c[2] == 2 ? d <= 0.9 && d >= -0.9 : d > 0.9));
            }
            for (int k = 1; k < c[1]; k++)
                Twist(m, c[0], 1, c[2]);
            Assert.Equal(start, Colours(m));
            Twist(m, c[0], 1, c[2]);
            Assert.Equal(start, Twist(m, c[0], -1, c[2]));
        }
    }

    [Fact]
    public void TwistCompletesOnTheEighthTick()
    {
        CMagic120Cell* m = NewCube();
        STwist twist = new STwist { sticker = 1, direction = 1 };
        Module1.BeginTwist(m, &twist);
        // At 0.13 a tick, seven ticks reach 0.91 and the eighth reaches 1.04, which completes the
        // twist.
        for (int tick = 1; tick <= 8; tick++)
        {
            Assert.Equal(s_solved, Colours(m));
            Module1.AdvanceFrame((CRenderer*)m, false);
        }
        Assert.NotEqual(s_solved, Colours(m));
    }

    [Fact]
    public void AutoRotateTurnsTheViewOnlyWhenSet()
    {
        CMagic120Cell* m = NewCube();
        double* view = m->renderer.view;
        Module1.AdvanceFrame((CRenderer*)m, false);
        // Elements 0, 5, 10 and 15, where i % 5 == 0, form the diagonal.
        Assert.True(Enumerable.Range(0, 16).All(i => view[i] == (i % 5 == 0 ? 1 : 0)));
        m->autorotate = true;
        for (int tick = 0; tick < 50; tick++)
            Module1.AdvanceFrame((CRenderer*)m, false);
        Assert.NotEqual(1, view[0]);
        // After 50 turns of 0.01 radians view[0] is cos 0.5, and view times its transpose must
        // still be the identity to nine places.
        for (int a = 0; a < 16; a++)
            Assert.Equal(a / 4 == a % 4 ? 1 : 0, Enumerable.Range(0, 4).Sum(k => view[a / 4 * 4 + k] * view[a % 4 * 4 + k]), 9);
    }
}
