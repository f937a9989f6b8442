/*
 * A dialog with a date-time picker that starts at the current local time; Set formats the picked
 * value and hands it to ExecuteMCommand under the case "DateTime", then shows any non-blank error
 * text it returns. The constructor does not set sPrinter or Socket, so clicking Set before they
 * are assigned fails on a null sPrinter. The designer texts are placeholders that Read_Resource
 * replaces with language strings.
 */
using System;
using System.Windows.Forms;

namespace lorbelio
{
    /// <summary>
    /// Sets the device clock. The caller fills sPrinter and Socket before ShowDialog; Set sends the
    /// picked date and time as "ddMMyy/HHmm".
    /// </summary>
    internal class DateTimeSetForm : bgForm
    {
        //Formuläre werden von "bgForm" geerbt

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

        private System.Windows.Forms.DateTimePicker DateTimePicker;
        private System.Windows.Forms.Button SetButton;
        private System.Windows.Forms.Button ExitButton;

        private void InitializeComponent()
        {
            DateTimePicker = new System.Windows.Forms.DateTimePicker();
            SetButton = new System.Windows.Forms.Button();
            ExitButton = new System.Windows.Forms.Button();
            SuspendLayout();
            // 
            // DateTimePicker
            // 
            DateTimePicker.CustomFormat = "dd/MM/yyyy HH:mm";
            DateTimePicker.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
            DateTimePicker.Location = new System.Drawing.Point(25, 20);
            DateTimePicker.Name = "DateTimePicker";
            DateTimePicker.Size = new System.Drawing.Size(218, 21);
            DateTimePicker.TabIndex = 0;
            // 
            // SetButton
            // 
            SetButton.Location = new System.Drawing.Point(25, 60);
            SetButton.Name = "SetButton";
            SetButton.Size = new System.Drawing.Size(100, 29);
            SetButton.TabIndex = 1;
            SetButton.Text = "Set";
            SetButton.UseVisualStyleBackColor = true;
            SetButton.Click += new System.EventHandler(SetButton_Click);
            // 
            // ExitButton
            // 
            ExitButton.Location = new System.Drawing.Point(143, 60);
            ExitButton.Name = "ExitButton";
            ExitButton.Size = new System.Drawing.Size(100, 29);
            ExitButton.TabIndex = 2;
            ExitButton.Text = "Exit";
            ExitButton.UseVisualStyleBackColor = true;
            ExitButton.Click += new System.EventHandler(ExitButton_Click);
            // 
            // DateTimeSetForm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(270, 105);
            Controls.Add(DateTimePicker);
            Controls.Add(SetButton);
            Controls.Add(ExitButton);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "DateTimeSetForm";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Text = "DateTimeSetForm";
            ResumeLayout(false);
        }
        private System.ComponentModel.IContainer components = null;

        #endregion

        #region 屬性

        private object socket;

        public object Socket
        {
            get { return socket; }
            set { socket = value; }
        }

        #endregion

        #region 公共字段

        public lorbelio sPrinter;

        #endregion

        #endregion

        #region 建構＆解構

        public DateTimeSetForm()
        {
            InitializeComponent();
            // Read_Resource must follow InitializeComponent, since it writes into the buttons that
            // InitializeComponent creates.
            Read_Resource();
            DateTimePicker.Value = DateTime.Now;
        }

        #endregion

        #region 自訂

        private void Read_Resource()
        {
            this.Text = mylanguage.GetString("FmuDateTime");
            SetButton.Text = mylanguage.GetString("Set");
            ExitButton.Text = mylanguage.GetString("Exit");
        }

        private void SetButton_Click(object sender, EventArgs e)
        {
            // The 't' reply's fields 3 and 4, date and time, in the same layout.
            object value = DateTimePicker.Value.ToString("ddMMyy/HHmm");
            // The value is boxed as object because the ref parameter takes an object; what the
            // call leaves in it is not read here.
            string errorString = sPrinter.ExecuteMCommand(socket, "DateTime", ref value, true);
            // Only a non-blank string counts as an error; an empty or whitespace-only reply is
            // success, with no message.
            if (errorString.Trim().Length > 0)
            {
                MessageBox.Show(errorString);
            }
        }

        private void ExitButton_Click(object sender, EventArgs e)
        {
            // Closing sends nothing, so a time already set with Set stays on the device.
            this.Close();
        }

        #endregion
    }
}
