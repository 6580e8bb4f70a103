using System.Windows.Forms;
using AvigilonDotNet;

namespace DemoApp
{
  /// <summary>
  /// Toolbar button that stands for one image panel mouse action.
  /// </summary>
  public class ImagePanelToolbarButton : ToolStripButton
  {
    public ImagePanelToolbarButton( string text, ImagePanelMouseAction operation )
      : base( text )
    {
      m_operation = operation;
    }

    public ImagePanelMouseAction TheOperation
    {
      get
      {
        return m_operation;
      }
    }

    private ImagePanelMouseAction m_operation;
  }
}
