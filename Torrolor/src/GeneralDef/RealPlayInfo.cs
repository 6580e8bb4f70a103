/*
 * Pairs a channel number with a panel index, both starting at -1.
 */
namespace GeneralDef
{
    public class RealPlayInfo
    {
        public int m_channel = -1;
        public int m_panelIndex = -1;
    }
}
