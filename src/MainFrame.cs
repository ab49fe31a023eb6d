/*
 * Builds the main window: a drawing surface filling the client area and, on the right, a column of
 * controls that send settings to an ICube. Each control's index in the label list becomes its
 * CubeParameter. The first four are sliders from 0 to 100 and the rest are checkboxes sending 1 or
 * 0, and a final button resets the cube.
 */
using System.Drawing;
using System.Windows.Forms;
namespace Magic120Cell
{
    public class MainFrame : Form
    {
        // A plain Control, unlike a Panel, can take focus, so key events reach it.
        public readonly Control DrawSurface = new Control();

        public MainFrame(ICube cube)
        {
            Text = "Magic 120-Cell";
            ClientSize = new Size(900, 640);
            DrawSurface.Dock = DockStyle.Fill;
            FlowLayoutPanel panel = new FlowLayoutPanel();
            panel.Dock = DockStyle.Right;
            panel.Width = 160;
            panel.FlowDirection = FlowDirection.TopDown;
            // The fill control goes first so that the panel is docked before it.
            Controls.Add(DrawSurface);
            Controls.Add(panel);
            // Labels must follow the enum's order, because index i is cast to the parameter.
            string[] names = { "Distance", "4D distance", "Flash", "Twist speed",
                "Ring colours", "Diagnostic", "Outer cell", "Auto-rotate" };
            for (int i = 0; i < names.Length; i++)
            {
                // This is a fresh local on each pass, so each handler keeps its own parameter
                // rather than the shared loop counter.
                CubeParameter param = (CubeParameter)i;
                if (i < 4)
                {
                    TrackBar bar = new TrackBar();
                    bar.Maximum = 100;
                    bar.TickFrequency = 10;
                    // Set before the handler is attached, so the starting 50 is never sent to the
                    // cube.
                    bar.Value = 50;
                    bar.ValueChanged += delegate { cube.SetParameter(param, bar.Value); };
                    panel.Controls.Add(new Label { Text = names[i], AutoSize = true });
                    panel.Controls.Add(bar);
                }
                else
                {
                    CheckBox box = new CheckBox { Text = names[i] };
                    box.CheckedChanged += delegate { cube.SetParameter(param, box.Checked ? 1 : 0); };
                    panel.Controls.Add(box);
                }
            }
            Button reset = new Button { Text = "Reset" };
            reset.Click += delegate { cube.Reset(); };
            panel.Controls.Add(reset);
        }
    }
}
