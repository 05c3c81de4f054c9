/*
 * Runs a six-box one-time-code entry dialog in which each box holds one digit. The per-digit array
 * is filled by key presses and cleared by Backspace or Delete. After each key press, focus jumps
 * to the first empty slot, or to Yes once every slot is filled. Box names map to slot indexes and
 * back through two lookup methods, which every handler relies on. Yes checks that all six boxes
 * have text, and No closes the form.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace MFAUtils {
    public class OTPForm : MetroFramework.Forms.MetroForm {
        private IContainer components = null;

        /// <summary>
        /// Slot i mirrors the digit typed into box OTPi; null or "" means that slot is still
        /// unfilled.
        /// </summary>
        private String[] collectedArr = new string[6];

        public OTPForm() {
            InitializeComponent();
        }

        private void BtnYes_Click(object sender, EventArgs e) {
            // Reads the boxes' Text rather than collectedArr, and stops at the first empty box.
            bool allNumber = false;
            for (int i = 0; i < collectedArr.Length; i++) {
                if (GetTextBoxBasedOnIndex(i).Text != null && GetTextBoxBasedOnIndex(i).Text != "") {
                    allNumber = true;
                } else {
                    allNumber = false;
                    break;
                }
            }
            if (allNumber) MessageBox.Show(this, "All number, CONGRATS", "Final Check", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            else
                MessageBox.Show(this, "There is one value is not a number\nPlease check again", "Final Check",
                    MessageBoxButtons.OK, MessageBoxIcon.Stop);
        }

        #region Event

        /// <summary>
        /// Sets Handled so the box never inserts the character itself. Digits are written to both
        /// the slot and the box, and other characters are dropped.
        /// </summary>
        private void PressAndCheckNumber(Object sender, KeyPressEventArgs e) {
            // Ctrl or Shift combinations that arrive as control characters return on the next
            // line, so setting Handled here still suppresses them.
            if ((ModifierKeys == Keys.Shift) || (ModifierKeys == Keys.Control)) e.Handled = true;
            if (Char.IsControl(e.KeyChar)) return;

            e.Handled = true;
            TextBox txtBox = (TextBox)sender;
            if (e.KeyChar >= '0' && e.KeyChar <= '9') {
                collectedArr[GetIntFromBoxName(txtBox.Name)] = e.KeyChar.ToString();
                txtBox.Text = e.KeyChar.ToString();
            }

            // Example: typing 7 into OTP2 while OTP0 is empty stores slot 2, then the scan stops
            // at index 0 and focuses OTP0.
            int index = 0;
            for (; index < collectedArr.Length; index++)
                if (collectedArr[index] == "" || collectedArr[index] == null) {
                    break;
                }

            if (index < collectedArr.Length && index > -1) GetTextBoxBasedOnIndex(index).Focus();
            if (index == collectedArr.Length) {
                btnYes.Focus();
            }
        }

        private void MouseClickEvent(object sender, MouseEventArgs e) {
            if (e.Button == MouseButtons.Left) {
                TextBox txtBox = (TextBox)sender;
                txtBox.SelectionStart = 0;
                txtBox.SelectionLength = 1;
            }
        }

        /// <summary>
        /// Arrow keys move between boxes, and Backspace clears this slot and steps left. The range
        /// check below keeps moves past either end from changing focus.
        /// </summary>
        private void OtpTextBox_KeyDown(object sender, KeyEventArgs e) {
            TextBox txtBox = (TextBox)sender;
            int index = GetIntFromBoxName(txtBox.Name);
            bool caught = true;

            switch (e.KeyCode) {
                case Keys.Left:
                    index--;
                    break;
                case Keys.Right:
                    index++;
                    break;
                case Keys.Back:
                    collectedArr[index] = "";
                    index--;
                    break;
                case Keys.Delete:
                    collectedArr[index] = "";
                    break;
                case Keys.Return:
                    break;
                default:
                    caught = false;
                    break;
            }

            if (caught && index < collectedArr.Length && index > -1) GetTextBoxBasedOnIndex(index).Focus();
        }

        #endregion

        #region Methods

        /// <summary>
        /// The names come from the Name values set in InitializeComponent. Any other name gives -1.
        /// </summary>
        private int GetIntFromBoxName(String name) {
            switch (name.ToUpper()) {
                case "OTP0":
                    return 0;
                case "OTP1":
                    return 1;
                case "OTP2":
                    return 2;
                case "OTP3":
                    return 3;
                case "OTP4":
                    return 4;
                case "OTP5":
                    return 5;
            }

            return -1;
        }

        /// <summary>
        /// Returns null outside 0 to 5, so callers check the range first.
        /// </summary>
        private Control GetTextBoxBasedOnIndex(int index) {
            switch (index) {
                case 0:
                    return this.OTP0;
                case 1:
                    return this.OTP1;
                case 2:
                    return this.OTP2;
                case 3:
                    return this.OTP3;
                case 4:
                    return this.OTP4;
                case 5:
                    return this.OTP5;
            }

            return null;
        }

        #endregion

        #region Override

        /// <summary>
        /// Selecting all of the text on entry lets the next digit replace it.
        /// </summary>
        private void TextBox_Enter(object sender, EventArgs e) {
            var textbox = (TextBox)sender;
            if (!string.IsNullOrEmpty(textbox.Text)) {
                textbox.SelectionStart = 0;
                textbox.SelectionLength = textbox.Text.Length;
            }
        }

        /// <summary>
        /// Clears the box if its first character is not a digit; it leaves collectedArr unchanged.
        /// </summary>
        private void ValidatingNumber(Object sender, CancelEventArgs e) {
            TextBox txtBox = (TextBox)sender;
            if (txtBox.Text != "") {
                if (txtBox.Text[0] < '0' || txtBox.Text[0] > '9') {
                    txtBox.Text = "";
                }
            }
        }

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        #endregion

        #region Windows Form Designer generated code

        /// <summary>
        /// All six boxes share the same five handlers and use MaxLength 1. Their TabIndex values 0
        /// to 5 follow slot order.
        /// </summary>
        private void InitializeComponent() {
            OTP0 = new TextBox();
            OTP1 = new TextBox();
            OTP2 = new TextBox();
            OTP3 = new TextBox();
            OTP4 = new TextBox();
            OTP5 = new TextBox();
            btnYes = new Button();
            btnNo = new Button();
            SuspendLayout();
            // 
            // OTP0
            // 
            OTP0.Font = new Font("Gulim", 25F, FontStyle.Bold, GraphicsUnit.Point, 129);
            OTP0.Location = new Point(23, 93);
            OTP0.MaxLength = 1;
            OTP0.Name = "OTP0";
            OTP0.Size = new Size(49, 46);
            OTP0.TabIndex = 0;
            OTP0.TextAlign = HorizontalAlignment.Center;
            OTP0.MouseClick += MouseClickEvent;
            OTP0.Enter += TextBox_Enter;
            OTP0.KeyDown += OtpTextBox_KeyDown;
            OTP0.KeyPress += PressAndCheckNumber;
            OTP0.Validating += ValidatingNumber;
            // 
            // OTP1
            // 
            OTP1.Font = new Font("Gulim", 25F, FontStyle.Bold, GraphicsUnit.Point, 129);
            OTP1.Location = new Point(87, 93);
            OTP1.MaxLength = 1;
            OTP1.Name = "OTP1";
            OTP1.Size = new Size(49, 46);
            OTP1.TabIndex = 1;
            OTP1.TextAlign = HorizontalAlignment.Center;
            OTP1.MouseClick += MouseClickEvent;
            OTP1.Enter += TextBox_Enter;
            OTP1.KeyDown += OtpTextBox_KeyDown;
            OTP1.KeyPress += PressAndCheckNumber;
            OTP1.Validating += ValidatingNumber;
            // 
            // OTP2
            // 
            OTP2.Font = new Font("Gulim", 25F, FontStyle.Bold, GraphicsUnit.Point, 129);
            OTP2.Location = new Point(152, 93);
            OTP2.MaxLength = 1;
            OTP2.Name = "OTP2";
            OTP2.Size = new Size(49, 46);
            OTP2.TabIndex = 2;
            OTP2.TextAlign = HorizontalAlignment.Center;
            OTP2.MouseClick += MouseClickEvent;
            OTP2.Enter += TextBox_Enter;
            OTP2.KeyDown += OtpTextBox_KeyDown;
            OTP2.KeyPress += PressAndCheckNumber;
            OTP2.Validating += ValidatingNumber;
            // 
            // OTP3
            // 
            OTP3.Font = new Font("Gulim", 25F, FontStyle.Bold, GraphicsUnit.Point, 129);
            OTP3.Location = new Point(220, 93);
            OTP3.MaxLength = 1;
            OTP3.Name = "OTP3";
            OTP3.Size = new Size(49, 46);
            OTP3.TabIndex = 3;
            OTP3.TextAlign = HorizontalAlignment.Center;
            OTP3.MouseClick += MouseClickEvent;
            OTP3.Enter += TextBox_Enter;
            OTP3.KeyDown += OtpTextBox_KeyDown;
            OTP3.KeyPress += PressAndCheckNumber;
            OTP3.Validating += ValidatingNumber;
            // 
            // OTP4
            // 
            OTP4.Font = new Font("Gulim", 25F, FontStyle.Bold, GraphicsUnit.Point, 129);
            OTP4.Location = new Point(285, 93);
            OTP4.MaxLength = 1;
            OTP4.Name = "OTP4";
            OTP4.Size = new Size(49, 46);
            OTP4.TabIndex = 4;
            OTP4.TextAlign = HorizontalAlignment.Center;
            OTP4.MouseClick += MouseClickEvent;
            OTP4.Enter += TextBox_Enter;
            OTP4.KeyDown += OtpTextBox_KeyDown;
            OTP4.KeyPress += PressAndCheckNumber;
            OTP4.Validating += ValidatingNumber;
            // 
            // OTP5
            // 
            OTP5.Font = new Font("Gulim", 25F, FontStyle.Bold, GraphicsUnit.Point, 129);
            OTP5.Location = new Point(350, 93);
            OTP5.MaxLength = 1;
            OTP5.Name = "OTP5";
            OTP5.Size = new Size(49, 46);
            OTP5.TabIndex = 5;
            OTP5.TextAlign = HorizontalAlignment.Center;
            OTP5.MouseClick += MouseClickEvent;
            OTP5.Enter += TextBox_Enter;
            OTP5.KeyDown += OtpTextBox_KeyDown;
            OTP5.KeyPress += PressAndCheckNumber;
            OTP5.Validating += ValidatingNumber;
            // 
            // btnYes
            // 
            btnYes.Location = new Point(271, 161);
            btnYes.Name = "btnYes";
            btnYes.Size = new Size(63, 34);
            btnYes.TabIndex = 6;
            btnYes.Text = "Yes";
            btnYes.UseVisualStyleBackColor = true;
            btnYes.Click += BtnYes_Click;
            // 
            // btnNo
            // 
            btnNo.Location = new Point(341, 161);
            btnNo.Name = "btnNo";
            btnNo.Size = new Size(63, 34);
            btnNo.TabIndex = 7;
            btnNo.Text = "No";
            btnNo.UseVisualStyleBackColor = true;
            btnNo.Click += (sender, e) => Close();
            // 
            // OTPForm
            // 
            AutoScaleDimensions = new SizeF(7F, 12F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(419, 210);
            Controls.Add(btnNo);
            Controls.Add(btnYes);
            Controls.Add(OTP5);
            Controls.Add(OTP4);
            Controls.Add(OTP3);
            Controls.Add(OTP2);
            Controls.Add(OTP1);
            Controls.Add(OTP0);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "OTPForm";
            Resizable = false;
            Text = "OTPForm";
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion

        /// <summary>
        /// Field names must match the names handled by GetTextBoxBasedOnIndex.
        /// </summary>
        private TextBox OTP0;
        private TextBox OTP1;
        private TextBox OTP2;
        private TextBox OTP3;
        private TextBox OTP4;
        private TextBox OTP5;
        private Button btnYes;
        private Button btnNo;
    }
}
