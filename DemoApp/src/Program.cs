using System;
using System.Windows.Forms;

namespace DemoApp
{
  static class Program
  {
    [STAThread]
    static void Main()
    {
      Application.Run( new InitForm() );
    }
  }
}
