/*
 * Groups fiscal-memory service actions behind buttons, each working through the shared sPrinter
 * object and the oDevice handle set by the caller. The status button runs STATUS then VERSION and,
 * only if both succeed, opens DataSignStatus primed with the parsed flags and the version. The
 * date-time and header buttons open their own dialogs with the same printer and device. Each child
 * dialog is modal and is disposed after it closes. Errors are recorded in ErrorInfo without a
 * message box.
 */
using System;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using System.ComponentModel;
using System.Data;
using System.Drawing.Text;


namespace lorbelio
{
    internal class FmuServiceForm : bgForm
    {
        //Formuläre werden von "bgForm" geerbt ////

        #region initial

        #region FormUmgebung

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private System.Windows.Forms.Panel bgPanel;
        private System.Windows.Forms.Button ExitButton;
        private System.Windows.Forms.Button FmuStatusButton;
        private System.Windows.Forms.Button FMUDateTimeButton;
        private System.Windows.Forms.Button SetHeaderButton;
        private System.Windows.Forms.Button RefeedButton;

        private void InitializeComponent()
        {
            bgPanel = new System.Windows.Forms.Panel();
            SetHeaderButton = new System.Windows.Forms.Button();
            FMUDateTimeButton = new System.Windows.Forms.Button();
            FmuStatusButton = new System.Windows.Forms.Button();
            ExitButton = new System.Windows.Forms.Button();
            RefeedButton = new System.Windows.Forms.Button();
            bgPanel.SuspendLayout();
            SuspendLayout();
            // 
            // bgPanel
            // 
            bgPanel.BorderStyle = BorderStyle.FixedSingle;
            bgPanel.Controls.Add(RefeedButton);
            bgPanel.Controls.Add(SetHeaderButton);
            bgPanel.Controls.Add(FMUDateTimeButton);
            bgPanel.Controls.Add(FmuStatusButton);
            bgPanel.Location = new System.Drawing.Point(13, 13);
            bgPanel.Name = "bgPanel";
            bgPanel.Size = new System.Drawing.Size(538, 313);
            bgPanel.TabIndex = 0;
            // 
            // SetHeaderButton
            // 
            SetHeaderButton.Location = new System.Drawing.Point(25, 78);
            SetHeaderButton.Name = "SetHeaderButton";
            SetHeaderButton.Size = new System.Drawing.Size(218, 40);
            SetHeaderButton.TabIndex = 2;
            SetHeaderButton.Text = "Set Header";
            SetHeaderButton.UseVisualStyleBackColor = true;
            SetHeaderButton.Click += new System.EventHandler(SetHeaderButton_Click);
            // 
            // FMUDateTimeButton
            // 
            FMUDateTimeButton.Location = new System.Drawing.Point(293, 15);
            FMUDateTimeButton.Name = "FMUDateTimeButton";
            FMUDateTimeButton.Size = new System.Drawing.Size(218, 43);
            FMUDateTimeButton.TabIndex = 1;
            FMUDateTimeButton.Text = "FMU DateTime";
            FMUDateTimeButton.UseVisualStyleBackColor = true;
            FMUDateTimeButton.Click += new System.EventHandler(FMUDateTimeButton_Click);
            // 
            // FmuStatusButton
            // 
            FmuStatusButton.Location = new System.Drawing.Point(25, 15);
            FmuStatusButton.Name = "FmuStatusButton";
            FmuStatusButton.Size = new System.Drawing.Size(218, 43);
            FmuStatusButton.TabIndex = 0;
            FmuStatusButton.Text = "FMU Status";
            FmuStatusButton.UseVisualStyleBackColor = true;
            FmuStatusButton.Click += new System.EventHandler(FmuStatusButton_Click);
            // 
            // ExitButton
            // 
            ExitButton.Location = new System.Drawing.Point(223, 343);
            ExitButton.Name = "ExitButton";
            ExitButton.Size = new System.Drawing.Size(119, 29);
            ExitButton.TabIndex = 1;
            ExitButton.Text = "Exit";
            ExitButton.UseVisualStyleBackColor = true;
            ExitButton.Click += new System.EventHandler(ExitButton_Click);
            // 
            // RefeedButton
            // 
            RefeedButton.Location = new System.Drawing.Point(293, 78);
            RefeedButton.Name = "RefeedButton";
            RefeedButton.Size = new System.Drawing.Size(218, 40);
            RefeedButton.TabIndex = 3;
            RefeedButton.Text = "Refeed";
            RefeedButton.UseVisualStyleBackColor = true;
            RefeedButton.Click += new System.EventHandler(RefeedButton_Click);
            // 
            // FmuServiceForm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(565, 384);
            Controls.Add(ExitButton);
            Controls.Add(bgPanel);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FmuServiceForm";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Text = "FmuServiceForm";
            bgPanel.ResumeLayout(false);
            ResumeLayout(false);
        }
        private System.ComponentModel.IContainer components = null;

