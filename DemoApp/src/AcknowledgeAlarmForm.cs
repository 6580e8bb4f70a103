/*
 * A small dialog that collects a free-text note and an acknowledge permission for an alarm. The
 * constructor places every control at fixed coordinates and wires Ok and Cancel to handlers that
 * set DialogResult and close the form. The caller shows the dialog, checks the result, then reads
 * AcknowledgeNote and AcknowledgePermission, which read the controls directly rather than a stored
 * copy.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using AvigilonDotNet;

namespace DemoApp
{    
    public class AcknowledgeAlarmForm : System.Windows.Forms.Form
    {
        public AcknowledgeAlarmForm()
        {
            this.Size = new Size(300, 200);
            this.Text = "Acknowledge Alarm";

            Label noteLabel = new Label();
            noteLabel.Location = new Point(10, 40);
            noteLabel.Text = "Acknowledge Note:";
            noteLabel.AutoSize = true;
            this.Controls.Add(noteLabel);

            m_noteEdit = new TextBox();
            m_noteEdit.Location = new Point(150, 40);
            this.Controls.Add(m_noteEdit);

            Label ackPermissionLabel = new Label();
            ackPermissionLabel.Location = new Point(10, 70);
            ackPermissionLabel.Text = "Ack Permission:";
            ackPermissionLabel.AutoSize = true;
            this.Controls.Add(ackPermissionLabel);

            m_ackPermissionCombo = new ComboBox();
            m_ackPermissionCombo.Location = new Point(150, 70);
            // The enum values themselves are the items, so the AcknowledgePermission getter can
            // cast SelectedItem straight back to the enum.
            m_ackPermissionCombo.Items.Add(AlarmAcknowledgePermission.AnyUser);
            m_ackPermissionCombo.Items.Add(AlarmAcknowledgePermission.AdminOnly);
            m_ackPermissionCombo.Items.Add(AlarmAcknowledgePermission.SelfOnly);
            // Index 0 preselects AnyUser, so a permission is selected even if the user never opens
            // the list.
            m_ackPermissionCombo.SelectedIndex = 0;
            this.Controls.Add(m_ackPermissionCombo);

            //
            // Ok
            //
            m_okButton = new Button();
            // Right is read during construction, so the x position depends on the form's bounds at
            // that moment and on the button's default width.
            m_okButton.Location = new Point(this.Right - 10 - m_okButton.Width, 100);
            m_okButton.Text = "Ok";
            m_okButton.AutoSize = true;
            m_okButton.Click += new EventHandler(OkButtonClick_);
            this.Controls.Add(m_okButton);
            //
            // Cancel
            //

            m_cancelButton = new Button();
            // Cancel sits one button width and a 10 pixel gap left of Ok: with Right 300 and both
            // widths 75, Ok starts at 215 and Cancel spans 130 to 205.
            m_cancelButton.Location = new Point(this.Right - 20 - 2 * m_okButton.Width, 100);
            m_cancelButton.Text = "Cancel";
            m_cancelButton.AutoSize = true;
            m_cancelButton.Click += new EventHandler(CancelButtonClick_);
            this.Controls.Add(m_cancelButton);
        }

        public string AcknowledgeNote
        {
            // Returns the live text box contents, which is an empty string when nothing was typed.
            get { return m_noteEdit.Text; }
        }

        public AlarmAcknowledgePermission AcknowledgePermission
        {
            get {return (AlarmAcknowledgePermission) m_ackPermissionCombo.SelectedItem;}
        }


        void OkButtonClick_(Object obj, EventArgs e)
        {
            // Setting DialogResult before closing is what lets the caller of ShowDialog see OK
            // rather than Cancel.
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        void CancelButtonClick_(Object obj, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        /// <summary>
        /// Kept as fields so the public properties can read them after the dialog closes.
        /// </summary>
        TextBox m_noteEdit;
        ComboBox m_ackPermissionCombo;
        Button m_okButton;
        Button m_cancelButton;


    }
}
