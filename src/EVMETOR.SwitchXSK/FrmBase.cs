using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace EvmeTor.SwitchXSK
{
    /// <summary>
    /// 跨线程写日志的委托
    /// </summary>
    /// <param name="text">日志信息</param>
    /// <param name="isAppend">是否插入到最前</param>
    public delegate void SetLoggerValueCallback(string text, bool isAppend);

    /// <summary>
    /// 窗体基类,右上角的关闭按钮关闭窗体
    /// </summary>
    public class FrmBase : Form
    {
        /// <summary>
        /// Close glyph in the top-right corner. It is protected so derived forms can reach it.
        /// </summary>
        protected PictureBox picCloser;

        public FrmBase()
        {
            picCloser = new PictureBox();
            ((ISupportInitialize)(picCloser)).BeginInit();
            picCloser.Name = "picCloser";
            picCloser.Size = new Size(24, 24);
            // The box is 24 px wide and sits 30 px from the right edge, which leaves a 6 px
            // margin.
            picCloser.Location = new Point(ClientSize.Width - 30, 6);
            picCloser.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            picCloser.Cursor = Cursors.Hand;
            picCloser.Paint += (sender, e) =>
            {
                // The two lines cross inside the 24 px box to draw the X, inset 6 px from its
                // corner.
                e.Graphics.DrawLine(Pens.Gray, 6, 6, 17, 17);
                e.Graphics.DrawLine(Pens.Gray, 17, 6, 6, 17);
            };
            picCloser.Click += (sender, e) => Close();
            Controls.Add(picCloser);
            ((ISupportInitialize)(picCloser)).EndInit();
        }

        /// <summary>
        /// 加载时把关闭按钮移到右上角(Mono 下派生窗体改了 ClientSize 后 Anchor 不会移动它)
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            // This runs before base.OnLoad so that Load handlers already see the final position.
            picCloser.Left = ClientSize.Width - 30;
            base.OnLoad(e);
        }
    }
}
