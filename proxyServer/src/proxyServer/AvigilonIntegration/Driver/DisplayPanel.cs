/*
 * Holds an ImagePanel, an IStreamWindow and an IEntity passed to the constructor, each exposed as
 * a settable property with no further logic.
 */
using AvigilonDotNet;

namespace proxyServer.AvigilonIntegration.Driver
{
    public class DisplayPanel
    {
        public DisplayPanel(ImagePanel imagePanel, IStreamWindow stream, IEntity streamEntity)
        {
            this.ImagePanel = imagePanel;
            this.Stream = stream;
            this.StreamEntity = streamEntity;
        }

        public ImagePanel ImagePanel { get; set; }
        public IStreamWindow Stream { get; set; }
        public IEntity StreamEntity { get; set; }
    }
}
