/*
 * Two arrays of six text boxes hold the header lines: box i of FontBoxes and of HeaderBoxes stands
 * for HeaderFontN and HeaderInfoN with N = i + 1, in both Set_Header and Get_Header, so these must
 * stay aligned. The written and remaining counts are only displayed; Get_Header leaves them out of
 * what is sent. On Save, the myHeaderInfo that ExecuteMCommand leaves in its ref argument replaces
 * the whole display, counts included; on an error the boxes keep what was typed.
 */
using System;
using System.Windows.Forms;

namespace lorbelio
{
    /// <summary>
    /// Shows the device's six header lines, each a font and a text, and writes them back. The
    /// caller hands in the header that GETH read, then fills Socket and sPrinter before ShowDialog.
    /// Save sends SETH and shows the header the device gives back.
    /// </summary>
    internal class SetHeaderForm : bgForm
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

        private System.Windows.Forms.Panel bgPanel;
        private System.Windows.Forms.Label FontLabel;
        private System.Windows.Forms.Label HeaderLabel;
        /// <summary>
        /// Both arrays are filled by the loop in InitializeComponent; no control exists in them
        /// before it runs.
        /// </summary>
        private System.Windows.Forms.TextBox[] FontBoxes = new System.Windows.Forms.TextBox[6];
        private System.Windows.Forms.TextBox[] HeaderBoxes = new System.Windows.Forms.TextBox[6];
        private System.Windows.Forms.Label WrittenLabel;
        private System.Windows.Forms.Label RemainingLabel;
        private System.Windows.Forms.Button SaveButton;
        private System.Windows.Forms.Button ExitButton;

