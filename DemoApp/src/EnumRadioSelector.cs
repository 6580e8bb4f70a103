/*
 * A user control that shows one radio button per value of an enum type, laid out in a grid with a
 * fixed number of buttons per row. All the buttons share one container, so checking one clears the
 * others. The first value starts checked. Value reads or sets the choice through each button's
 * Tag, and every CheckedChanged is passed on as ValueChanged.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Drawing;
using AvigilonDotNet;


namespace DemoApp
{
    public class EnumRadioSelector<EnumT> : UserControl
    {
        public event EventHandler ValueChanged;

        public EnumRadioSelector(int numRadioPerRow, int colSpacing)
        {
            m_radioButtons = new List<RadioButton>();
            // Only the first button created gets true, which makes the first enum value the
            // default.
            bool bChecked = true;
            int col = 0;
            int row = 0;
            foreach (EnumT val in Enum.GetValues(typeof(EnumT)))
            {
                RadioButton radioButton = new RadioButton();
                // Cells are colSpacing wide and 20 pixels tall: with 3 per row and a spacing of
                // 100, the fifth value (col 1, row 1) lands at (100, 20).
                radioButton.Location = new Point(col * colSpacing, row * 20);
                radioButton.AutoSize = true;
                radioButton.Tag = val;
                radioButton.Text = val.ToString();
                radioButton.Checked = bChecked;
                bChecked = false;
                // CheckedChanged fires on both the button being cleared and the one being checked,
                // so a single change of choice raises ValueChanged twice, once with each button as
                // sender.
                radioButton.CheckedChanged += new EventHandler(CheckedChanged);
                m_radioButtons.Add(radioButton);
                Controls.Add(radioButton);
                ++col;
                if (col >= numRadioPerRow)
                {
                    col = 0;
                    ++row;
                }
            }
            // row is incremented after each full row, so 5 values at 3 per row end at row 1
            // (height 45), and 3 values at 3 per row also end at row 1.
            Height =  (row + 1) * 20 + 5;
            Width = numRadioPerRow * colSpacing;
        }

        void CheckedChanged(object sender, EventArgs e)
        {
            if (ValueChanged != null)
            {
                ValueChanged(sender, e);
            }
        }
     
        public EnumT Value
        {
            get
            {
                foreach (RadioButton button in m_radioButtons)
                {
                    if (button.Checked)
                    {
                        return (EnumT)button.Tag;
                    }
                }
                // When no button is checked, the first value is returned; an enum with no values
                // would leave the list empty and make this index fail.
                return (EnumT)m_radioButtons[0].Tag;
            }
            set
            {
                foreach (RadioButton button in m_radioButtons)
                {
                    // Tag holds the boxed enum value, so Equals compares by value; when nothing
                    // matches, the current check is left as it was.
                    if (button.Tag.Equals(value))
                    {
                        button.Checked = true;
                        return;
                    }
                }
                return;
            }
        }


        /// <summary>
        /// Holds the buttons in Enum.GetValues order, so index 0 is always the default value.
        /// </summary>
        List<RadioButton> m_radioButtons;
    }

      
}
