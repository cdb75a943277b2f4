// Stand-in for the Infragistics Windows Forms controls the forms use: UltraTextEditor on a
// TextBox (with its right-hand editor buttons), UltraDateTimeEditor on a MaskedTextBox,
// UltraScrollBar on the Windows Forms scroll bars, and the appearance settings they take.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Infragistics.Win
{
    public enum HAlign { Default, Left, Center, Right }
    public enum Alpha { Default, UseAlphaLevel, Opaque, Transparent }
    public enum UIElementButtonStyle { Default, Borderless, WindowsVista }
    public enum UIElementBorderStyle { Default, None, Solid }
    public enum ButtonDisplayStyle { Always, Never, OnMouseEnter }

    /// <summary>Colours, picture and alignment of a control part; a change is told to the owner.</summary>
    public class Appearance
    {
        Color _BackColor, _BorderColor;
        System.Drawing.Image _Image;
        HAlign _ImageHAlign, _TextHAlign;

        internal event EventHandler Changed;

        public Color BackColor { get { return _BackColor; } set { _BackColor = value; Changed?.Invoke(this, EventArgs.Empty); } }
        public Color BorderColor { get { return _BorderColor; } set { _BorderColor = value; Changed?.Invoke(this, EventArgs.Empty); } }
        public System.Drawing.Image Image { get { return _Image; } set { _Image = value; Changed?.Invoke(this, EventArgs.Empty); } }
        public HAlign ImageHAlign { get { return _ImageHAlign; } set { _ImageHAlign = value; Changed?.Invoke(this, EventArgs.Empty); } }
        public HAlign TextHAlign { get { return _TextHAlign; } set { _TextHAlign = value; Changed?.Invoke(this, EventArgs.Empty); } }
        public Alpha ThemedElementAlpha { get; set; }

        internal static HorizontalAlignment ToAlignment(HAlign a)
        {
            return a == HAlign.Right ? HorizontalAlignment.Right : a == HAlign.Center ? HorizontalAlignment.Center : HorizontalAlignment.Left;
        }
    }
}

namespace Infragistics.Win.UltraWinEditors
{
    using Infragistics.Win;

    /// <summary>A button at the edge of an editor, shown with its appearance's picture.</summary>
    public class EditorButton
    {
        public Appearance Appearance { get; set; } = new Appearance();
        public UIElementButtonStyle ButtonStyle { get; set; }
        public int Width { get; set; } = 16;
        public bool Visible { get; set; } = true;
        /// <summary>Width the button takes on screen.</summary>
        public int WidthResolved { get { return Visible ? Width : 0; } }
    }

    public class EditorButtonCollection : List<EditorButton>
    {
        internal event EventHandler Changed;

