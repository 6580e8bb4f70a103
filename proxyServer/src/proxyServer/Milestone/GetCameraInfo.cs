/*
 * Walks a server Item's child tree to build a DeviceInfo. It takes hardware properties from a
 * recorder server, user-defined trigger outputs, and every camera under each recorder with a
 * running channel number. CameraInfo and GetCameraList do the same walk: CameraInfo keeps its
 * results in static fields, while GetCameraList returns a separately built DeviceInfo. Both reset
 * the static lists and counter that FindAllCameras and FindAllUserDefinedTriggers append to, so
 * the helpers must run only after such a reset. GetSelectedCamera and GetSelectedCameraList rerun
 * CameraInfo and then read allCameraList.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using VideoOS.Platform;

namespace proxyServer.Milestone
{
    public class GetCameraInfo : UserDefinedTriggers
    {
        /// <summary>
        /// Accumulator that FindAllCameras appends to and returns, including entries from its
        /// recursive calls.
        /// </summary>
        private static List<CameraList> cameraList;
        /// <summary>
        /// Every camera Item found since the last reset, across all recorders. GetSelectedCamera
        /// searches this list.
        /// </summary>
        public static List<Item> allCameraList;
        private static List<Item> allRecorderList;
        private static List<CameraList> allRecorderCameraList;
        /// <summary>
        /// Shared across recorders within one walk. If recorder A has two cameras they get 0 and 1,
        /// and recorder B's first camera gets 2.
        /// </summary>
        private static int channelId = 0;
        private static List<Item> allTriggerList;
        private static List<UserDefinedTriggers.Trigger> triggerList;
        /// <summary>
        /// Result of the last CameraInfo call. It is null when there was no server item or no
        /// recorder.
        /// </summary>
        private static DeviceInfo deviceInfo;

        internal static dynamic CameraInfo(Item serverItem)
        {
            channelId = 0;
            cameraList = new List<CameraList>();
            allCameraList = new List<Item>();
            allTriggerList = new List<Item>();
            triggerList = new List<UserDefinedTriggers.Trigger>();
            deviceInfo = new DeviceInfo();
            allRecorderList = new List<Item>();
            allRecorderCameraList = new List<CameraList>();
            if (serverItem != null)
            {
                List<Item> serverItems = serverItem.GetChildren();
                Item recorderItem = null;
                Item triggerItem = null;
                // Recorders are children of kind Server with type "XPCORS", and the trigger root
                // is a TriggerEvent with type "XPCO". If several match, the last one wins for
                // recorderItem and triggerItem, while allRecorderList keeps every recorder.
                foreach (Item item in serverItems)
                {
                    if (item.FQID.Kind == Kind.Server && item.FQID.ServerId.ServerType == "XPCORS")
                    {
                        recorderItem = item;
                        allRecorderList.Add(item);
                    }

                    if (item.FQID.Kind == Kind.TriggerEvent && item.FQID.ServerId.ServerType == "XPCO")
                    {
                        triggerItem = item;
                    }
                }

                // With no recorder, the method returns null and the static lists stay at their
                // freshly reset, empty state.
                if (recorderItem == null)
                {
                    deviceInfo = null;
                    return deviceInfo;
                }

                dynamic _jObject = new JObject();
                // A recorder was found, so recorderItem is set here.
                List<KeyValuePair<string, string>> hardwareProperties = recorderItem.Properties.ToList();
                // List.Find returns a default KeyValuePair when the key is missing, whose Value is
                // null, so an absent property becomes a null JSON value.
                _jObject.macAddress = hardwareProperties.Find(x => x.Key == "MacAddress").Value;
                _jObject.model = hardwareProperties.Find(x => x.Key == "ProductName").Value;
                _jObject.serialNumber = hardwareProperties.Find(x => x.Key == "Guid").Value;
                _jObject.fwVersion = hardwareProperties.Find(x => x.Key == "ProductVersion").Value;
                recorderItem.GetChildren();
                // Passed to FindAllCameras as the seen-camera set and shared by all recorders, so
                // a camera ObjectId found under two recorders is listed only once.
                Dictionary <Guid, Item> triggers = new Dictionary<Guid, Item>();
                if (triggerItem != null)
                {
                    List<Item> triggerItems = triggerItem.GetChildren();
                    Dictionary<Guid, Item> allTriggers = new Dictionary<Guid, Item>();
                    // IO is set only when a trigger root exists; otherwise it stays null. Only
                    // output is filled.
                    deviceInfo.IO = new IO()
                    {
                        output = FindAllUserDefinedTriggers(triggerItems, allTriggers)
                    };
                }

                foreach (Item recorderItem1 in allRecorderList)
                {
                    List<CameraList> camerasList = new List<CameraList>();
                    // Without this reset, cameras from earlier recorders would be appended again
                    // and their serverName overwritten with this recorder's name.
                    cameraList = new List<CameraList>();
                    List<CameraList> cameras = FindAllCameras(recorderItem1.GetChildren(), recorderItem1.FQID.ServerId.Id, triggers);
                    foreach (CameraList camera in cameras)
                    {
                        // The name is stamped after the walk because FindAllCameras receives only
                        // the recorder's id.
                        camera.serverName = recorderItem1.Name;
                        allRecorderCameraList.Add(camera);
                    }
                }
                deviceInfo.CameraList = allRecorderCameraList;
                deviceInfo.DeviceProperties = _jObject;
            }
            else
            {
                deviceInfo = null;
            }
            return deviceInfo;
        }

        /// <summary>
        /// Recurses into folder items. It takes a non-folder Camera only if its ParentId matches
        /// the recorder id and its ObjectId is not yet in allCameras. Other non-folder items are
        /// ignored. The recursive calls add to the same static list, so their return values are not
        /// needed.
        /// </summary>
        private static List<CameraList> FindAllCameras(List<Item> items, Guid recorderGuid, Dictionary<Guid, Item> allCameras)
        {
            foreach (Item item in items)
            {
                if (item.FQID.Kind == Kind.Camera && item.FQID.ParentId == recorderGuid && item.FQID.FolderType == FolderType.No)
                {
                    if (!allCameras.ContainsKey(item.FQID.ObjectId))
                    {
                        allCameras[item.FQID.ObjectId] = item;
                        CameraList camlist = new CameraList()
                        {
                            enabled = item.Enabled == true ? 1 : 0,
                            name = item.Name,
                            channelId = channelId,
                            sensorID = item.FQID.ObjectId,
                            sensorType = "Camera"
                        };
                        
                        cameraList.Add(camlist);
                        allCameraList.Add(item);
                        // The channel advances only for newly added cameras, so duplicates do not
                        // leave gaps.
                        channelId = channelId + 1;
                    }
                }
                else if ((item.FQID.FolderType != FolderType.No))
                {
                    FindAllCameras(item.GetChildren(), recorderGuid, allCameras);
                }
            }
            return cameraList;
        }

        /// <summary>
        /// Scans a single level without recursing into folders, keeps the first item per ObjectId,
        /// and appends to the static triggerList.
        /// </summary>
        private static List<Trigger> FindAllUserDefinedTriggers(List<Item> items, Dictionary<Guid, Item> triggers)
        {
            foreach (Item item in items)
            {
                if (item.FQID.Kind == Kind.TriggerEvent && item.FQID.FolderType == FolderType.No && !triggers.ContainsKey(item.FQID.ObjectId))
                {
                    triggers[item.FQID.ObjectId] = item;
                    UserDefinedTriggers.Trigger trigger = new UserDefinedTriggers.Trigger()
                    {
                        name = item.Name,
                        id = item.FQID.ObjectId
                    };
                    triggerList.Add(trigger);
                    allTriggerList.Add(item);
                }
            }
            return triggerList;
        }

        /// <summary>
        /// Rebuilds all static state through CameraInfo on every call, then matches by ObjectId.
        /// Returns null if there is no recorder or no match.
        /// </summary>
        internal static Item GetSelectedCamera(Guid cameraNo, Item serverItem)
        {
            if (CameraInfo(serverItem) != null)
            {
                return allCameraList.Find(c => c.FQID.ObjectId == cameraNo);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns the static list object itself. A later CameraInfo or GetCameraList call assigns
        /// a new list, so a reference already returned keeps its contents.
        /// </summary>
        internal static List<Item> GetSelectedCameraList(Item serverItem)
        {
            if (CameraInfo(serverItem) != null)
            {
                return allCameraList;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Builds a fresh DeviceInfo in local lists and resets the static lists that FindAllCameras
        /// and FindAllUserDefinedTriggers add to.
        /// </summary>
        internal static dynamic GetCameraList(Item serverItem)
        {
            DeviceInfo reslt = new DeviceInfo();
            // This local shadows the static field, which is why the static field is written as
            // GetCameraInfo.cameraList.
            List<CameraList> cameraList = new List<CameraList>();
            List<Item> allRecorderList = new List<Item>();
            channelId = 0;
            GetCameraInfo.cameraList = new List<CameraList>();
            allCameraList = new List<Item>();
            allTriggerList = new List<Item>();
            triggerList = new List<UserDefinedTriggers.Trigger>();
            if (serverItem != null)
            {
                List<Item> serverItems = serverItem.GetChildren();
                Item recorderItem = null;
                Item triggerItem = null;
                foreach (Item item in serverItems)
                {
                    if (item.FQID.Kind == Kind.Server && item.FQID.ServerId.ServerType == "XPCORS")
                    {
                        recorderItem = item;
                        allRecorderList.Add(item);
                    }

                    if (item.FQID.Kind == Kind.TriggerEvent && item.FQID.ServerId.ServerType == "XPCO")
                    {
                        triggerItem = item;
                    }
                }

                if (recorderItem == null)
                {
                    // This path leaves the static deviceInfo from a previous CameraInfo call
                    // untouched.
                    return null;
                }

                dynamic _jObject = new JObject();
                List<KeyValuePair<string, string>> hardwareProperties = recorderItem.Properties.ToList();
                _jObject.macAddress = hardwareProperties.Find(x => x.Key == "MacAddress").Value;
                _jObject.model = hardwareProperties.Find(x => x.Key == "ProductName").Value;
                _jObject.serialNumber = hardwareProperties.Find(x => x.Key == "Guid").Value;
                _jObject.fwVersion = hardwareProperties.Find(x => x.Key == "ProductVersion").Value;
                recorderItem.GetChildren();
                Dictionary<Guid, Item> triggers = new Dictionary<Guid, Item>();
                if (triggerItem != null)
                {
                    List<Item> triggerItems = triggerItem.GetChildren();
                    Dictionary<Guid, Item> allTriggers = new Dictionary<Guid, Item>();
                    reslt.IO = new IO()
                    {
                        output = FindAllUserDefinedTriggers(triggerItems, allTriggers)
                    };
                }

                foreach (Item recorderItem1 in allRecorderList)
                {
                    List<CameraList> camerasList = new List<CameraList>();
                    // The returned list is the static cameraList, which is cleared before each
                    // recorder so it holds only this recorder's cameras.
                    GetCameraInfo.cameraList = new List<CameraList>();
                    List<CameraList> cameras = FindAllCameras(recorderItem1.GetChildren(), recorderItem1.FQID.ServerId.Id, triggers);
                    foreach (CameraList camera in cameras)
                    {
                        camera.serverName = recorderItem1.Name;
                        cameraList.Add(camera);
                    }
                }
                reslt.CameraList = cameraList;
                reslt.DeviceProperties = _jObject;
            }
            else
            {
                // Unlike the no-recorder path, a null server item also clears the static
                // deviceInfo.
                deviceInfo = null;
                reslt = null;
            }
            return reslt;
        }

        /// <summary>
        /// DeviceProperties is a JObject with macAddress, model, serialNumber and fwVersion taken
        /// from the recorder's properties.
        /// </summary>
        internal class DeviceInfo
        {
            public List<CameraList> CameraList { get; set; }
            public dynamic DeviceProperties { get; set; }
            public IO IO { get; set; }
        }

        /// <summary>
        /// The shown code fills only output, with user-defined triggers; input is left null.
        /// </summary>
        internal class IO
        {
            public List<Trigger> input { get; set; }
            public List<Trigger> output { get; set; }
        }
    }
}
