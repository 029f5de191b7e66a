/*
 * Shows a modal edition picker unless a stored selection already exists. The static ShowDialog
 * first tries to load a saved VersionSelection and returns it directly. Otherwise it opens the
 * form, whose constructor creates an empty selection that either card's click handler fills in
 * before it sets DialogResult. OnFormClosing refuses user closes while no result is set, and
 * WndProc steps in only for the minimize command.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using NortaRix;
using VZUtils;

namespace Startup
{
    /// <summary>
    /// Modal picker for the e-commerce or professional edition. Picking one is the only way it
    /// returns OK.
    /// </summary>
    public class FrmSelectVersion : CustomCaptionForm
    {
        /// <summary>
        /// This is the Win32 system-command message. Its WParam carries the SC_ code that WndProc
        /// compares.
        /// </summary>
        private const int WM_SYSCOMMAND = 0x0112;
        public const int SC_MINIMIZE = 61472;
        public const int SC_MAXIMIZE = 61488;

        private IContainer components = null;
        private Label label1;
        private UISeparator uiSeparator1;
        private Panel pEcommerce;
        private Label label3;
        private Label label2;
        private PictureBox pictureBox1;
        private Panel pNormal;
        private Label label4;
        private Label label5;
        private PictureBox pictureBox2;

        /// <summary>
        /// 获取版本选择对象
        /// </summary>
        public NortaRix.VersionSelection VersionSelection { get; private set; }

        /// <summary>
        /// A stored selection skips the dialog and returns OK. A load failure is traced and treated
        /// as no selection.
        /// </summary>
        public static DialogResult ShowDialog(out VersionSelection vs)
        {
            // The out parameter must be assigned on every path. Both returns below overwrite this
            // null.
            vs = null;

            VersionSelection storedSelection = null;
            try
            {
                storedSelection = VersionSelection.LoadVersionSelection();
            }
            catch (Exception ex)
            {

                // Only the message is traced. The exception is swallowed, so the picker is shown
                // instead.
                Trace.WriteLine(ex.Message);
            }

            if (storedSelection != null)
            {
                vs = storedSelection;
                return DialogResult.OK;
            }

            // The form is disposed on leaving this block, after its result and selection have been
            // read.
            using (var frm = new FrmSelectVersion())
            {
                // If the dialog ends without a click, the result is not OK and vs keeps whatever
                // type the new VersionSelection starts with.
                var result = frm.ShowDialog();
                // Never null after the dialog, since the constructor creates it. Only a click sets
                // its type.
                vs = frm.VersionSelection;
                return result;
            }
        }
        /// <summary>
        /// 构造函数
        /// </summary>
        public FrmSelectVersion()
        {
            this.InitializeComponent();

            // This is created before any click can happen, so the handlers can set its type
            // directly.
            this.VersionSelection = new VersionSelection();
        }
        /// <summary>
        /// Wired to the professional card and every control inside it, so a click anywhere on the
        /// card counts. Setting DialogResult ends the modal loop.
        /// </summary>
        private void normal_Click(object sender, EventArgs e)
        { 
            this.VersionSelection.VersionSelectType = VersionSelectType.Normal;
            this.DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// This mirrors normal_Click for the e-commerce card, its picture and both of its labels.
        /// </summary>
        private void ecommerce_Click(object sender, EventArgs e)
        {
            this.VersionSelection.VersionSelectType = VersionSelectType.ECommerce;
            this.DialogResult = DialogResult.OK;
        }

        protected override void WndProc(ref Message m)
        {
            // Every other system command, SC_MAXIMIZE included, passes to the base handler
            // unchanged.
            if (m.Msg == WM_SYSCOMMAND)
            {
                switch (m.WParam.ToInt32())
                {
                    case SC_MINIMIZE:
                        // Minimize keeps the dialog open, since hiding would end it with Cancel; the
                        // message still reaches the base handler.
                        WindowState = FormWindowState.Minimized;
                        break;
                }
            }
            base.WndProc(ref m);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            // The base call runs first, so this overrides any handler's choice. The user cannot
            // close the dialog without picking an edition. Mono reports the close that a pick
            // starts as UserClosing too, so a set DialogResult lets it through.
            if (this.DialogResult == DialogResult.None && (e.CloseReason == CloseReason.UserClosing || e.CloseReason == CloseReason.TaskManagerClosing))
            {
                // Cancelling keeps the form open, so the modal loop in ShowDialog keeps running.
                e.Cancel = true;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out two 280x320 cards side by side and hides the close button, so a card click is
        /// the normal way out.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(FrmSelectVersion));
            this.label1 = new Label();
            this.uiSeparator1 = new UISeparator();
            this.pEcommerce = new Panel();
            this.label3 = new Label();
            this.label2 = new Label();
            this.pictureBox1 = new PictureBox();
            this.pNormal = new Panel();
            this.label4 = new Label();
            this.label5 = new Label();
            this.pictureBox2 = new PictureBox();
            this.pEcommerce.SuspendLayout();
            ((ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.pNormal.SuspendLayout();
            ((ISupportInitialize)(this.pictureBox2)).BeginInit();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new Font("微软雅黑", 14F, FontStyle.Bold);
            this.label1.ForeColor = Color.White;
            this.label1.Location = new Point(264, 46);
            this.label1.Name = "label1";
            this.label1.Size = new Size(202, 26);
            this.label1.TabIndex = 5;
            this.label1.Text = "请选择合适的芯象版本";
            // 
            // uiSeparator1
            // 
            this.uiSeparator1.BackColor = Color.FromArgb(50, 50, 53);
            this.uiSeparator1.Location = new Point(374, 182);
            this.uiSeparator1.Name = "uiSeparator1";
            this.uiSeparator1.Size = new Size(1, 187);
            this.uiSeparator1.TabIndex = 6;
            // 
            // pEcommerce
            // 
            this.pEcommerce.BackColor = Color.FromArgb(44, 44, 46);
            this.pEcommerce.Controls.Add(this.label3);
            this.pEcommerce.Controls.Add(this.label2);
            this.pEcommerce.Controls.Add(this.pictureBox1);
            this.pEcommerce.Cursor = Cursors.Hand;
            this.pEcommerce.Location = new Point(61, 115);
            this.pEcommerce.Name = "pEcommerce";
            this.pEcommerce.Size = new Size(280, 320);
            this.pEcommerce.TabIndex = 8;
            this.pEcommerce.Click += new EventHandler(this.ecommerce_Click);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Cursor = Cursors.Hand;
            this.label3.ForeColor = Color.White;
            this.label3.Location = new Point(58, 242);
            this.label3.Name = "label3";
            this.label3.Size = new Size(164, 34);
            this.label3.TabIndex = 11;
            this.label3.Text = "芯象电商版专为电商直播设计\r\n     适合电商竖屏直播用户";
            this.label3.Click += new EventHandler(this.ecommerce_Click);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Cursor = Cursors.Hand;
            this.label2.Font = new Font("微软雅黑", 14F, FontStyle.Bold);
            this.label2.ForeColor = Color.White;
            this.label2.Location = new Point(106, 201);
            this.label2.Name = "label2";
            this.label2.Size = new Size(69, 26);
            this.label2.TabIndex = 10;
            this.label2.Text = "电商版";
            this.label2.Click += new EventHandler(this.ecommerce_Click);
            // 
            // pictureBox1
            // 
            this.pictureBox1.Cursor = Cursors.Hand;
            this.pictureBox1.Image = Startup.Properties.Resources.ecommerce;
            this.pictureBox1.Location = new Point(80, 59);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new Size(120, 120);
            this.pictureBox1.TabIndex = 0;
            this.pictureBox1.TabStop = false;
            this.pictureBox1.Click += new EventHandler(this.ecommerce_Click);
            // 
            // pNormal
            // 
            this.pNormal.BackColor = Color.FromArgb(44, 44, 46);
            this.pNormal.Controls.Add(this.label4);
            this.pNormal.Controls.Add(this.label5);
            this.pNormal.Controls.Add(this.pictureBox2);
            this.pNormal.Cursor = Cursors.Hand;
            this.pNormal.Location = new Point(404, 115);
            this.pNormal.Name = "pNormal";
            this.pNormal.Size = new Size(280, 320);
            this.pNormal.TabIndex = 12;
            this.pNormal.Click += new EventHandler(this.normal_Click);
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Cursor = Cursors.Hand;
            this.label4.ForeColor = Color.White;
            this.label4.Location = new Point(46, 242);
            this.label4.Name = "label4";
            this.label4.Size = new Size(188, 34);
            this.label4.TabIndex = 11;
            this.label4.Text = "芯象专业版拥有强大专业导播功能\r\n            适合专业导播用户";
            this.label4.Click += new EventHandler(this.normal_Click);
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Cursor = Cursors.Hand;
            this.label5.Font = new Font("微软雅黑", 14F, FontStyle.Bold);
            this.label5.ForeColor = Color.White;
            this.label5.Location = new Point(106, 201);
            this.label5.Name = "label5";
            this.label5.Size = new Size(69, 26);
            this.label5.TabIndex = 10;
            this.label5.Text = "专业版";
            this.label5.Click += new EventHandler(this.normal_Click);
            // 
            // pictureBox2
            // 
            this.pictureBox2.Cursor = Cursors.Hand;
            this.pictureBox2.Image = Startup.Properties.Resources.professional;
            this.pictureBox2.Location = new Point(80, 59);
            this.pictureBox2.Name = "pictureBox2";
            this.pictureBox2.Size = new Size(120, 120);
            this.pictureBox2.TabIndex = 0;
            this.pictureBox2.TabStop = false;
            this.pictureBox2.Click += new EventHandler(this.normal_Click);
            // 
            // FrmSelectVersion
            // 
            this.AutoScaleDimensions = new SizeF(7F, 17F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.FromArgb(30, 30, 31);
            this.BorderColor = Color.FromArgb(89, 90, 93);
            this.CaptionColor = Color.FromArgb(30, 30, 31);
            this.ClientSize = new Size(750, 500);
            this.Controls.Add(this.pNormal);
            this.Controls.Add(this.pEcommerce);
            this.Controls.Add(this.uiSeparator1);
            this.Controls.Add(this.label1);
            this.Font = new Font("微软雅黑", 9F);
            this.ForeColor = Color.FromArgb(30, 30, 31);
            this.Icon = (Icon)resources.GetObject("$this.Icon");
            this.Location = new Point(0, 0);
            this.Margin = new Padding(3, 4, 3, 4);
            this.Name = "FrmSelectVersion";
            this.ShowCloseButton = false;
            this.ShowIcon = false;
            this.Text = "请选择合适的芯象版本";
            this.pEcommerce.ResumeLayout(false);
            this.pEcommerce.PerformLayout();
            ((ISupportInitialize)(this.pictureBox1)).EndInit();
            this.pNormal.ResumeLayout(false);
            this.pNormal.PerformLayout();
            ((ISupportInitialize)(this.pictureBox2)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