        public new void Add(EditorButton b)
        {
            base.Add(b);
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// A TextBox with buttons on its right. A press on a button goes to the editor's own mouse
    /// events at the place it falls, so the editor tells the button by the position.
    /// </summary>
    public class UltraTextEditor : TextBox, ISupportInitialize
    {
        readonly List<PictureBox> _Boxes = new List<PictureBox>();

        public UltraTextEditor()
        {
            ButtonsRight.Changed += (s, e) => ShowButtons();
        }

        public EditorButtonCollection ButtonsRight { get; } = new EditorButtonCollection();

        void ShowButtons()
        {
            foreach (PictureBox b in _Boxes)
                Controls.Remove(b);
            _Boxes.Clear();
            foreach (EditorButton eb in ButtonsRight)
            {
                var box = new PictureBox
                {
                    Dock = DockStyle.Right,
                    Width = eb.Width,
                    Image = eb.Appearance?.Image,
                    SizeMode = PictureBoxSizeMode.CenterImage,
                    Visible = eb.Visible,
                    Cursor = Cursors.Default,
                };
                box.MouseDown += (s, e) => OnMouseDown(ToEditor(box, e));
                box.MouseUp += (s, e) => OnMouseUp(ToEditor(box, e));
                _Boxes.Add(box);
                Controls.Add(box);
            }
        }

        static MouseEventArgs ToEditor(Control box, MouseEventArgs e)
        {
            return new MouseEventArgs(e.Button, e.Clicks, e.X + box.Left, e.Y + box.Top, e.Delta);
        }

        /// <summary>The designer's settings come between the two: layout waits for the end.</summary>
        public void BeginInit() { SuspendLayout(); }
        public void EndInit() { ResumeLayout(); }
    }

    /// <summary>A date editor: a MaskedTextBox for dd.MM.yyyy.</summary>
    public class UltraDateTimeEditor : MaskedTextBox, System.ComponentModel.ISupportInitialize
    {
        public void BeginInit() { }
        public void EndInit() { }

        public UltraDateTimeEditor()
        {
            Appearance.Changed += (s, e) => TextAlign = Appearance.ToAlignment(Appearance.TextHAlign);
        }

        public Appearance Appearance { get; } = new Appearance();
        public ButtonDisplayStyle DropDownButtonDisplayStyle { get; set; }
        public bool UseAppStyling { get; set; }

        public new UIElementBorderStyle BorderStyle
        {
            get { return base.BorderStyle == System.Windows.Forms.BorderStyle.None ? UIElementBorderStyle.None : UIElementBorderStyle.Solid; }
            set { base.BorderStyle = value == UIElementBorderStyle.None ? System.Windows.Forms.BorderStyle.None : System.Windows.Forms.BorderStyle.Fixed3D; }
        }
    }
}

namespace Infragistics.Win.UltraWinScrollBar
{
    /// <summary>Settings of a scroll bar: its direction chooses the Windows Forms bar used.</summary>
    public class ScrollBarInfo
    {
        readonly UltraScrollBar _Owner;
        internal ScrollBarInfo(UltraScrollBar owner) { _Owner = owner; }

        public bool Enabled { get { return _Owner.Enabled; } set { _Owner.Enabled = value; } }
        public bool SetFocusOnClick { get; set; }

        public Orientation Orientation
        {
            get { return _Owner.Bar is VScrollBar ? Orientation.Vertical : Orientation.Horizontal; }
            set { _Owner.SetOrientation(value); }
        }
    }

    /// <summary>A scroll bar control holding a Windows Forms HScrollBar or VScrollBar.</summary>
    public class UltraScrollBar : Control, ISupportInitialize
    {
        internal ScrollBar Bar;

        public UltraScrollBar()
        {
            ScrollBarInfo = new ScrollBarInfo(this);
            SetOrientation(Orientation.Horizontal);
        }

        public ScrollBarInfo ScrollBarInfo { get; }
        public Size NonAutoSize { get; set; }
        public event ScrollEventHandler Scroll;

        internal void SetOrientation(Orientation o)
        {
            if (Bar != null && (Bar is VScrollBar) == (o == Orientation.Vertical))
                return;
            ScrollBar old = Bar;
            Bar = o == Orientation.Vertical ? (ScrollBar)new VScrollBar() : new HScrollBar();
            Bar.Dock = DockStyle.Fill;
            if (old != null)
            {
                Bar.Minimum = old.Minimum;
                Bar.Maximum = old.Maximum;
                Bar.SmallChange = old.SmallChange;
                Bar.LargeChange = old.LargeChange;
                Bar.Value = old.Value;
                Controls.Remove(old);
                old.Dispose();
            }
            Bar.Scroll += (s, e) => Scroll?.Invoke(this, e);
            Controls.Add(Bar);
        }

        public int Minimum { get { return Bar.Minimum; } set { Bar.Minimum = value; } }
        public int Maximum { get { return Bar.Maximum; } set { Bar.Maximum = value; } }
        public int SmallChange { get { return Bar.SmallChange; } set { Bar.SmallChange = value; } }
        public int LargeChange { get { return Bar.LargeChange; } set { Bar.LargeChange = value; } }
        public int Value { get { return Bar.Value; } set { Bar.Value = value; } }

        public void BeginInit() { }
        public void EndInit() { }
    }
}
