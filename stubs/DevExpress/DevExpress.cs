// Stand-in for the DevExpress controls that the settings page uses: plain Windows Forms controls
// with the members its designer code sets.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;

namespace DevExpress.Utils
{
    public enum DefaultBoolean { Default, True, False }
}

namespace DevExpress.XtraBars
{
    public class BarItem
    {
        public bool Enabled { get; set; }
        public object Tag { get; set; }
    }
}

namespace DevExpress.XtraEditors.Controls
{
    public class EditorButton { }

    public enum TextEditStyles { Standard, DisableTextEditor, HideTextEditor }

    public class ButtonPressedEventArgs : EventArgs
    {
        public ButtonPressedEventArgs(EditorButton button) { Button = button; }
        public EditorButton Button { get; private set; }
    }

    public delegate void ButtonPressedEventHandler(object sender, ButtonPressedEventArgs e);
}

namespace DevExpress.XtraEditors.Repository
{
    public class RepositoryItemButtonEdit : ISupportInitialize
    {
        public RepositoryItemButtonEdit() { Buttons = new List<EditorButton>(); }

        public List<EditorButton> Buttons { get; private set; }
        public TextEditStyles TextEditStyle { get; set; }
        public void BeginInit() { }
        public void EndInit() { }
    }
}

namespace DevExpress.XtraEditors
{
    public enum LabelAutoSizeMode { Default, None, Horizontal, Vertical }

    public class GroupControl : GroupBox, ISupportInitialize
    {
        public void BeginInit() { }
        public void EndInit() { }
    }

    public class LabelControl : Label
    {
        public LabelAutoSizeMode AutoSizeMode { get; set; }
        public object StyleController { get; set; }
    }

    /// <summary>A text box with a button on its right; a click on the button raises ButtonClick.</summary>
    public class ButtonEdit : UserControl
    {
        private readonly TextBox textBox = new TextBox { Dock = DockStyle.Fill };
        private readonly Button button = new Button { Dock = DockStyle.Right, Width = 24, Text = "..." };

        public ButtonEdit()
        {
            Properties = new RepositoryItemButtonEdit();
            Controls.Add(textBox);
            Controls.Add(button);
            button.Click += delegate
            {
                ButtonPressedEventHandler click = ButtonClick;
                if (click != null)
                    click(this, new ButtonPressedEventArgs(Properties.Buttons.Count > 0 ? Properties.Buttons[0] : null));
            };
        }

        public RepositoryItemButtonEdit Properties { get; private set; }
        public object StyleController { get; set; }
        public event ButtonPressedEventHandler ButtonClick;
        public override string Text { get { return textBox.Text; } set { textBox.Text = value; } }
    }
}

namespace DevExpress.XtraLayout.Utils
{
    public struct Padding
    {
        public Padding(int left, int right, int top, int bottom) { Left = left; Right = right; Top = top; Bottom = bottom; }
        public int Left, Right, Top, Bottom;
    }
}

namespace DevExpress.XtraLayout
{
    public class BaseLayoutItem : ISupportInitialize
    {
        public BaseLayoutItem() { TextVisible = true; }

        public string Name { get; set; }
        public string Text { get; set; }
        public string CustomizationFormText { get; set; }
        public Point Location { get; set; }
        public Size Size { get; set; }
        public bool TextVisible { get; set; }
        public void BeginInit() { }
        public void EndInit() { }
    }

    public class LayoutControlItem : BaseLayoutItem
    {
        public Control Control { get; set; }
        public Size TextSize { get; set; }
        public int TextToControlDistance { get; set; }
    }

    public class LayoutControlGroup : BaseLayoutItem
    {
        public LayoutControlGroup() { Items = new List<BaseLayoutItem>(); }

        public List<BaseLayoutItem> Items { get; private set; }
        public DefaultBoolean EnableIndentsWithoutBorders { get; set; }
        public bool GroupBordersVisible { get; set; }
        public Utils.Padding Spacing { get; set; }
    }

    /// <summary>Shows the caption of each item of its root group left of the item's control.</summary>
    public class LayoutControl : Panel, ISupportInitialize
    {
        public LayoutControlGroup Root { get; set; }
        public void BeginInit() { }

        public void EndInit()
        {
            foreach (BaseLayoutItem item in Root.Items)
            {
                LayoutControlItem controlItem = item as LayoutControlItem;
                // Only adds a caption label for each visible item, at the item's X plus 12 and its
                // control's Top plus 3. It neither adds, places nor sizes the item controls,
                // unlike DevExpress's LayoutControl, which arranges its items.
                if (controlItem != null && controlItem.TextVisible && controlItem.Control != null)
                    Controls.Add(new Label { Text = controlItem.Text, AutoSize = true, Location = new Point(item.Location.X + 12, controlItem.Control.Top + 3) });
            }
        }
    }
}
