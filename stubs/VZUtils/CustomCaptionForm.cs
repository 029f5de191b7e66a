// Stand-in for the maker's utility library VZUtils, which can't be had: the caption form and
// the separator line that the launcher's dialog uses.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace VZUtils
{
    /// <summary>
    /// A borderless form that paints its own caption bar with the form's Text, a one-pixel border
    /// and, when ShowCloseButton is set, a close button at the caption's right.
    /// </summary>
    public class CustomCaptionForm : Form
    {
        private const int CaptionHeight = 30;
        private Color borderColor = Color.Gray;
        private Color captionColor = Color.DimGray;
        private bool showCloseButton = true;

        public CustomCaptionForm()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            DoubleBuffered = true;
        }

        public Color BorderColor
        {
            get { return borderColor; }
            set { borderColor = value; Invalidate(); }
        }

        public Color CaptionColor
        {
            get { return captionColor; }
            set { captionColor = value; Invalidate(); }
        }

        public bool ShowCloseButton
        {
            get { return showCloseButton; }
            set { showCloseButton = value; Invalidate(); }
        }

        private Rectangle CloseButtonBounds
        {
            get { return new Rectangle(ClientSize.Width - CaptionHeight, 0, CaptionHeight, CaptionHeight); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            using (var caption = new SolidBrush(CaptionColor))
            {
                e.Graphics.FillRectangle(caption, 0, 0, ClientSize.Width, CaptionHeight);
            }
            TextRenderer.DrawText(e.Graphics, Text, Font, new Rectangle(8, 0, ClientSize.Width - 16, CaptionHeight), Color.White, TextFormatFlags.VerticalCenter | TextFormatFlags.Left);
            if (ShowCloseButton)
            {
                TextRenderer.DrawText(e.Graphics, "×", Font, CloseButtonBounds, Color.White, TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
            }
            using (var border = new Pen(BorderColor))
            {
                e.Graphics.DrawRectangle(border, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
            }
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (ShowCloseButton && CloseButtonBounds.Contains(e.Location))
            {
                Close();
            }
        }
    }

    /// <summary>
    /// A plain separator line in its BackColor.
    /// </summary>
    public class UISeparator : Control
    {
    }
}
