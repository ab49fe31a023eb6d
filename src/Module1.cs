/*
 * Models the 120-cell puzzle with unit quaternions and draws it as discs projected from 4D. The
 * static constructor builds the cell centres, the 63 sticker slots around each and the cell rings,
 * which are tables every other method reads. Puzzle state sits in one unmanaged CMagic120Cell
 * block reached through a CRenderer pointer. ConstructRenderer initialises it, BeginTwist starts a
 * twist, AdvanceFrame animates the twist and applies it through CompleteTwist, and RenderScene
 * paints a back buffer and records the draw order that PickSticker searches.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
namespace Magic120Cell
{
    public unsafe struct CRenderer
    {
        // The view rotation, row-major: what is drawn is view * position, w last.
        public fixed double view[16];
    }

    public struct STwist
    {
        public int sticker;
        // 1 turns counter-clockwise about the sticker's axis, -1 clockwise.
        public int direction;
        // Bits 1, 2 and 4 pick slices 1, 2 and 3; 0 means slice 1.
        public int slicemask;
    }

    public struct HDC__
    {
    }

    /// <summary>
    /// Each method casts its CRenderer pointer to this struct, so renderer must stay the first
    /// field.
    /// </summary>
    public unsafe struct CMagic120Cell
    {
        public CRenderer renderer;
        /// <summary>
        /// dists[0] and dists[1] are the 3D and 4D eye distances in RenderScene, and dists[2] is
        /// how far Colour lightens turning stickers.
        /// </summary>
        public fixed double dists[3];
        /// <summary>
        /// Each frame adds animspeed / 20 to progress, which climbs toward 1 over a twist.
        /// </summary>
        public double animspeed;
        public int colours_ring;
        public bool diagnostic, showOuterFace, autorotate;
        public bool twisting;
        public STwist twist;
        public double progress;
        // Each slot shows a cell's colour; solved, slot i shows cell i / 63.
        public fixed int colour[Module1.Slots];
        // What RenderScene drew, far to near, and each slot's screen x, y and radius.
        public int drawn;
        public fixed short order[Module1.Slots];
        public fixed float screen[Module1.Slots * 3];
    }

    public static unsafe partial class Module1
    {
        public const int Slots = 7560;
        static readonly List<double[]> s_cells = new List<double[]>();
        // 63 slots a cell: its centre, 12 faces, 30 edges, 20 corners.
        internal static readonly double[][] s_pos = new double[Slots][];
        /// <summary>
        /// Holds the ring number of each cell, counted from 1; 0 means not yet assigned while the
        /// constructor runs.
        /// </summary>
        static readonly int[] s_ring = new int[120];
        // Kept referenced: a Graphics on a collected Bitmap crashes libgdiplus.
        static Bitmap s_back;

        static Module1()
        {
            double phi = (1 + Math.Sqrt(5)) / 2;
            // Right-multiplying by the two generators, breadth first from 1, closes the list into
            // the 120 cell centres, and Find drops repeats.
            double[][] gens = { new[] { 0.5, 0.5, 0.5, 0.5 }, new[] { phi / 2, 0.5, 0.5 / phi, 0 } };
            s_cells.Add(new double[] { 1, 0, 0, 0 });
            for (int i = 0; i < s_cells.Count; i++)
                foreach (double[] g in gens)
                    if (Find(Mul(s_cells[i], g)) < 0)
                        s_cells.Add(Mul(s_cells[i], g));
            double[] radius = { 0, 0.2, 0.2351, 0.2517 };
            int n = 0;
            foreach (double[] c in s_cells)
            {
                List<double[]> tangents = new List<double[]>();
                // Subtracting a neighbour's component along c leaves the direction from c toward
                // it, tangent to c; the mask loop reads twelve of these.
                foreach (double[] nb in s_cells)
                    if (Math.Abs(Dot(c, nb) - 0.809) < 0.01)
                        tangents.Add(Unit(Add(nb, c, -Dot(nb, c))));
                // Centre, faces, edges, corners: each set of up to three neighbours that touch.
                for (int k = 0; k < 4; k++)
                    for (int mask = 0; mask < 4096; mask++)
                    {
                        double[] u = new double[4];
                        int count = 0;
                        bool touching = true;
                        // The scan stops once count passes k, so masks with more bits fail the
                        // count test; a pair touches when its tangents' dot product exceeds 0.4.
                        for (int a = 0; a < 12 && count <= k; a++)
                            if ((mask >> a & 1) != 0)
                            {
                                for (int b = 0; b < a; b++)
                                    touching &= (mask >> b & 1) == 0 || Dot(tangents[a], tangents[b]) > 0.4;
                                u = Add(u, tangents[a], 1);
                                count++;
                            }
                        // Slots come out as centre, faces, edges and corners, each group in mask
                        // order, so slot % 63 falls in 0, 1–12, 13–42 or 43–62, the ranges Turn
                        // and RenderScene rely on.
                        if (count == k && touching)
                            s_pos[n++] = k == 0 ? c : Add(c, Unit(u), radius[k]);
                    }
            }
            // A ring is a coset c, c g2, c g2^2, ... of the order-10 element g2.
            for (int c = 0, rings = 0; c < 120; c++)
                if (s_ring[c] == 0)
                {
                    double[] x = s_cells[c];
                    // Ten steps along gens[1] mark one whole ring, and numbering from 1 leaves 0
                    // free to mean unassigned.
                    for (int k = 0, ring = ++rings; k < 10; k++, x = Mul(x, gens[1]))
                        s_ring[Find(x)] = ring;
                }
        }

        static double Dot(double[] a, double[] b)
        {
            return a[0] * b[0] + a[1] * b[1] + a[2] * b[2] + a[3] * b[3];
        }

        static double[] Add(double[] a, double[] b, double f)
        {
            return new[] { a[0] + f * b[0], a[1] + f * b[1], a[2] + f * b[2], a[3] + f * b[3] };
        }

        static double[] Unit(double[] a)
        {
            return Add(new double[4], a, 1 / Math.Sqrt(Dot(a, a)));
        }

        /// <summary>
        /// Hamilton product with the scalar part in element 0; Conj inverts a unit quaternion.
        /// </summary>
        static double[] Mul(double[] a, double[] b)
        {
            return new[] {
                a[0] * b[0] - a[1] * b[1] - a[2] * b[2] - a[3] * b[3],
                a[0] * b[1] + a[1] * b[0] + a[2] * b[3] - a[3] * b[2],
                a[0] * b[2] - a[1] * b[3] + a[2] * b[0] + a[3] * b[1],
                a[0] * b[3] + a[1] * b[2] - a[2] * b[1] + a[3] * b[0] };
        }

        static double[] Conj(double[] a)
        {
            return new[] { a[0], -a[1], -a[2], -a[3] };
        }

        static int Find(double[] q)
        {
            return s_cells.FindIndex(c => Dot(c, q) > 0.999);
        }

        /// <summary>
        /// AllocHGlobal does not zero the block, so ConstructRenderer clears it.
        /// </summary>
        public static void* @new(uint size)
        {
            return (void*)Marshal.AllocHGlobal((int)size);
        }

        public static void delete(void* block)
        {
            Marshal.FreeHGlobal((IntPtr)block);
        }

        /// <summary>
        /// The block must hold at least sizeof(CMagic120Cell) bytes, and all of them are cleared
        /// before view becomes the identity.
        /// </summary>
        public static CRenderer* ConstructRenderer(CRenderer* r)
        {
            CMagic120Cell* m = (CMagic120Cell*)r;
            for (int i = 0; i < sizeof(CMagic120Cell); i++)
                ((byte*)r)[i] = 0;
            r->view[0] = r->view[5] = r->view[10] = r->view[15] = 1;
            // What the settings panel starts at: SetParameter's values for 50, boxes off.
            m->dists[0] = 7;
            m->dists[1] = 3;
            m->dists[2] = 0.5;
            // At 2.6, progress gains 0.13 a frame: 0.91 after seven frames and 1.04 after eight,
            // so a twist lasts eight frames.
            m->animspeed = 2.6;
            ResetCube(m);
            return r;
        }

        public static void ResetCube(CMagic120Cell* m)
        {
            // Any twist in progress is dropped without being applied.
            m->twisting = false;
            for (int i = 0; i < Slots; i++)
                m->colour[i] = i / 63;
        }

        public static void BeginTwist(CMagic120Cell* m, STwist* twist)
        {
            // A running twist is overwritten here, not completed.
            m->twist = *twist;
            m->progress = 0;
            m->twisting = true;
        }

        // The twist's turn, part of the way: R(x) = C q (C* x) q*.
        static Func<double[], double[]> Turn(CMagic120Cell* m, double part)
        {
            // The slot within the cell sets the turn's order: 5 below 13, 2 below 43, else 3.
            int s = m->twist.sticker, slot = s % 63, order = slot < 13 ? 5 : slot < 43 ? 2 : 3;
            // Multiplying by the centre's conjugate moves the sticker into the frame where its
            // centre is 1, and dropping the real part leaves the axis.
            double[] c = s_pos[s - slot], axis = Mul(Conj(c), s_pos[s]);
            axis[0] = 0;
            // Conjugating by q turns through twice half, so a full face turn is 72°, an edge 180°
            // and a corner 120°; R(c) = c, so the centre stays put.
            double half = m->twist.direction * Math.PI / order * part;
            double[] q = Add(new[] { Math.Cos(half), 0, 0, 0 }, Unit(axis), Math.Sin(half));
            double[] left = Mul(Mul(c, q), Conj(c)), right = Conj(q);
            return x => Mul(Mul(left, x), right);
        }

        static bool Turning(CMagic120Cell* m, int i)
        {
            // Every slot of the twisted cell has d = 1, because its offset is tangent to the
            // centre. d > 0.9 is slice 1, d < −0.9 is slice 3 and the rest is slice 2, so
            // slicemask 3 turns slices 1 and 2.
            double d = Dot(s_pos[i], s_pos[m->twist.sticker - m->twist.sticker % 63]);
            int slice = d > 0.9 ? 1 : d < -0.9 ? 4 : 2;
            return (slice & (m->twist.slicemask == 0 ? 1 : m->twist.slicemask)) != 0;
        }

        public static void CompleteTwist(CRenderer* r)
        {
            CMagic120Cell* m = (CMagic120Cell*)r;
            if (!m->twisting)
                return;
            Func<double[], double[]> turn = Turn(m, 1);
            List<int> slots = new List<int>();
            // Colours come from this snapshot, so a sticker written early cannot be moved a second
            // time.
            int[] old = new int[Slots];
            for (int i = 0; i < Slots; i++)
            {
                old[i] = m->colour[i];
                if (Turning(m, i))
                    slots.Add(i);
            }
            // Slot norms differ, so the new place is found by distance, not by a dot product.
            foreach (int i in slots)
            {
                double[] y = turn(s_pos[i]);
                // Only turning slots are searched, since the turn maps the slice onto itself; the
                // test is |y − p|² expanded.
                m->colour[slots.Find(j => Dot(y, y) - 2 * Dot(y, s_pos[j]) + Dot(s_pos[j], s_pos[j]) < 1e-12)] = old[i];
            }
            m->twisting = false;
        }

        public static void AdvanceFrame(CRenderer* r, bool complete)
        {
            CMagic120Cell* m = (CMagic120Cell*)r;
            if (m->autorotate)
                RotateView(r, 0, 3, 0.01);
            // When complete is set, the short-circuit skips the progress step and applies the
            // twist at once.
            if (m->twisting && (complete || (m->progress += m->animspeed / 20) >= 1))
                CompleteTwist(r);
        }

        // Turns the view in the plane of axes a and b.
        public static void RotateView(CRenderer* r, int a, int b, double angle)
        {
            double c = Math.Cos(angle), s = Math.Sin(angle);
            for (int j = 0; j < 4; j++)
            {
                // Row a is read before either write because row b's update needs its old value.
                double va = r->view[a * 4 + j], vb = r->view[b * 4 + j];
                r->view[a * 4 + j] = c * va + s * vb;
                r->view[b * 4 + j] = c * vb - s * va;
            }
        }

        static Color Colour(CMagic120Cell* m, int slot, bool lit)
        {
            // With ring colours k runs from 1 to 12; otherwise it is the cell number. For k = 0
            // the hue is 0 and t is 5, 3, 1 for red, green and blue, giving 255, 0, 0.
            int k = m->colours_ring != 0 ? s_ring[m->colour[slot]] : m->colour[slot];
            double hue = k * 1.618034 % 6, value = 1 - k % 3 * 0.2;
            int[] rgb = new int[3];
            for (int n = 0; n < 3; n++)
            {
                double t = (5 - 2 * n + hue) % 6;
                double c = 255 * value * (1 - Math.Max(0, Math.Min(1, Math.Min(t, 4 - t))));
                // A lit sticker moves toward white by dists[2], so at 0.5 a zero channel becomes
                // 127.
                rgb[n] = (int)(c + (255 - c) * (lit ? m->dists[2] : 0));
            }
            return Color.FromArgb(rgb[0], rgb[1], rgb[2]);
        }

        public static void RenderScene(CRenderer* r, int width, int height)
        {
            CMagic120Cell* m = (CMagic120Cell*)r;
            // Bitmap refuses a zero size, hence the floor of 1.
            if (s_back == null || s_back.Width != width || s_back.Height != height)
                s_back = new Bitmap(Math.Max(width, 1), Math.Max(height, 1));
            Func<double[], double[]> turn = m->twisting ? Turn(m, m->progress) : null;
            float scale = Math.Min(width, height) / 3f;
            float[] depth = new float[Slots];
            short[] order = new short[Slots];
            int n = 0;
            bool hide = false;
            for (int i = 0; i < Slots; i++)
            {
                double[] x = turn != null && Turning(m, i) ? turn(s_pos[i]) : s_pos[i], q = new double[4];
                for (int k = 0; k < 16; k++)
                    q[k / 4] += r->view[k] * x[k % 4];
                // The cell nearest the 4D eye encloses all the others.
                if (i % 63 == 0)
                    hide = !m->showOuterFace && q[3] > 0.9;
                // hide, set at each centre, covers that cell's 63 contiguous slots. The 4D step
                // divides by dists[1] minus w and the 3D step by dists[0] minus the scaled z; with
                // defaults, w = 0.9 gives s = 3 / 2.1 ≈ 1.43. A non-positive t lies at or behind
                // the 3D eye.
                double s = m->dists[1] / (m->dists[1] - q[3]), t = s * m->dists[0] / (m->dists[0] - s * q[2]);
                if (hide || t <= 0)
                    continue;
                float* p = m->screen + 3 * i;
                p[0] = (float)(width / 2 + scale * t * q[0]);
                p[1] = (float)(height / 2 - scale * t * q[1]);
                p[2] = (float)(scale * t * 0.03);
                // t grows as s·z nears dists[0], so larger keys are nearer and the ascending sort
                // paints far to near.
                depth[n] = (float)(s * q[2]);
                order[n++] = (short)i;
            }
            Array.Sort(depth, order, 0, n);
            using (Graphics g = Graphics.FromImage(s_back))
            using (SolidBrush brush = new SolidBrush(Color.Black))
            {
                g.Clear(Color.Black);
                for (int k = 0; k < n; k++)
                {
                    // Copied into the block so that PickSticker walks the same sequence.
                    int i = m->order[k] = order[k];
                    float* p = m->screen + 3 * i;
                    brush.Color = Colour(m, i, turn != null && Turning(m, i));
                    g.FillEllipse(brush, p[0] - p[2], p[1] - p[2], 2 * p[2], 2 * p[2]);
                    if (m->diagnostic && i % 63 == 0)
                        g.DrawString((i / 63).ToString(), SystemFonts.DefaultFont, Brushes.White, p[0], p[1]);
                }
            }
            m->drawn = n;
        }

        // The front-most sticker drawn under the point, or -1.
        public static int PickSticker(CRenderer* r, int x, int y)
        {
            CMagic120Cell* m = (CMagic120Cell*)r;
            // Walking back from the last drawn disc makes one painted over another win; only
            // entries below drawn from the latest RenderScene are valid.
            for (int k = m->drawn - 1; k >= 0; k--)
            {
                float* p = m->screen + 3 * m->order[k];
                if ((x - p[0]) * (x - p[0]) + (y - p[1]) * (y - p[1]) <= p[2] * p[2])
                    return m->order[k];
            }
            return -1;
        }
    }
}