        private void InitializeComponent()
        {
            bgPanel = new System.Windows.Forms.Panel();
            FontLabel = new System.Windows.Forms.Label();
            HeaderLabel = new System.Windows.Forms.Label();
            WrittenLabel = new System.Windows.Forms.Label();
            RemainingLabel = new System.Windows.Forms.Label();
            SaveButton = new System.Windows.Forms.Button();
            ExitButton = new System.Windows.Forms.Button();
            bgPanel.SuspendLayout();
            SuspendLayout();
            // 
            // FontLabel, HeaderLabel
            // 
            FontLabel.Location = new System.Drawing.Point(15, 10);
            FontLabel.Name = "FontLabel";
            FontLabel.Size = new System.Drawing.Size(60, 16);
            FontLabel.Text = "Font";
            HeaderLabel.Location = new System.Drawing.Point(85, 10);
            HeaderLabel.Name = "HeaderLabel";
            HeaderLabel.Size = new System.Drawing.Size(300, 16);
            HeaderLabel.Text = "Header";
            bgPanel.Controls.Add(FontLabel);
            bgPanel.Controls.Add(HeaderLabel);
            // 
            // FontBox1-6, HeaderBox1-6: one row a header line
            // 
            for (int i = 0; i < 6; i++)
            {
                FontBoxes[i] = new System.Windows.Forms.TextBox();
                FontBoxes[i].Location = new System.Drawing.Point(15, 32 + i * 30);
                FontBoxes[i].Name = "FontBox" + (i + 1);
                FontBoxes[i].Size = new System.Drawing.Size(60, 21);
                FontBoxes[i].TabIndex = i * 2;
                HeaderBoxes[i] = new System.Windows.Forms.TextBox();
                HeaderBoxes[i].Location = new System.Drawing.Point(85, 32 + i * 30);
                HeaderBoxes[i].Name = "HeaderBox" + (i + 1);
                HeaderBoxes[i].Size = new System.Drawing.Size(400, 21);
                HeaderBoxes[i].TabIndex = i * 2 + 1;
                bgPanel.Controls.Add(FontBoxes[i]);
                bgPanel.Controls.Add(HeaderBoxes[i]);
            }
            // 
            // WrittenLabel, RemainingLabel
            // 
            WrittenLabel.Location = new System.Drawing.Point(15, 215);
            WrittenLabel.Name = "WrittenLabel";
            WrittenLabel.Size = new System.Drawing.Size(230, 16);
            RemainingLabel.Location = new System.Drawing.Point(255, 215);
            RemainingLabel.Name = "RemainingLabel";
            RemainingLabel.Size = new System.Drawing.Size(230, 16);
            bgPanel.Controls.Add(WrittenLabel);
            bgPanel.Controls.Add(RemainingLabel);
            // 
            // bgPanel
            // 
            bgPanel.BorderStyle = BorderStyle.FixedSingle;
            bgPanel.Location = new System.Drawing.Point(13, 13);
            bgPanel.Name = "bgPanel";
            bgPanel.Size = new System.Drawing.Size(500, 245);
            bgPanel.TabIndex = 0;
            // 
            // SaveButton
            // 
            SaveButton.Location = new System.Drawing.Point(139, 270);
            SaveButton.Name = "SaveButton";
            SaveButton.Size = new System.Drawing.Size(119, 29);
            SaveButton.TabIndex = 1;
            SaveButton.Text = "Save";
            SaveButton.UseVisualStyleBackColor = true;
            SaveButton.Click += new System.EventHandler(SaveButton_Click);
            // 
            // ExitButton
            // 
            ExitButton.Location = new System.Drawing.Point(279, 270);
            ExitButton.Name = "ExitButton";
            ExitButton.Size = new System.Drawing.Size(119, 29);
            ExitButton.TabIndex = 2;
            ExitButton.Text = "Exit";
            ExitButton.UseVisualStyleBackColor = true;
            ExitButton.Click += new System.EventHandler(ExitButton_Click);
            // 
            // SetHeaderForm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(526, 310);
            Controls.Add(SaveButton);
            Controls.Add(ExitButton);
            Controls.Add(bgPanel);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "SetHeaderForm";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Text = "SetHeaderForm";
            bgPanel.ResumeLayout(false);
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

        public SetHeaderForm(myHeaderInfo h)
        {
            InitializeComponent();
            // InitializeComponent must run before Set_Header, which writes into the boxes and
            // labels it creates.
            Read_Resource();
            // h is dereferenced for every field, so a null header throws here.
            Set_Header(h);
        }

        #endregion

        #region 自訂

        private void Read_Resource()
        {
            this.Text = mylanguage.GetString("FmuHeaders");
            FontLabel.Text = mylanguage.GetString("Font");
            HeaderLabel.Text = mylanguage.GetString("Header");
            SaveButton.Text = mylanguage.GetString("Save");
            ExitButton.Text = mylanguage.GetString("Exit");
        }

        private void Set_Header(myHeaderInfo h)
        {
            FontBoxes[0].Text = h.HeaderFont1; HeaderBoxes[0].Text = h.HeaderInfo1;
            FontBoxes[1].Text = h.HeaderFont2; HeaderBoxes[1].Text = h.HeaderInfo2;
            FontBoxes[2].Text = h.HeaderFont3; HeaderBoxes[2].Text = h.HeaderInfo3;
            FontBoxes[3].Text = h.HeaderFont4; HeaderBoxes[3].Text = h.HeaderInfo4;
            FontBoxes[4].Text = h.HeaderFont5; HeaderBoxes[4].Text = h.HeaderInfo5;
            FontBoxes[5].Text = h.HeaderFont6; HeaderBoxes[5].Text = h.HeaderInfo6;
            // The label text is the language string, a space and the number as given in h.
            WrittenLabel.Text = mylanguage.GetString("HeaderWritten") + " " + h.HeaderWrittenCount;
            RemainingLabel.Text = mylanguage.GetString("HeaderRemaining") + " " + h.HeaderRemainingCount;
        }

        private myHeaderInfo Get_Header()
        {
            // Counts are not set here and keep their defaults in the object sent.
            return new myHeaderInfo()
            {
                HeaderFont1 = FontBoxes[0].Text, HeaderInfo1 = HeaderBoxes[0].Text,
                HeaderFont2 = FontBoxes[1].Text, HeaderInfo2 = HeaderBoxes[1].Text,
                HeaderFont3 = FontBoxes[2].Text, HeaderInfo3 = HeaderBoxes[2].Text,
                HeaderFont4 = FontBoxes[3].Text, HeaderInfo4 = HeaderBoxes[3].Text,
                HeaderFont5 = FontBoxes[4].Text, HeaderInfo5 = HeaderBoxes[4].Text,
                HeaderFont6 = FontBoxes[5].Text, HeaderInfo6 = HeaderBoxes[5].Text
            };
        }

        private void SaveButton_Click(object sender, EventArgs e)
        {
            // Boxed as object because a C# ref argument must match the parameter type exactly.
            object header = Get_Header();
            string errorString = sPrinter.ExecuteMCommand(socket, "SETH", ref header, true);
            // A blank reply is success; any other text is shown and the boxes are left as typed.
            if (errorString.Trim().Length > 0)
            {
                MessageBox.Show(errorString);
            }
            else if (header != null)
            {
                // SETH reads the header back once it is written.
                Set_Header((myHeaderInfo)header);
            }
        }

        private void ExitButton_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        #endregion
    }
}
