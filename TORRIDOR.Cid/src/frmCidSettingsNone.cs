/*
 * A fixed dialog with one line of text and an OK button that closes it with DialogResult.OK.
 */
using System.Windows.Forms;

namespace TORRIDOR.Cid
{
    /// <summary>Settings of a PC/SC reader, which has nothing to set.</summary>
    public class frmCidSettingsNone : Form
    {
        private Label lblInfo;
        private Button btnOK;

        public frmCidSettingsNone()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.lblInfo = new Label();
            this.btnOK = new Button();
            this.SuspendLayout();
            // 
            // lblInfo
            // 
            this.lblInfo.Location = new System.Drawing.Point(12, 15);
            this.lblInfo.Name = "lblInfo";
            this.lblInfo.Size = new System.Drawing.Size(260, 40);
            this.lblInfo.Text = "The PC/SC reader has no settings.";
            // 
            // btnOK
            // 
            this.btnOK.DialogResult = DialogResult.OK;
            this.btnOK.Location = new System.Drawing.Point(197, 60);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new System.Drawing.Size(75, 25);
            this.btnOK.Text = "OK";
            // 
            // frmCidSettingsNone
            // 
            this.AcceptButton = this.btnOK;
            this.ClientSize = new System.Drawing.Size(284, 97);
            this.Controls.Add(this.lblInfo);
            this.Controls.Add(this.btnOK);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmCidSettingsNone";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Card reader";
            this.ResumeLayout(false);
        }
    }
}
