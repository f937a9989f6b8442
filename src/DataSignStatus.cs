/*
 * Shows sixteen device status flags as check boxes, plus a version string, taken from a printer
 * object's STATUS and VERSION commands. A caller fills Status, Version, Socket and sPrinter before
 * showing the form. On load, Set_Status copies the preset list into the boxes, and Refresh repeats
 * both commands through sPrinter with the stored socket. Status entries are matched by position,
 * so the order of the list fixes which box each flag checks. Command failures are kept in
 * ErrorInfo and shown in a message box.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Data;
using System.Drawing.Text;
using System.Collections.Generic;

namespace lorbelio
{
    internal class DataSignStatus : bgForm
    {
        //Formuläre werden von "bgForm" geerbt 

        #region initial
        #region FormUmgebung

        protected override void Dispose(bool disposing)
        {
            // components is never assigned in this class, so this branch does nothing and disposal
            // of the child controls is left to base.Dispose.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.Windows.Forms.Panel panel1;
        /// <summary>
        /// Status_1 through Status_16 mirror positions 0 to 15 of a status list, as mapped in
        /// Set_Status.
        /// </summary>
        private System.Windows.Forms.CheckBox Status_8;
        private System.Windows.Forms.CheckBox Status_7;
        private System.Windows.Forms.CheckBox Status_6;
        private System.Windows.Forms.CheckBox Status_5;
        private System.Windows.Forms.CheckBox Status_4;
        private System.Windows.Forms.CheckBox Status_3;
        private System.Windows.Forms.CheckBox Status_2;
        private System.Windows.Forms.CheckBox Status_1;
        private System.Windows.Forms.Button RefreshButton;
        private System.Windows.Forms.Button ExitButton;
        private System.Windows.Forms.CheckBox Status_16;
        private System.Windows.Forms.CheckBox Status_15;
        private System.Windows.Forms.CheckBox Status_14;
        private System.Windows.Forms.CheckBox Status_13;
        private System.Windows.Forms.CheckBox Status_12;
        private System.Windows.Forms.CheckBox Status_11;
        private System.Windows.Forms.CheckBox Status_10;
        private System.Windows.Forms.CheckBox Status_9;
        private System.Windows.Forms.Label VersionLabel;

        private void InitializeComponent()
        {
            panel1 = new System.Windows.Forms.Panel();
            VersionLabel = new System.Windows.Forms.Label();
            Status_16 = new System.Windows.Forms.CheckBox();
            Status_15 = new System.Windows.Forms.CheckBox();
            Status_14 = new System.Windows.Forms.CheckBox();
            Status_13 = new System.Windows.Forms.CheckBox();
            Status_12 = new System.Windows.Forms.CheckBox();
            Status_11 = new System.Windows.Forms.CheckBox();
            Status_10 = new System.Windows.Forms.CheckBox();
            Status_9 = new System.Windows.Forms.CheckBox();
            Status_8 = new System.Windows.Forms.CheckBox();
            Status_7 = new System.Windows.Forms.CheckBox();
            Status_6 = new System.Windows.Forms.CheckBox();
            Status_5 = new System.Windows.Forms.CheckBox();
            Status_4 = new System.Windows.Forms.CheckBox();
            Status_3 = new System.Windows.Forms.CheckBox();
            Status_2 = new System.Windows.Forms.CheckBox();
            Status_1 = new System.Windows.Forms.CheckBox();
            RefreshButton = new System.Windows.Forms.Button();
            ExitButton = new System.Windows.Forms.Button();
            panel1.SuspendLayout();
            SuspendLayout();
            // 
            // panel1
            // 
            panel1.BorderStyle = BorderStyle.FixedSingle;
            panel1.Controls.Add(VersionLabel);
            panel1.Controls.Add(Status_16);
            panel1.Controls.Add(Status_15);
            panel1.Controls.Add(Status_14);
            panel1.Controls.Add(Status_13);
            panel1.Controls.Add(Status_12);
            panel1.Controls.Add(Status_11);
            panel1.Controls.Add(Status_10);
            panel1.Controls.Add(Status_9);
            panel1.Controls.Add(Status_8);
            panel1.Controls.Add(Status_7);
            panel1.Controls.Add(Status_6);
            panel1.Controls.Add(Status_5);
            panel1.Controls.Add(Status_4);
            panel1.Controls.Add(Status_3);
            panel1.Controls.Add(Status_2);
            panel1.Controls.Add(Status_1);
            panel1.Location = new System.Drawing.Point(13, 13);
            panel1.Name = "panel1";
            panel1.Size = new System.Drawing.Size(645, 354);
            panel1.TabIndex = 0;
            // 
            // VersionLabel
            // 
            VersionLabel.AutoSize = true;
            VersionLabel.FlatStyle = FlatStyle.Popup;
            VersionLabel.Font = new System.Drawing.Font("宋体", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            VersionLabel.ForeColor = System.Drawing.Color.Blue;
            VersionLabel.Location = new System.Drawing.Point(19, 329);
            VersionLabel.Name = "VersionLabel";
            VersionLabel.Size = new System.Drawing.Size(47, 12);
            VersionLabel.TabIndex = 16;
            VersionLabel.Tag = "100";
            VersionLabel.Text = "label1";
            // 
            // Status_16
            // 
            Status_16.AutoSize = true;
            Status_16.Location = new System.Drawing.Point(364, 302);
            Status_16.Name = "Status_16";
            Status_16.Size = new System.Drawing.Size(192, 16);
            Status_16.TabIndex = 15;
            Status_16.Text = "The fiscal file is now full.";
            Status_16.UseVisualStyleBackColor = true;
            // 
            // Status_15
            // 
            Status_15.AutoSize = true;
            Status_15.Location = new System.Drawing.Point(364, 261);
            Status_15.Name = "Status_15";
            Status_15.Size = new System.Drawing.Size(270, 16);
            Status_15.TabIndex = 14;
            Status_15.Text = "Reached the maximum number  of signatures";
            Status_15.UseVisualStyleBackColor = true;
            // 
            // Status_14
            // 
            Status_14.AutoSize = true;
            Status_14.Location = new System.Drawing.Point(364, 220);
            Status_14.Name = "Status_14";
            Status_14.Size = new System.Drawing.Size(168, 16);
            Status_14.TabIndex = 13;
            Status_14.Text = "Fiscal warning indicator";
            Status_14.UseVisualStyleBackColor = true;
            // 
            // Status_13
            // 
            Status_13.AutoSize = true;
            Status_13.Location = new System.Drawing.Point(364, 179);
            Status_13.Name = "Status_13";
            Status_13.Size = new System.Drawing.Size(156, 16);
            Status_13.TabIndex = 12;
            Status_13.Text = "(Reserved,set to zero)";
            Status_13.UseVisualStyleBackColor = true;
            // 
            // Status_12
            // 
            Status_12.AutoSize = true;
            Status_12.Location = new System.Drawing.Point(364, 138);
            Status_12.Name = "Status_12";
            Status_12.Size = new System.Drawing.Size(138, 16);
            Status_12.TabIndex = 11;
            Status_12.Text = "Recover In Progress";
            Status_12.UseVisualStyleBackColor = true;
            // 
            // Status_11
            // 
            Status_11.AutoSize = true;
            Status_11.Location = new System.Drawing.Point(364, 97);
            Status_11.Name = "Status_11";
            Status_11.Size = new System.Drawing.Size(150, 16);
            Status_11.TabIndex = 10;
            Status_11.Text = "Signature In Progress";
            Status_11.UseVisualStyleBackColor = true;
            // 
            // Status_10
            // 
            Status_10.AutoSize = true;
            Status_10.Location = new System.Drawing.Point(364, 56);
            Status_10.Name = "Status_10";
            Status_10.Size = new System.Drawing.Size(156, 16);
            Status_10.TabIndex = 9;
            Status_10.Text = "Open day in the device";
            Status_10.UseVisualStyleBackColor = true;
            // 
            // Status_9
            // 
            Status_9.AutoSize = true;
            Status_9.Location = new System.Drawing.Point(364, 15);
            Status_9.Name = "Status_9";
            Status_9.Size = new System.Drawing.Size(156, 16);
            Status_9.TabIndex = 8;
            Status_9.Text = "(Reserved,set to zero)";
            Status_9.UseVisualStyleBackColor = true;
            // 
            // Status_8
            // 
            Status_8.AutoSize = true;
            Status_8.Location = new System.Drawing.Point(19, 302);
            Status_8.Name = "Status_8";
            Status_8.Size = new System.Drawing.Size(96, 16);
            Status_8.TabIndex = 7;
            Status_8.Text = "Battery Good";
            Status_8.UseVisualStyleBackColor = true;
            // 
            // Status_7
            // 
            Status_7.AutoSize = true;
            Status_7.Location = new System.Drawing.Point(19, 261);
            Status_7.Name = "Status_7";
            Status_7.Size = new System.Drawing.Size(132, 16);
            Status_7.TabIndex = 6;
            Status_7.Text = "Fiscal unit online";
            Status_7.UseVisualStyleBackColor = true;
            // 
            // Status_6
            // 
            Status_6.AutoSize = true;
            Status_6.Location = new System.Drawing.Point(19, 220);
            Status_6.Name = "Status_6";
            Status_6.Size = new System.Drawing.Size(180, 16);
            Status_6.TabIndex = 5;
            Status_6.Text = "User operation in progress";
            Status_6.UseVisualStyleBackColor = true;
            // 
            // Status_5
            // 
            Status_5.AutoSize = true;
            Status_5.Location = new System.Drawing.Point(19, 179);
            Status_5.Name = "Status_5";
            Status_5.Size = new System.Drawing.Size(108, 16);
            Status_5.TabIndex = 4;
            Status_5.Text = "Printer online";
            Status_5.UseVisualStyleBackColor = true;
            // 
            // Status_4
            // 
            Status_4.AutoSize = true;
            Status_4.Location = new System.Drawing.Point(19, 138);
            Status_4.Name = "Status_4";
            Status_4.Size = new System.Drawing.Size(150, 16);
            Status_4.TabIndex = 3;
            Status_4.Text = "CMOS reset indication";
            Status_4.UseVisualStyleBackColor = true;
            // 
            // Status_3
            // 
            Status_3.AutoSize = true;
            Status_3.Location = new System.Drawing.Point(19, 97);
            Status_3.Name = "Status_3";
            Status_3.Size = new System.Drawing.Size(126, 16);
            Status_3.TabIndex = 2;
            Status_3.Text = "Printer Paper End";
            Status_3.UseVisualStyleBackColor = true;
            // 
            // Status_2
            // 
            Status_2.AutoSize = true;
            Status_2.Location = new System.Drawing.Point(19, 56);
            Status_2.Name = "Status_2";
            Status_2.Size = new System.Drawing.Size(90, 16);
            Status_2.TabIndex = 1;
            Status_2.Text = "Fatal error";
            Status_2.UseVisualStyleBackColor = true;
            // 
            // Status_1
            // 
            Status_1.AutoSize = true;
            Status_1.Location = new System.Drawing.Point(19, 15);
            Status_1.Name = "Status_1";
            Status_1.Size = new System.Drawing.Size(90, 16);
            Status_1.TabIndex = 0;
            Status_1.Text = "Device busy";
            Status_1.UseVisualStyleBackColor = true;
            // 
            // RefreshButton
            // 
            RefreshButton.Location = new System.Drawing.Point(139, 373);
            RefreshButton.Name = "RefreshButton";
            RefreshButton.Size = new System.Drawing.Size(133, 41);
            RefreshButton.TabIndex = 1;
            RefreshButton.Text = "Refresh";
            RefreshButton.UseVisualStyleBackColor = true;
            RefreshButton.Click += new System.EventHandler(RefreshButton_Click);
            // 
            // ExitButton
            // 
            ExitButton.Location = new System.Drawing.Point(399, 373);
            ExitButton.Name = "ExitButton";
            ExitButton.Size = new System.Drawing.Size(133, 41);
            ExitButton.TabIndex = 2;
            ExitButton.Text = "Exit";
            ExitButton.UseVisualStyleBackColor = true;
            ExitButton.Click += new System.EventHandler(ExitButton_Click);
            // 
            // DataSignStatus
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(670, 417);
            Controls.Add(ExitButton);
            Controls.Add(RefreshButton);
            Controls.Add(panel1);
            MaximizeBox = false;
            Name = "DataSignStatus";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Text = "DataSignStatus";
            Load += new System.EventHandler(DataSignStatus_Load);
            panel1.ResumeLayout(false);
            panel1.PerformLayout();
            ResumeLayout(false);
        }
        private System.ComponentModel.IContainer components = null;

        #endregion

        #region 屬性

        /// <summary>
        /// Device handle passed unchanged to sPrinter.ExecuteMCommand; the form never inspects it.
        /// </summary>
        private object socket;

        public object Socket
        {
            get { return socket; }
            set { socket = value; }
        }

        /// <summary>
        /// Flag strings in box order, read by DataSignStatus_Load; an entry equal to "1" checks its
        /// box and any other value clears it.
        /// </summary>
        private List<string> status;

        public List<string> Status
        {
            get { return status; }
            set { status = value; }
        }

        private string version;

        public string Version
        {
            get { return version; }
            set { version = value; }
        }

        /// <summary>
        /// Holds the last command error text, or empty after a successful STATUS call; it is set
        /// but not read inside this form.
        /// </summary>
        private string errorInfo;

        public string ErrorInfo
        {
            get { return errorInfo; }
            set { errorInfo = value; }
        }

        #endregion

        #region 公共字段

        /// <summary>
        /// Printer wrapper used by the Refresh handler; a caller must assign it before the Refresh
        /// button is clicked.
        /// </summary>
        public lorbelio sPrinter;

        #endregion

        #endregion

        #region 建構＆解構

        public DataSignStatus()
        {
            // Read_Resource must follow InitializeComponent because it writes the Text of controls
            // that method creates, replacing the designer captions with language resources.
            InitializeComponent();
            Read_Resource();
        }
        #endregion

        #region 自訂

        private void Read_Resource()
        {
            Status_1.Text =mylanguage.GetString("Devicebusy");
            Status_2.Text =mylanguage.GetString("Fatalerror");
            Status_3.Text =mylanguage.GetString("PrinterPaperEnd");
            Status_4.Text =mylanguage.GetString("CMOSresetindication");
            Status_5.Text =mylanguage.GetString("Printeronline");
            Status_6.Text =mylanguage.GetString("Useroperationinprogress");
            Status_7.Text =mylanguage.GetString("Fiscalunitonline");
            Status_8.Text =mylanguage.GetString("BatteryGood");
            Status_9.Text =mylanguage.GetString("24H");
            Status_10.Text =mylanguage.GetString("Opendayinthedevice");
            Status_11.Text =mylanguage.GetString("SignatureInProgress");
            Status_12.Text =mylanguage.GetString("RecoverInProgress");
            Status_13.Text =mylanguage.GetString("48H");
            Status_14.Text =mylanguage.GetString("Fiscalwarningindicator");
            Status_15.Text =mylanguage.GetString("Reachedthemaximumnumberofsignatures");
            Status_16.Text =mylanguage.GetString("Thefiscalfileisnowfull");
        }

        private void RefreshButton_Click(object sender, EventArgs e)
        {
            Object bnResponse = null;
            string errorString = null;
            errorString = sPrinter.ExecuteMCommand(socket, "STATUS", ref bnResponse, true);

            // A null response ends the handler without any message, and errorInfo keeps its
            // previous value.
            if (bnResponse == null) { return; }

            // An empty or whitespace-only error string counts as success.
            if (errorString.Trim().Length == 0)
            {
                errorInfo = "";
                // The boxes are updated before VERSION is sent, so a failing VERSION call leaves
                // the new flags beside the old version text.
                Set_Status(SysFun.Fetch_Status(bnResponse.ToString()));
                bnResponse = null;
                errorString = null;
                errorString = sPrinter.ExecuteMCommand(socket, "VERSION", ref bnResponse, true);

                if (bnResponse == null) { return; }

                if (errorString.Trim().Length == 0)
                {
                    VersionLabel.Text = bnResponse.ToString();
                }
                else
                {
                    errorInfo = errorString;
                    MessageBox.Show(errorString);
                }
            }
            else
            {
                errorInfo = errorString;
                MessageBox.Show(errorString);
            }
        }

        private void ExitButton_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void DataSignStatus_Load(object sender, EventArgs e)
        {
            // An empty list leaves the designer state untouched, including the label's initial
            // text; Version is applied only when the list has entries.
            if (status.Count == 0) { return; }
            Set_Status(status);
            VersionLabel.Text = version;
        }

        /// <summary>
        /// Reads indices 0 to 15, so the list needs at least sixteen entries, and any extra entries
        /// are ignored. The comparison is exact string equality, so " 1" or "true" leaves a box
        /// unchecked. Example: a list starting "1", "0", "1" checks Status_1 and Status_3 and
        /// clears Status_2.
        /// </summary>
        private void Set_Status(List<string> aList)
        {
            Status_1.Checked = (aList[0] == "1") ? true : false;
            Status_2.Checked = (aList[1] == "1") ? true : false;
            Status_3.Checked = (aList[2] == "1") ? true : false;
            Status_4.Checked = (aList[3] == "1") ? true : false;
            Status_5.Checked = (aList[4] == "1") ? true : false;
            Status_6.Checked = (aList[5] == "1") ? true : false;
            Status_7.Checked = (aList[6] == "1") ? true : false;
            Status_8.Checked = (aList[7] == "1") ? true : false;
            Status_9.Checked = (aList[8] == "1") ? true : false;
            Status_10.Checked = (aList[9] == "1") ? true : false;
            Status_11.Checked = (aList[10] == "1") ? true : false;
            Status_12.Checked = (aList[11] == "1") ? true : false;
            Status_13.Checked = (aList[12] == "1") ? true : false;
            Status_14.Checked = (aList[13] == "1") ? true : false;
            Status_15.Checked = (aList[14] == "1") ? true : false;
            Status_16.Checked = (aList[15] == "1") ? true : false;
        }

        #endregion
    }
}
