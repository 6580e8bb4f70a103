namespace DemoApp
{
    using System.Collections.Generic;
    using System.Windows.Forms;
    using AvigilonDotNet;

    delegate void AddToListViewDelegate(List<ListViewItem> lviList);
    public delegate void DeviceHandler(object source, IDevice device);
    public delegate void EntityHandler(object source, IEntity entity);
    public delegate void ArchiveHandler(object source, IFileArchive archive);
    public delegate void NvrHandler(object source, INvr nvr);
    public delegate string GetInfoValue();
}
