/*
 * Places a control on a parent at an offset from a reference control's Location, optionally sizing
 * it and setting its text, with overloads for text boxes, labels, buttons and combo boxes. A size
 * argument of 0 keeps the current width or height. Offsets are added to ctl's Location, which is
 * relative to ctl's own container, so they line up only when ctl sits in the given parent.
 */
using System.Drawing;

using System.Windows.Forms;

namespace A600_4G_01_debugger
{
    class controlAdd
    {

        public controlAdd() { }

        public void Add(Control ctl, TextBox box, int xofst, int yofst, int sizeX, int sizeY, Control parent)
        {
            box.Parent = parent;
            box.Location = new Point(ctl.Location.X + xofst, ctl.Location.Y + yofst);
            if(sizeX != 0) box.Width = sizeX;
            if(sizeY != 0) box.Height = sizeY;
        }


        public void Add(Control ctl, TextBox box, int xofst, int yofst, int sizeX, int sizeY, string text, Control parent)
        {
            box.Parent = parent;
            box.Location = new Point(ctl.Location.X + xofst, ctl.Location.Y + yofst);
            if (sizeX != 0) box.Width = sizeX;
            if (sizeY != 0) box.Height = sizeY;
            box.Text = text;
        }


        /// <summary>
        /// With autosize true, sizeX and sizeY are ignored; lab.AutoSize itself is not changed
        /// here.
        /// </summary>
        public void Add(Control ctl, Label lab, int xofst, int yofst, int sizeX, int sizeY, string text,bool autosize, Control parent)
        {
            lab.Parent = parent;
            lab.Location = new Point(ctl.Location.X + xofst, ctl.Location.Y + yofst);

            if (autosize == false)
            {
                if (sizeX != 0) lab.Width = sizeX;
                if (sizeY != 0) lab.Height = sizeY;
            }
            
            lab.Text = text;
        }

        public void Add(Control ctl, Button btn, int xofst, int yofst, int sizeX, int sizeY, string text, Control parent)
        {
            btn.Parent = parent;
            btn.Location = new Point(ctl.Location.X + xofst, ctl.Location.Y + yofst);
            if (sizeX != 0) btn.Width = sizeX;
            if (sizeY != 0) btn.Height = sizeY;
            btn.Text = text;
        }

        /// <summary>
        /// Takes no height, so the combo box keeps its own, and applies the given drop-down and
        /// flat styles.
        /// </summary>
        public void Add(Control ctl,  ComboBox box, int xofst, int yofst, int sizeX,  string text, Control parent,ComboBoxStyle style,FlatStyle fatstyle)
        {
            box.Parent = parent;
            box.Location = new Point(ctl.Location.X + xofst, ctl.Location.Y + yofst);
            if (sizeX != 0) box.Width = sizeX;
            box.Text = text;
            box.DropDownStyle = style;
            box.FlatStyle = fatstyle;
        }
    }
}
