/*
 * A checked list box that lists every value of an enum type except those given to be ignored.
 * Selection returns the checked values or replaces the whole checked set, while CheckAll and
 * CheckNone tick or clear every item. The list's SelectedIndexChanged is passed on to subscribers
 * as ValueChanged.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;

namespace DemoApp
{
    public class EnumListSelector<EnumT> : CheckedListBox
    {
        /// <summary>
        /// ignoredValues must not be null, because Contains is called on it for every enum value.
        /// </summary>
        public EnumListSelector( List<EnumT> ignoredValues ):base()
        {
            // A single click toggles an item's check box, instead of needing one click to select
            // it and a second to check it.
            CheckOnClick = true;
            this.Location = new Point(0, 0 );
            this.Size = this.Size;

            this.SelectedIndexChanged += new EventHandler(OnSelectedIndexChanged_);

            // Items appear in the order Enum.GetValues returns them, which is sorted by underlying
            // value.
            foreach ( EnumT value in Enum.GetValues( typeof( EnumT ) ) )
            {
                if (!ignoredValues.Contains(value))
                {
                    Items.Add(value);  // Enum.GetValues is written to be static, thats why we use type
                }
            }
        }

        public List<EnumT> Selection 
        {
            get
            {
                List<EnumT> list = new List<EnumT>();
                // CheckedItems follows list order, so the result is ordered by underlying value,
                // not by the order the items were clicked.
                for (int i = 0; i < CheckedItems.Count; ++i)
                {
                    list.Add( (EnumT)CheckedItems[i]);
                }
                return list;
            }

            set
            {
                // Makes the checked set match value exactly: listed items are checked and all
                // others cleared, while values that are not in the list are ignored.
                for (int i = 0; i < Items.Count; ++i)
                {
                    if (value.Contains((EnumT)Items[i]))
                    {
                        SetItemChecked(i, true);
                    }
                    else
                    {
                        SetItemChecked(i, false);
                    }
                }
            }
        }

        public void CheckAll()
        {
            for (int i = 0; i < Items.Count; ++i)
            {
                    SetItemChecked(i, true);
            }
        }

        public void CheckNone()
        {
            for (int i = 0; i < Items.Count; ++i)
            {
                SetItemChecked(i, false);
            }
        }

        void OnSelectedIndexChanged_(object sender, EventArgs args)
        {
            // Only the selected-index change is passed on, with the original sender and arguments;
            // item check events are not subscribed to.
            if (ValueChanged != null)
            {
                ValueChanged(sender, args);
            }
        }

        public event EventHandler ValueChanged;
    }      
}
