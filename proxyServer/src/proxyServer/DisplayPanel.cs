/*
 * Groups an image panel, its stream window and the camera entity, so VideoStream can enable audio
 * and later release all three together.
 */
using AvigilonDotNet;

namespace proxyServer
{
    public class DisplayPanel
    {
        public ImagePanel m_imagePanel = null;
        public IStreamWindow stream;
        public IEntity streamEntity = null;

        public DisplayPanel(ImagePanel _imagePanel, IStreamWindow _stream, IEntity _streamEntity)
        {
            m_imagePanel = _imagePanel;
            stream = _stream;
            streamEntity = _streamEntity;
        }
    }

}
