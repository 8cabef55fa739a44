#pragma warning disable 1591

namespace WindowsUI
{
    partial class InstallControl
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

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

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle3 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle4 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle5 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle6 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle7 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle8 = new System.Windows.Forms.DataGridViewCellStyle();
            System.Windows.Forms.DataGridViewCellStyle dataGridViewCellStyle9 = new System.Windows.Forms.DataGridViewCellStyle();
            this.btnInstall = new System.Windows.Forms.Button();
            this.lblDescription = new System.Windows.Forms.Label();
            this.searchField = new System.Windows.Forms.TextBox();
            this.printerToolTip = new System.Windows.Forms.ToolTip(this.components);
            this.picHelp = new System.Windows.Forms.PictureBox();
            this.prbStatus = new System.Windows.Forms.ProgressBar();
            this.panelNoPrinters = new System.Windows.Forms.Panel();
            this.tbContactAdmin = new System.Windows.Forms.Label();
            this.tbSetupNotComplete = new System.Windows.Forms.Label();
            this.picSpinner = new System.Windows.Forms.PictureBox();
            this.panelPrinters = new System.Windows.Forms.Panel();
            this.dgPrinters = new System.Windows.Forms.DataGridView();
            this.chkBox = new System.Windows.Forms.DataGridViewImageColumn();
            this.signId = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.active = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.printer = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.listIndex = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.panelSearch = new System.Windows.Forms.Panel();
            this.picSearch = new System.Windows.Forms.PictureBox();
            this.pbxLogo = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.picHelp)).BeginInit();
            this.panelNoPrinters.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picSpinner)).BeginInit();
            this.panelPrinters.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dgPrinters)).BeginInit();
            this.panelSearch.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picSearch)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbxLogo)).BeginInit();
            this.SuspendLayout();
            // 
            // btnInstall
            // 
            this.btnInstall.Enabled = false;
            this.btnInstall.Location = new System.Drawing.Point(239, 452);
            this.btnInstall.Margin = new System.Windows.Forms.Padding(0);
            this.btnInstall.Name = "btnInstall";
            this.btnInstall.Size = new System.Drawing.Size(79, 23);
            this.btnInstall.TabIndex = 3;
            this.btnInstall.Text = "Hinzufugen";
            this.btnInstall.UseVisualStyleBackColor = true;
            this.btnInstall.Click += new System.EventHandler(this.btnInstall_Click);
            // 
            // lblDescription
            // 
            this.lblDescription.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.lblDescription.Location = new System.Drawing.Point(0, 7);
            this.lblDescription.Margin = new System.Windows.Forms.Padding(0, 0, 0, 10);
            this.lblDescription.MaximumSize = new System.Drawing.Size(290, 52);
            this.lblDescription.Name = "lblDescription";
            this.lblDescription.Size = new System.Drawing.Size(290, 47);
            this.lblDescription.TabIndex = 0;
            this.lblDescription.Text = "Select printers to add";
            // 
            // searchField
            // 
            this.searchField.Anchor = System.Windows.Forms.AnchorStyles.None;
            this.searchField.BackColor = System.Drawing.Color.White;
            this.searchField.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.searchField.Location = new System.Drawing.Point(38, 2);
            this.searchField.Name = "searchField";
            this.searchField.Size = new System.Drawing.Size(255, 13);
            this.searchField.TabIndex = 2;
            this.searchField.Text = "Search by printer ID";
            this.searchField.TextChanged += new System.EventHandler(this.searchField_TextChanged);
            this.searchField.Enter += new System.EventHandler(this.searchField_Enter);
            this.searchField.Leave += new System.EventHandler(this.searchField_Leave);
            // 
            // printerToolTip
            // 
            this.printerToolTip.ShowAlways = true;
            // 
            // picHelp
            // 
            this.picHelp.Image = global::WindowsUI.Properties.Resources.m_help_20_20;
            this.picHelp.Location = new System.Drawing.Point(26, 452);
            this.picHelp.Name = "picHelp";
            this.picHelp.Size = new System.Drawing.Size(21, 21);
            this.picHelp.TabIndex = 0;
            this.picHelp.TabStop = false;
            this.printerToolTip.SetToolTip(this.picHelp, "ToolTip\r\n");
            this.picHelp.Click += new System.EventHandler(this.picHelp_Click);
            // 
            // prbStatus
            // 
            this.prbStatus.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.prbStatus.Location = new System.Drawing.Point(19, 436);
            this.prbStatus.Margin = new System.Windows.Forms.Padding(0, 8, 0, 0);
            this.prbStatus.Name = "prbStatus";
            this.prbStatus.Size = new System.Drawing.Size(297, 10);
            this.prbStatus.TabIndex = 0;
            // 
            // panelNoPrinters
            // 
            this.panelNoPrinters.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panelNoPrinters.Controls.Add(this.tbContactAdmin);
            this.panelNoPrinters.Controls.Add(this.tbSetupNotComplete);
            this.panelNoPrinters.Controls.Add(this.picSpinner);
            this.panelNoPrinters.Location = new System.Drawing.Point(19, 106);
            this.panelNoPrinters.Name = "panelNoPrinters";
            this.panelNoPrinters.Size = new System.Drawing.Size(297, 316);
            this.panelNoPrinters.TabIndex = 0;
            // 
            // tbContactAdmin
            // 
            this.tbContactAdmin.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbContactAdmin.Location = new System.Drawing.Point(46, 112);
            this.tbContactAdmin.Name = "tbContactAdmin";
            this.tbContactAdmin.Size = new System.Drawing.Size(190, 16);
            this.tbContactAdmin.TabIndex = 0;
            this.tbContactAdmin.Text = "Contact system administrator";
            this.tbContactAdmin.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // tbSetupNotComplete
            // 
            this.tbSetupNotComplete.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbSetupNotComplete.Location = new System.Drawing.Point(46, 86);
            this.tbSetupNotComplete.Name = "tbSetupNotComplete";
            this.tbSetupNotComplete.Size = new System.Drawing.Size(190, 13);
            this.tbSetupNotComplete.TabIndex = 0;
            this.tbSetupNotComplete.Text = "Setup Not Complete";
            this.tbSetupNotComplete.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // picSpinner
            // 
            this.picSpinner.Image = global::WindowsUI.Properties.Resources.loader;
            this.picSpinner.Location = new System.Drawing.Point(123, 24);
            this.picSpinner.Name = "picSpinner";
            this.picSpinner.Size = new System.Drawing.Size(35, 40);
            this.picSpinner.TabIndex = 0;
            this.picSpinner.TabStop = false;
            // 
            // panelPrinters
            // 
            this.panelPrinters.Controls.Add(this.dgPrinters);
            this.panelPrinters.Controls.Add(this.lblDescription);
            this.panelPrinters.Controls.Add(this.panelSearch);
            this.panelPrinters.Location = new System.Drawing.Point(19, 106);
            this.panelPrinters.Name = "panelPrinters";
            this.panelPrinters.Size = new System.Drawing.Size(297, 322);
            this.panelPrinters.TabIndex = 0;
            // 
            // dgPrinters
            // 
            this.dgPrinters.AllowUserToAddRows = false;
            this.dgPrinters.AllowUserToDeleteRows = false;
            this.dgPrinters.AllowUserToResizeColumns = false;
            this.dgPrinters.AllowUserToResizeRows = false;
            dataGridViewCellStyle3.Alignment = System.Windows.Forms.DataGridViewContentAlignment.TopLeft;
            dataGridViewCellStyle3.BackColor = System.Drawing.Color.Transparent;
            dataGridViewCellStyle3.SelectionBackColor = System.Drawing.Color.Transparent;
            dataGridViewCellStyle3.SelectionForeColor = System.Drawing.SystemColors.ControlText;
            this.dgPrinters.AlternatingRowsDefaultCellStyle = dataGridViewCellStyle3;
            this.dgPrinters.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this.dgPrinters.BackgroundColor = System.Drawing.SystemColors.Window;
            this.dgPrinters.CellBorderStyle = System.Windows.Forms.DataGridViewCellBorderStyle.None;
            this.dgPrinters.ClipboardCopyMode = System.Windows.Forms.DataGridViewClipboardCopyMode.EnableWithoutHeaderText;
            this.dgPrinters.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dgPrinters.ColumnHeadersVisible = false;
            this.dgPrinters.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.chkBox,
            this.signId,
            this.active,
            this.printer,
            this.listIndex});
            dataGridViewCellStyle4.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle4.BackColor = System.Drawing.Color.Transparent;
            dataGridViewCellStyle4.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle4.ForeColor = System.Drawing.SystemColors.ControlText;
            dataGridViewCellStyle4.SelectionBackColor = System.Drawing.Color.Transparent;
            dataGridViewCellStyle4.SelectionForeColor = System.Drawing.SystemColors.ControlText;
            dataGridViewCellStyle4.WrapMode = System.Windows.Forms.DataGridViewTriState.False;
            this.dgPrinters.DefaultCellStyle = dataGridViewCellStyle4;
            this.dgPrinters.EditMode = System.Windows.Forms.DataGridViewEditMode.EditProgrammatically;
            this.dgPrinters.Location = new System.Drawing.Point(0, 98);
            this.dgPrinters.Margin = new System.Windows.Forms.Padding(3, 3, 0, 3);
            this.dgPrinters.MultiSelect = false;
            this.dgPrinters.Name = "dgPrinters";
            this.dgPrinters.ReadOnly = true;
            this.dgPrinters.RowHeadersVisible = false;
            this.dgPrinters.RowHeadersWidth = 35;
            dataGridViewCellStyle5.Alignment = System.Windows.Forms.DataGridViewContentAlignment.BottomLeft;
            dataGridViewCellStyle5.BackColor = System.Drawing.Color.Transparent;
            dataGridViewCellStyle5.SelectionBackColor = System.Drawing.Color.Transparent;
            this.dgPrinters.RowsDefaultCellStyle = dataGridViewCellStyle5;
            this.dgPrinters.RowTemplate.DefaultCellStyle.BackColor = System.Drawing.Color.Transparent;
            this.dgPrinters.RowTemplate.DefaultCellStyle.SelectionBackColor = System.Drawing.Color.Transparent;
            this.dgPrinters.RowTemplate.Height = 18;
            this.dgPrinters.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.dgPrinters.ShowCellErrors = false;
            this.dgPrinters.ShowEditingIcon = false;
            this.dgPrinters.Size = new System.Drawing.Size(297, 224);
            this.dgPrinters.TabIndex = 1;
            this.dgPrinters.CellContentClick += new System.Windows.Forms.DataGridViewCellEventHandler(this.dgPrinters_CellContentClick);
            this.dgPrinters.CellStateChanged += new System.Windows.Forms.DataGridViewCellStateChangedEventHandler(this.dgPrinters_CellStateChanged);
            this.dgPrinters.KeyDown += new System.Windows.Forms.KeyEventHandler(this.dgPrinters_KeyDown);
            // 
            // chkBox
            // 
            this.chkBox.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
            dataGridViewCellStyle6.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter;
            dataGridViewCellStyle6.BackColor = System.Drawing.Color.Transparent;
            dataGridViewCellStyle6.NullValue = null;
            dataGridViewCellStyle6.SelectionBackColor = System.Drawing.Color.Transparent;
            dataGridViewCellStyle6.SelectionForeColor = System.Drawing.Color.Black;
            this.chkBox.DefaultCellStyle = dataGridViewCellStyle6;
            this.chkBox.FillWeight = 9.412619F;
            this.chkBox.HeaderText = "";
            this.chkBox.Name = "chkBox";
            this.chkBox.ReadOnly = true;
            this.chkBox.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.chkBox.Width = 19;
            // 
            // signId
            // 
            this.signId.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
            dataGridViewCellStyle7.BackColor = System.Drawing.Color.Transparent;
            dataGridViewCellStyle7.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            dataGridViewCellStyle7.SelectionBackColor = System.Drawing.Color.Transparent;
            dataGridViewCellStyle7.SelectionForeColor = System.Drawing.SystemColors.ControlText;
            this.signId.DefaultCellStyle = dataGridViewCellStyle7;
            this.signId.FillWeight = 15.06019F;
            this.signId.HeaderText = "signId";
            this.signId.Name = "signId";
            this.signId.ReadOnly = true;
            this.signId.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.signId.Width = 40;
            // 
            // active
            // 
            this.active.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
            dataGridViewCellStyle8.Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleLeft;
            dataGridViewCellStyle8.BackColor = System.Drawing.Color.Transparent;
            dataGridViewCellStyle8.SelectionBackColor = System.Drawing.Color.Transparent;
            dataGridViewCellStyle8.SelectionForeColor = System.Drawing.Color.White;
            this.active.DefaultCellStyle = dataGridViewCellStyle8;
            this.active.FillWeight = 13.40102F;
            this.active.HeaderText = "active";
            this.active.Name = "active";
            this.active.ReadOnly = true;
            this.active.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.active.Width = 16;
            // 
            // printer
            // 
            this.printer.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None;
            dataGridViewCellStyle9.BackColor = System.Drawing.Color.Transparent;
            dataGridViewCellStyle9.SelectionBackColor = System.Drawing.Color.Transparent;
            this.printer.DefaultCellStyle = dataGridViewCellStyle9;
            this.printer.FillWeight = 94.12618F;
            this.printer.HeaderText = "Printer Text";
            this.printer.Name = "printer";
            this.printer.ReadOnly = true;
            this.printer.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.printer.Width = 220;
            // 
            // listIndex
            // 
            this.listIndex.FillWeight = 1F;
            this.listIndex.HeaderText = "index";
            this.listIndex.Name = "listIndex";
            this.listIndex.ReadOnly = true;
            this.listIndex.Resizable = System.Windows.Forms.DataGridViewTriState.False;
            this.listIndex.Visible = false;
            // 
            // panelSearch
            // 
            this.panelSearch.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panelSearch.Controls.Add(this.picSearch);
            this.panelSearch.Controls.Add(this.searchField);
            this.panelSearch.Location = new System.Drawing.Point(0, 57);
            this.panelSearch.Name = "panelSearch";
            this.panelSearch.Size = new System.Drawing.Size(297, 20);
            this.panelSearch.TabIndex = 0;
            // 
            // picSearch
            // 
            this.picSearch.Image = global::WindowsUI.Properties.Resources.m_search_20_20;
            this.picSearch.Location = new System.Drawing.Point(4, 0);
            this.picSearch.Name = "picSearch";
            this.picSearch.Size = new System.Drawing.Size(21, 21);
            this.picSearch.TabIndex = 8;
            this.picSearch.TabStop = false;
            this.picSearch.Click += new System.EventHandler(this.picSearch_Click);
            // 
            // pbxLogo
            // 
            this.pbxLogo.BackColor = System.Drawing.Color.Transparent;
            this.pbxLogo.BackgroundImage = global::WindowsUI.Properties.Resources.logo;
            this.pbxLogo.BackgroundImageLayout = System.Windows.Forms.ImageLayout.Center;
            this.pbxLogo.Location = new System.Drawing.Point(18, 12);
            this.pbxLogo.Name = "pbxLogo";
            this.pbxLogo.Size = new System.Drawing.Size(300, 88);
            this.pbxLogo.TabIndex = 0;
            this.pbxLogo.TabStop = false;
            // 
            // InstallControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.Controls.Add(this.picHelp);
            this.Controls.Add(this.prbStatus);
            this.Controls.Add(this.btnInstall);
            this.Controls.Add(this.pbxLogo);
            this.Controls.Add(this.panelPrinters);
            this.Controls.Add(this.panelNoPrinters);
            this.Name = "InstallControl";
            this.Size = new System.Drawing.Size(330, 484);
            ((System.ComponentModel.ISupportInitialize)(this.picHelp)).EndInit();
            this.panelNoPrinters.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.picSpinner)).EndInit();
            this.panelPrinters.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.dgPrinters)).EndInit();
            this.panelSearch.ResumeLayout(false);
            this.panelSearch.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.picSearch)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.pbxLogo)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        public System.Windows.Forms.PictureBox pbxLogo;
        public System.Windows.Forms.Button btnInstall;
        public System.Windows.Forms.Label lblDescription;
        public System.Windows.Forms.TextBox searchField;
        public System.Windows.Forms.ToolTip printerToolTip;
        public System.Windows.Forms.ProgressBar prbStatus;
        private System.Windows.Forms.PictureBox picSearch;
        public System.Windows.Forms.PictureBox picHelp;
    	public System.Windows.Forms.Panel panelNoPrinters;
        public System.Windows.Forms.PictureBox picSpinner;
        public System.Windows.Forms.Label tbContactAdmin;
        public System.Windows.Forms.Label tbSetupNotComplete;
	    private System.Windows.Forms.Panel panelPrinters;
        private System.Windows.Forms.Panel panelSearch;
        private System.Windows.Forms.DataGridView dgPrinters;
        private System.Windows.Forms.DataGridViewImageColumn chkBox;
        private System.Windows.Forms.DataGridViewTextBoxColumn signId;
        private System.Windows.Forms.DataGridViewTextBoxColumn active;
        private System.Windows.Forms.DataGridViewTextBoxColumn printer;
        private System.Windows.Forms.DataGridViewTextBoxColumn listIndex;
    }
}

#pragma warning restore 1591
