using System;
using System.Windows.Forms;

namespace DalviMex
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.Run(new DalviMex());
        }
    }
}
