using System;
using System.Drawing;
using System.Windows.Forms;

namespace DalviMex
{
    /// <summary>
    /// Login dialog: asks for the ARC ID, ARC key and platform address before the SDK is initialised.
    /// </summary>
    public class Login : Form
    {
        private Label label1;
        private Label label2;
        private Label label3;
        private TextBox textARCID;
        private TextBox textARCKey;
        private TextBox textPlatFormAddr;
        private Button btnLogin;
        private Button btnCancel;

        public Login()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows the dialog; returns false when it is cancelled, and leaves the arguments unchanged then.
        /// </summary>
        public bool getLoginInfo(ref string arcId, ref string arcKey, ref string platformAddr)
        {
            if (ShowDialog() != DialogResult.OK)
            {
                return false;
            }
            arcId = textARCID.Text;
            arcKey = textARCKey.Text;
            platformAddr = textPlatFormAddr.Text;
            return true;
        }

        private void InitializeComponent()
        {
            this.label1 = new Label();
            this.label2 = new Label();
            this.label3 = new Label();
            this.textARCID = new TextBox();
            this.textARCKey = new TextBox();
            this.textPlatFormAddr = new TextBox();
            this.btnLogin = new Button();
            this.btnCancel = new Button();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new Point(30, 30);
            this.label1.Name = "label1";
            this.label1.Text = "ARC ID:";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new Point(30, 65);
            this.label2.Name = "label2";
            this.label2.Text = "ARC Key:";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new Point(30, 100);
            this.label3.Name = "label3";
            this.label3.Text = "Platform Addr:";
            // 
            // textARCID
            // 
            this.textARCID.Location = new Point(130, 27);
            this.textARCID.Name = "textARCID";
            this.textARCID.Size = new Size(260, 21);
            // 
            // textARCKey
            // 
            this.textARCKey.Location = new Point(130, 62);
            this.textARCKey.Name = "textARCKey";
            this.textARCKey.Size = new Size(260, 21);
            this.textARCKey.UseSystemPasswordChar = true;
            // 
            // textPlatFormAddr
            // 
            this.textPlatFormAddr.Location = new Point(130, 97);
            this.textPlatFormAddr.Name = "textPlatFormAddr";
            this.textPlatFormAddr.Size = new Size(260, 21);
            this.textPlatFormAddr.Text = "https://api.dorderix-proconnect.com";
            // 
            // btnLogin
            // 
            this.btnLogin.DialogResult = DialogResult.OK;
            this.btnLogin.Location = new Point(130, 140);
            this.btnLogin.Name = "btnLogin";
            this.btnLogin.Size = new Size(100, 25);
            this.btnLogin.Text = "Login";
            this.btnLogin.UseVisualStyleBackColor = true;
            // 
            // btnCancel
            // 
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new Point(290, 140);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(100, 25);
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            // 
            // Login
            // 
            this.AcceptButton = this.btnLogin;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(430, 190);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.textARCID);
            this.Controls.Add(this.textARCKey);
            this.Controls.Add(this.textPlatFormAddr);
            this.Controls.Add(this.btnLogin);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Login";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Login";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
