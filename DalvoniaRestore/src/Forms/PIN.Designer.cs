namespace Dalvonia.Forms
{
    partial class PIN
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Panel pnlMain;
        private System.Windows.Forms.TextBox digit1;
        private System.Windows.Forms.TextBox digit2;
        private System.Windows.Forms.TextBox digit4;
        private System.Windows.Forms.Panel pnlHeader;
        private System.Windows.Forms.Label lblTitle;
        private System.Windows.Forms.TextBox digit3;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.TableLayoutPanel pinContainer;
        private System.Windows.Forms.Label lblInfo;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.pnlMain = new System.Windows.Forms.Panel();
            this.lblInfo = new System.Windows.Forms.Label();
            this.pinContainer = new System.Windows.Forms.TableLayoutPanel();
            this.digit1 = new System.Windows.Forms.TextBox();
            this.digit4 = new System.Windows.Forms.TextBox();
            this.digit3 = new System.Windows.Forms.TextBox();
            this.digit2 = new System.Windows.Forms.TextBox();
            this.pnlHeader = new System.Windows.Forms.Panel();
            this.lblTitle = new System.Windows.Forms.Label();
            this.btnOK = new System.Windows.Forms.Button();
            this.pnlMain.SuspendLayout();
            this.pinContainer.SuspendLayout();
            this.pnlHeader.SuspendLayout();
            this.SuspendLayout();
            // 
            // pnlMain
            // 
            this.pnlMain.BackColor = System.Drawing.Color.White;
            this.pnlMain.Controls.Add(this.lblInfo);
            this.pnlMain.Controls.Add(this.pinContainer);
            this.pnlMain.Controls.Add(this.pnlHeader);
            this.pnlMain.Controls.Add(this.btnOK);
            this.pnlMain.Location = new System.Drawing.Point(0, 0);
            this.pnlMain.Name = "pnlMain";
            this.pnlMain.Size = new System.Drawing.Size(350, 240);
            this.pnlMain.TabIndex = 4;
            // 
            // lblInfo
            // 
            this.lblInfo.AutoSize = true;
            this.lblInfo.Font = new System.Drawing.Font("Arial", 10F);
            this.lblInfo.Location = new System.Drawing.Point(56, 69);
            this.lblInfo.Name = "lblInfo";
            this.lblInfo.Size = new System.Drawing.Size(214, 16);
            this.lblInfo.TabIndex = 66;
            this.lblInfo.Text = "Please enter the client passcode";
            // 
            // pinContainer
            // 
            this.pinContainer.ColumnCount = 4;
            this.pinContainer.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this.pinContainer.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this.pinContainer.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this.pinContainer.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this.pinContainer.Controls.Add(this.digit1, 0, 0);
            this.pinContainer.Controls.Add(this.digit4, 3, 0);
            this.pinContainer.Controls.Add(this.digit3, 2, 0);
            this.pinContainer.Controls.Add(this.digit2, 1, 0);
            this.pinContainer.Location = new System.Drawing.Point(89, 105);
            this.pinContainer.Name = "pinContainer";
            this.pinContainer.RowCount = 1;
            this.pinContainer.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.pinContainer.Size = new System.Drawing.Size(146, 41);
            this.pinContainer.TabIndex = 65;
            // 
            // digit1
            // 
            this.digit1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.digit1.Font = new System.Drawing.Font("Arial", 14F);
            this.digit1.Location = new System.Drawing.Point(3, 3);
            this.digit1.Name = "digit1";
            this.digit1.Size = new System.Drawing.Size(30, 29);
            this.digit1.TabIndex = 65;
            this.digit1.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.digit1.UseSystemPasswordChar = true;
            this.digit1.TextChanged += new System.EventHandler(this.digit1_TextChanged);
            this.digit1.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.digit_KeyPress);
            // 
            // digit4
            // 
            this.digit4.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.digit4.Font = new System.Drawing.Font("Arial", 14F);
            this.digit4.Location = new System.Drawing.Point(111, 3);
            this.digit4.Name = "digit4";
            this.digit4.Size = new System.Drawing.Size(30, 29);
            this.digit4.TabIndex = 66;
            this.digit4.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.digit4.UseSystemPasswordChar = true;
            this.digit4.TextChanged += new System.EventHandler(this.digit4_TextChanged);
            this.digit4.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.digit_KeyPress);
            // 
            // digit3
            // 
            this.digit3.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.digit3.Font = new System.Drawing.Font("Arial", 14F);
            this.digit3.Location = new System.Drawing.Point(75, 3);
            this.digit3.Name = "digit3";
            this.digit3.Size = new System.Drawing.Size(30, 29);
            this.digit3.TabIndex = 67;
            this.digit3.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.digit3.UseSystemPasswordChar = true;
            this.digit3.TextChanged += new System.EventHandler(this.digit3_TextChanged);
            this.digit3.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.digit_KeyPress);
            // 
            // digit2
            // 
            this.digit2.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.digit2.Font = new System.Drawing.Font("Arial", 14F);
            this.digit2.Location = new System.Drawing.Point(39, 3);
            this.digit2.Name = "digit2";
            this.digit2.Size = new System.Drawing.Size(30, 29);
            this.digit2.TabIndex = 68;
            this.digit2.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.digit2.UseSystemPasswordChar = true;
            this.digit2.TextChanged += new System.EventHandler(this.digit2_TextChanged);
            this.digit2.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.digit_KeyPress);
            // 
            // pnlHeader
            // 
            this.pnlHeader.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(51)))), ((int)(((byte)(51)))), ((int)(((byte)(51)))));
            this.pnlHeader.Controls.Add(this.lblTitle);
            this.pnlHeader.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlHeader.Location = new System.Drawing.Point(0, 0);
            this.pnlHeader.Name = "pnlHeader";
            this.pnlHeader.Size = new System.Drawing.Size(350, 54);
            this.pnlHeader.TabIndex = 64;
            // 
            // lblTitle
            // 
            this.lblTitle.AutoSize = true;
            this.lblTitle.Font = new System.Drawing.Font("Arial", 16F);
            this.lblTitle.ForeColor = System.Drawing.Color.White;
            this.lblTitle.Location = new System.Drawing.Point(21, 12);
            this.lblTitle.Name = "lblTitle";
            this.lblTitle.Size = new System.Drawing.Size(66, 25);
            this.lblTitle.TabIndex = 24;
            this.lblTitle.Text = "Dalvonia";
            // 
            // btnOK
            // 
            this.btnOK.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(114)))), ((int)(((byte)(198)))));
            this.btnOK.Cursor = System.Windows.Forms.Cursors.Hand;
            this.btnOK.FlatAppearance.BorderSize = 0;
            this.btnOK.FlatAppearance.MouseDownBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(0)))), ((int)(((byte)(114)))), ((int)(((byte)(198)))));
            this.btnOK.FlatAppearance.MouseOverBackColor = System.Drawing.Color.FromArgb(((int)(((byte)(43)))), ((int)(((byte)(144)))), ((int)(((byte)(219)))));
            this.btnOK.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnOK.Font = new System.Drawing.Font("Arial", 10F);
            this.btnOK.ForeColor = System.Drawing.Color.White;
            this.btnOK.Location = new System.Drawing.Point(98, 185);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(130, 40);
            this.btnOK.TabIndex = 1;
            this.btnOK.Text = "OK";
            this.btnOK.UseVisualStyleBackColor = false;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // PIN
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(601, 388);
            this.Controls.Add(this.pnlMain);
            this.MaximizeBox = false;
            this.Name = "PIN";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "PIN";
            this.Load += new System.EventHandler(this.PIN_Load);
            this.Shown += new System.EventHandler(this.PIN_Shown);
            this.pnlMain.ResumeLayout(false);
            this.pnlMain.PerformLayout();
            this.pinContainer.ResumeLayout(false);
            this.pinContainer.PerformLayout();
            this.pnlHeader.ResumeLayout(false);
            this.pnlHeader.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion
    }
}
