namespace U_TOOL
{
    partial class mainForm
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
        /// 设计器支持所需的方法 - 不要修改
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(mainForm));
            this.serialPort1 = new System.IO.Ports.SerialPort(this.components);
            this.com_port = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.button_start = new System.Windows.Forms.Button();
            this.listBox1 = new System.Windows.Forms.ListBox();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.toolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStripStatusLabel_RetryTimes = new System.Windows.Forms.ToolStripStatusLabel();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.button3 = new System.Windows.Forms.Button();
            this.label3 = new System.Windows.Forms.Label();
            this.textBox_file = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.textBox_Addr = new System.Windows.Forms.TextBox();
            this.panel1 = new System.Windows.Forms.Panel();
            this.cb_isdebug = new System.Windows.Forms.CheckBox();
            this.comboBox_BaudRate_boot = new System.Windows.Forms.ComboBox();
            this.label8 = new System.Windows.Forms.Label();
            this.comboBox_protocal = new System.Windows.Forms.ComboBox();
            this.label5 = new System.Windows.Forms.Label();
            this.textBox_version = new System.Windows.Forms.TextBox();
            this.label7 = new System.Windows.Forms.Label();
            this.comboBox_markingcode = new System.Windows.Forms.ComboBox();
            this.label6 = new System.Windows.Forms.Label();
            this.checkBox_allcheck = new System.Windows.Forms.CheckBox();
            this.button_reset = new System.Windows.Forms.Button();
            this.comboBox_BaudRate = new System.Windows.Forms.ComboBox();
            this.label4 = new System.Windows.Forms.Label();
            this.button2 = new System.Windows.Forms.Button();
            this.progressBar1 = new TextProgressBar();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
            this.statusStrip1.SuspendLayout();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // serialPort1
            // 
            this.serialPort1.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(this.serialPort1_DataReceived);
            // 
            // com_port
            // 
            this.com_port.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.com_port.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.com_port.FormattingEnabled = true;
            this.com_port.Location = new System.Drawing.Point(81, 3);
            this.com_port.Name = "com_port";
            this.com_port.Size = new System.Drawing.Size(156, 20);
            this.com_port.TabIndex = 0;
            this.com_port.MouseDown += new System.Windows.Forms.MouseEventHandler(this.com_Port_MouseDown);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(3, 11);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(65, 12);
            this.label1.TabIndex = 1;
            this.label1.Text = "选择端口：";
            // 
            // button_start
            // 
            this.button_start.Location = new System.Drawing.Point(17, 344);
            this.button_start.Name = "button_start";
            this.button_start.Size = new System.Drawing.Size(220, 35);
            this.button_start.TabIndex = 2;
            this.button_start.Text = "开始升级";
            this.button_start.UseVisualStyleBackColor = true;
            this.button_start.Click += new System.EventHandler(this.button_start_Click);
            // 
            // listBox1
            // 
            this.listBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.listBox1.FormattingEnabled = true;
            this.listBox1.ItemHeight = 12;
            this.listBox1.Location = new System.Drawing.Point(278, 70);
            this.listBox1.Name = "listBox1";
            this.listBox1.Size = new System.Drawing.Size(541, 292);
            this.listBox1.TabIndex = 14;
            this.listBox1.MouseClick += new System.Windows.Forms.MouseEventHandler(this.listBox1_MouseClick);
            this.listBox1.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.listBox1_MouseDoubleClick);
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabel1,
            this.toolStripStatusLabel_RetryTimes});
            this.statusStrip1.Location = new System.Drawing.Point(0, 402);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Size = new System.Drawing.Size(831, 22);
            this.statusStrip1.TabIndex = 16;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // toolStripStatusLabel1
            // 
            this.toolStripStatusLabel1.Name = "toolStripStatusLabel1";
            this.toolStripStatusLabel1.Size = new System.Drawing.Size(71, 17);
            this.toolStripStatusLabel1.Text = "无接收重试:";
            this.toolStripStatusLabel1.Visible = false;
            // 
            // toolStripStatusLabel_RetryTimes
            // 
            this.toolStripStatusLabel_RetryTimes.Name = "toolStripStatusLabel_RetryTimes";
            this.toolStripStatusLabel_RetryTimes.Size = new System.Drawing.Size(15, 17);
            this.toolStripStatusLabel_RetryTimes.Text = "0";
            this.toolStripStatusLabel_RetryTimes.Visible = false;
            // 
            // timer1
            // 
            this.timer1.Enabled = true;
            this.timer1.Interval = 10;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // button3
            // 
            this.button3.Location = new System.Drawing.Point(17, 262);
            this.button3.Name = "button3";
            this.button3.Size = new System.Drawing.Size(220, 35);
            this.button3.TabIndex = 21;
            this.button3.Text = "清除显示";
            this.button3.UseVisualStyleBackColor = true;
            this.button3.Click += new System.EventHandler(this.button3_Click);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.BackColor = System.Drawing.Color.Transparent;
            this.label3.Location = new System.Drawing.Point(274, 28);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(53, 12);
            this.label3.TabIndex = 25;
            this.label3.Text = "选择文件";
            // 
            // textBox_file
            // 
            this.textBox_file.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.textBox_file.Location = new System.Drawing.Point(333, 25);
            this.textBox_file.MaxLength = 32767;
            this.textBox_file.Name = "textBox_file";
            this.textBox_file.Size = new System.Drawing.Size(442, 21);
            this.textBox_file.TabIndex = 27;
            this.textBox_file.MouseClick += new System.Windows.Forms.MouseEventHandler(this.textBox2_MouseClick);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(9, 35);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(71, 12);
            this.label2.TabIndex = 29;
            this.label2.Text = "APP波特率：";
            // 
            // textBox_Addr
            // 
            this.textBox_Addr.Location = new System.Drawing.Point(172, 89);
            this.textBox_Addr.Name = "textBox_Addr";
            this.textBox_Addr.Size = new System.Drawing.Size(65, 21);
            this.textBox_Addr.TabIndex = 30;
            this.textBox_Addr.Text = "0F";
            this.textBox_Addr.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.cb_isdebug);
            this.panel1.Controls.Add(this.comboBox_BaudRate_boot);
            this.panel1.Controls.Add(this.label8);
            this.panel1.Controls.Add(this.comboBox_protocal);
            this.panel1.Controls.Add(this.label5);
            this.panel1.Controls.Add(this.textBox_version);
            this.panel1.Controls.Add(this.label7);
            this.panel1.Controls.Add(this.comboBox_markingcode);
            this.panel1.Controls.Add(this.label6);
            this.panel1.Controls.Add(this.checkBox_allcheck);
            this.panel1.Controls.Add(this.button3);
            this.panel1.Controls.Add(this.button_reset);
            this.panel1.Controls.Add(this.comboBox_BaudRate);
            this.panel1.Controls.Add(this.label4);
            this.panel1.Controls.Add(this.label2);
            this.panel1.Controls.Add(this.textBox_Addr);
            this.panel1.Controls.Add(this.button_start);
            this.panel1.Controls.Add(this.com_port);
            this.panel1.Controls.Add(this.label1);
            this.panel1.Location = new System.Drawing.Point(12, 12);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(256, 388);
            this.panel1.TabIndex = 37;
            // 
            // cb_isdebug
            // 
            this.cb_isdebug.AutoSize = true;
            this.cb_isdebug.Enabled = false;
            this.cb_isdebug.Location = new System.Drawing.Point(17, 200);
            this.cb_isdebug.Name = "cb_isdebug";
            this.cb_isdebug.Size = new System.Drawing.Size(126, 16);
            this.cb_isdebug.TabIndex = 46;
            this.cb_isdebug.Text = "是否显示Debug信息";
            this.cb_isdebug.UseVisualStyleBackColor = true;
            this.cb_isdebug.Visible = false;
            this.cb_isdebug.CheckedChanged += new System.EventHandler(this.cb_isdebug_CheckedChanged);
            // 
            // comboBox_BaudRate_boot
            // 
            this.comboBox_BaudRate_boot.AutoCompleteCustomSource.AddRange(new string[] {
            "9600"});
            this.comboBox_BaudRate_boot.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBox_BaudRate_boot.FormattingEnabled = true;
            this.comboBox_BaudRate_boot.Location = new System.Drawing.Point(172, 58);
            this.comboBox_BaudRate_boot.Name = "comboBox_BaudRate_boot";
            this.comboBox_BaudRate_boot.Size = new System.Drawing.Size(65, 20);
            this.comboBox_BaudRate_boot.TabIndex = 44;
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(9, 61);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(77, 12);
            this.label8.TabIndex = 43;
            this.label8.Text = "BOOT波特率：";
            // 
            // comboBox_protocal
            // 
            this.comboBox_protocal.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBox_protocal.FormattingEnabled = true;
            this.comboBox_protocal.Items.AddRange(new object[] {
            "8603",
            "8802"});
            this.comboBox_protocal.Location = new System.Drawing.Point(172, 185);
            this.comboBox_protocal.Name = "comboBox_protocal";
            this.comboBox_protocal.Size = new System.Drawing.Size(65, 20);
            this.comboBox_protocal.TabIndex = 42;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(15, 185);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(59, 12);
            this.label5.TabIndex = 41;
            this.label5.Text = "IAP协议：";
            // 
            // textBox_version
            // 
            this.textBox_version.Location = new System.Drawing.Point(172, 150);
            this.textBox_version.Name = "textBox_version";
            this.textBox_version.Size = new System.Drawing.Size(65, 21);
            this.textBox_version.TabIndex = 40;
            this.textBox_version.Text = "1";
            this.textBox_version.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(15, 150);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(65, 12);
            this.label7.TabIndex = 39;
            this.label7.Text = "硬件版本：";
            // 
            // comboBox_markingcode
            // 
            this.comboBox_markingcode.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBox_markingcode.FormattingEnabled = true;
            this.comboBox_markingcode.Items.AddRange(new object[] {
            "8603",
            "8802"});
            this.comboBox_markingcode.Location = new System.Drawing.Point(172, 117);
            this.comboBox_markingcode.Name = "comboBox_markingcode";
            this.comboBox_markingcode.Size = new System.Drawing.Size(65, 20);
            this.comboBox_markingcode.TabIndex = 38;
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(9, 117);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(65, 12);
            this.label6.TabIndex = 37;
            this.label6.Text = "方案代码：";
            // 
            // checkBox_allcheck
            // 
            this.checkBox_allcheck.Appearance = System.Windows.Forms.Appearance.Button;
            this.checkBox_allcheck.Location = new System.Drawing.Point(17, 222);
            this.checkBox_allcheck.Name = "checkBox_allcheck";
            this.checkBox_allcheck.Size = new System.Drawing.Size(220, 34);
            this.checkBox_allcheck.TabIndex = 36;
            this.checkBox_allcheck.Text = "全数据校验";
            this.checkBox_allcheck.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.checkBox_allcheck.UseVisualStyleBackColor = true;
            // 
            // button_reset
            // 
            this.button_reset.Location = new System.Drawing.Point(17, 303);
            this.button_reset.Name = "button_reset";
            this.button_reset.Size = new System.Drawing.Size(220, 35);
            this.button_reset.TabIndex = 34;
            this.button_reset.Text = "终止升级";
            this.button_reset.UseVisualStyleBackColor = true;
            this.button_reset.Click += new System.EventHandler(this.button_reset_Click);
            // 
            // comboBox_BaudRate
            // 
            this.comboBox_BaudRate.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBox_BaudRate.FormattingEnabled = true;
            this.comboBox_BaudRate.Location = new System.Drawing.Point(172, 32);
            this.comboBox_BaudRate.Name = "comboBox_BaudRate";
            this.comboBox_BaudRate.Size = new System.Drawing.Size(65, 20);
            this.comboBox_BaudRate.TabIndex = 32;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(9, 89);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(71, 12);
            this.label4.TabIndex = 31;
            this.label4.Text = "地址[HEX]：";
            // 
            // button2
            // 
            this.button2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.button2.Font = new System.Drawing.Font("宋体", 10.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.button2.Image = global::U_TOOL.Properties.Resources.folder;
            this.button2.Location = new System.Drawing.Point(781, 18);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(38, 30);
            this.button2.TabIndex = 38;
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new System.EventHandler(this.button2_Click_1);
            // 
            // progressBar1
            // 
            this.progressBar1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.progressBar1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold);
            this.progressBar1.Location = new System.Drawing.Point(278, 364);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(541, 35);
            this.progressBar1.TabIndex = 39;
            // 
            // mainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Stretch;
            this.ClientSize = new System.Drawing.Size(831, 424);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.textBox_file);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.listBox1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "mainForm";
            this.Text = "IAP升级工具 V2.0.1.155";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
            this.Load += new System.EventHandler(this.Form1_Load);
            this.SizeChanged += new System.EventHandler(this.Form1_SizeChanged);
            this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.Form1_MouseMove);
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.IO.Ports.SerialPort serialPort1;
        private System.Windows.Forms.ComboBox com_port;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Button button_start;
        private System.Windows.Forms.ListBox listBox1;
        private System.Windows.Forms.StatusStrip statusStrip1;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.Button button3;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel1;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.TextBox textBox_file;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox textBox_Addr;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Button button2;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.ComboBox comboBox_BaudRate;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Button button_reset;
        private System.Windows.Forms.CheckBox checkBox_allcheck;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.ComboBox comboBox_markingcode;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.TextBox textBox_version;
        private System.Windows.Forms.ToolTip toolTip1;
        private System.Windows.Forms.ToolStripStatusLabel toolStripStatusLabel_RetryTimes;
        private System.Windows.Forms.ComboBox comboBox_protocal;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.ComboBox comboBox_BaudRate_boot;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.CheckBox cb_isdebug;
        private System.ComponentModel.BackgroundWorker backgroundWorker1;

        private class TextProgressBar : System.Windows.Forms.ProgressBar
        {
            public TextProgressBar() : base()
            {
                // 设置绘制样式
                this.SetStyle(System.Windows.Forms.ControlStyles.UserPaint | System.Windows.Forms.ControlStyles.AllPaintingInWmPaint, true);
            }
            
            protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
            {
                System.Drawing.Rectangle rec = this.ClientRectangle;
                System.Drawing.Graphics g = e.Graphics;
                
                // 绘制进度条背景
                System.Windows.Forms.ProgressBarRenderer.DrawHorizontalBar(g, rec);
                rec.Inflate(-3, -3);
                
                // 绘制进度
                if (Value > 0)
                {
                    System.Drawing.Rectangle rect = new System.Drawing.Rectangle(rec.X, rec.Y, 
                        (int)System.Math.Round(((float)Value / Maximum) * rec.Width), rec.Height);
                    System.Windows.Forms.ProgressBarRenderer.DrawHorizontalChunks(g, rect);
                }
                
                // 计算百分比文本
                int percent = (int)(((double)Value / Maximum) * 100);
                string text = percent.ToString() + "%";
                
                // 使用系统字体测量文本大小
                System.Drawing.SizeF textSize = g.MeasureString(text, this.Font);
                System.Drawing.Point textLocation = new System.Drawing.Point(
                    (this.Width - (int)textSize.Width) / 2,
                    (this.Height - (int)textSize.Height) / 2);
                
                // 绘制文本阴影
                using (System.Drawing.SolidBrush shadowBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(80, System.Drawing.Color.Black)))
                {
                    g.DrawString(text, this.Font, shadowBrush, 
                        new System.Drawing.Point(textLocation.X + 1, textLocation.Y + 1));
                }
                
                // 绘制文本（使用白色，确保在所有背景上可见）
                using (System.Drawing.SolidBrush textBrush = new System.Drawing.SolidBrush(System.Drawing.Color.White))
                {
                    g.DrawString(text, this.Font, textBrush, textLocation);
                }
            }
        }

        private void UpdateProgress(int value)
        {
            if (progressBar1.InvokeRequired)
            {
                progressBar1.Invoke(new System.Action<int>(UpdateProgress), new object[] { value });
                return;
            }
            
            progressBar1.Value = value;
        }
    }
}
