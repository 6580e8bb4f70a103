/*
 * An untitled dialog that asks for a single note. The constructor lays out a label, a text box and
 * Ok and Cancel buttons at fixed positions. Each button sets DialogResult before closing, so the
 * caller can check the outcome of ShowDialog and then read the text through Note.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using AvigilonDotNet;

namespace DemoApp
{    
    public class AlarmNoteForm : System.Windows.Forms.Form
    {
        public AlarmNoteForm()
        {
            this.Size = new Size(300, 200);

            Label noteLabel = new Label();
            noteLabel.Location = new Point(10, 40);
            noteLabel.Text = "Note:";
            noteLabel.AutoSize = true;
            this.Controls.Add(noteLabel);

            m_noteEdit = new TextBox();
            m_noteEdit.Location = new Point(150, 40);
            this.Controls.Add(m_noteEdit);

            //
            // Ok
            //
            m_okButton = new Button();
            // The x position is taken from the form's Right during construction, minus the
            // button's width at that moment.
            m_okButton.Location = new Point(this.Right - 10 - m_okButton.Width, 70);
            m_okButton.Text = "Ok";
            m_okButton.Click += new EventHandler(OkButtonClick_);
            this.Controls.Add(m_okButton);
            //
            // Cancel
            //

            m_cancelButton = new Button();
            // Cancel's right edge ends 10 pixels left of Ok's left edge, as long as both buttons
            // have the same width.
            m_cancelButton.Location = new Point(this.Right - 20 - 2 * m_okButton.Width, 70);
            m_cancelButton.Text = "Cancel";
            m_cancelButton.AutoSize = true;
            m_cancelButton.Click += new EventHandler(CancelButtonClick_);
            this.Controls.Add(m_cancelButton);

        }

        public string Note
        {
            // Read after the dialog closes to get whatever was typed; an empty string if nothing
            // was entered.
            get { return m_noteEdit.Text; }
        }



        void OkButtonClick_(Object obj, EventArgs e)
        {
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        void CancelButtonClick_(Object obj, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        TextBox m_noteEdit;
        Button m_okButton;
        Button m_cancelButton;
    }
}