        #endregion

        #region 屬性

        /// <summary>
        /// Device handle forwarded to ExecuteMCommand and to each child dialog's Socket.
        /// </summary>
        private object oDevice;

        public object ODevice
        {
            get { return oDevice; }
            set { oDevice = value; }
        }

        private short iReturn = 0;

        public short IReturn
        {
            get { return iReturn; }
            set { iReturn = value; }
        }

        /// <summary>
        /// Last error string from a command; empty after full success, and left unchanged when a
        /// command returns a null response.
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
        /// Shared with the child dialogs; it must be assigned before any button that sends a
        /// command is clicked.
        /// </summary>
        public lorbelio sPrinter;

        #endregion

        #endregion

        #region 建構＆解構

        public FmuServiceForm()
        {
            InitializeComponent();
            // Runs after InitializeComponent so the resource texts overwrite the designer
            // captions, including the window title.
            Read_Resource();
        }

        #endregion

        #region 自訂

        private void Read_Resource()
        {
            this.Text =         mylanguage.GetString("Services");
            ExitButton.Text =   mylanguage.GetString("Exit");
            FmuStatusButton.Text=   mylanguage.GetString("FmuStatus");
            FMUDateTimeButton.Text =    mylanguage.GetString("FmuDateTime");
            SetHeaderButton.Text =  mylanguage.GetString("FmuHeaders");
            RefeedButton.Text = mylanguage.GetString("Refeed");
        }

        private void ExitButton_Click(object sender, System.EventArgs e)
        {
            this.Close();
        }



        private void FmuStatusButton_Click(object sender, EventArgs e)
        {
            Object bnResponse = null;
            string errorString = null;

            errorString = sPrinter.ExecuteMCommand(oDevice, "STATUS", ref bnResponse, true);

            if (bnResponse == null) { return; }

            if (errorString.Trim().Length == 0)
            {
                errorInfo = "";
                // The STATUS text is kept here because bnResponse is reused for the VERSION call
                // below; parsing waits until both calls have succeeded.
                string s = bnResponse.ToString();

                bnResponse = null;
                errorString = null;

                errorString = sPrinter.ExecuteMCommand(oDevice, "VERSION", ref bnResponse, true);

                if (bnResponse == null) { return; }

                if (errorString.Trim().Length == 0)
                {
                    errorInfo = "";
                    // The child receives the same sPrinter and device so its Refresh button can
                    // repeat these commands itself.
                    DataSignStatus frm = new DataSignStatus();
                    frm.Status = SysFun.Fetch_Status(s);
                    frm.Version = bnResponse.ToString();
                    frm.sPrinter = sPrinter;
                    frm.Socket = oDevice;
                    // ShowDialog blocks until the child closes; Dispose then releases it, since
                    // closing a modal form does not dispose it.
                    frm.ShowDialog();
                    frm.Dispose();
                    frm = null;
                }
                else
                {
                    errorInfo = errorString;
                }
                
            }
            else
            {
                errorInfo = errorString;
            }
        }

        private void FMUDateTimeButton_Click(object sender, EventArgs e)
        {
            // Opens the dialog without issuing any command here; the dialog only receives the
            // printer and device.
            DateTimeSetForm frm = new DateTimeSetForm();
            frm.sPrinter = sPrinter;
            frm.Socket = oDevice;
            frm.ShowDialog();
            frm.Dispose();
            frm = null;
        }

        private void SetHeaderButton_Click(object sender, EventArgs e)
        {
            Object bnResponse = null;
            string errorString = null;
            errorString = sPrinter.ExecuteMCommand(oDevice, "GETH", ref bnResponse, true);

            if (bnResponse == null) { return; }

            if (errorString.Trim().Length == 0)
            {
                // The GETH response is cast directly, so ExecuteMCommand must return a
                // myHeaderInfo object for this command.
                myHeaderInfo h = (myHeaderInfo)bnResponse;

                SetHeaderForm frm = new SetHeaderForm(h);
                frm.Socket = oDevice;
                frm.sPrinter = sPrinter;
                frm.ShowDialog();
                frm.Dispose();
                frm = null;
            }
            // Runs on both paths, so after a successful GETH errorInfo holds the blank error
            // string that was returned rather than a cleared value.
            errorInfo = errorString;
        }

        private void RefeedButton_Click(object sender, EventArgs e)
        {
            Object bnResponse = null;
            string errorString = null;
            // Sends VERSION and only records its error string; the response itself is not used.
            errorString = sPrinter.ExecuteMCommand(oDevice, "VERSION", ref bnResponse, true);

            if (bnResponse == null) { return; }

            errorInfo = errorString;
        }

        #endregion
    }
}
