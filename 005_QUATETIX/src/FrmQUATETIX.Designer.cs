namespace QUATETIX
{
    partial class FrmQUATETIX
    {
        /// <summary>
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.panel = new System.Windows.Forms.Panel();
            this.quatetix = new PdfSignControl.PdfSignViewer();
            this.panel.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel
            // 
            this.panel.Controls.Add(this.quatetix);
            this.panel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel.Location = new System.Drawing.Point(0, 0);
            this.panel.Name = "panel";
            this.panel.Size = new System.Drawing.Size(784, 561);
            this.panel.TabIndex = 0;
            // 
            // quatetix
            // 
            this.quatetix.Dock = System.Windows.Forms.DockStyle.Fill;
            this.quatetix.Location = new System.Drawing.Point(0, 0);
            this.quatetix.Name = "quatetix";
            this.quatetix.Size = new System.Drawing.Size(784, 561);
            this.quatetix.TabIndex = 0;
            // 
            // FrmQUATETIX
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(784, 561);
            this.Controls.Add(this.panel);
            this.Name = "FrmQUATETIX";
            this.Text = "FrmQUATETIX";
            this.panel.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        public System.Windows.Forms.Panel panel;
        public PdfSignControl.PdfSignViewer quatetix;
    }
}
