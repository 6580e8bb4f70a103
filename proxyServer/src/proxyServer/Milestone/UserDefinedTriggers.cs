/*
 * Discovers user-defined trigger events under a server item and finds one of them by id or name.
 * The results live in static lists, so every caller shares them. TriggerInfo rebuilds the lists,
 * while GetSelectedTrigger loads them on first use and afterwards keeps answering from them
 * without reloading.
 */
using System;
using System.Collections.Generic;
using VideoOS.Platform;
using VideoOS.Platform.Data;
using VideoOS.Platform.Messaging;

namespace proxyServer.Milestone
{
    public class UserDefinedTriggers
    {
        public class Trigger
        {
            public string name;
            public Guid id;
        }

        /// <summary>
        /// Runs parallel to triggerList and holds the platform item behind each Trigger, in the
        /// same order.
        /// </summary>
        private static List<Item> allTriggerList;
        private static List<Trigger> triggerList;
       
        /// <summary>
        /// Clears both lists, then searches the server's direct children for a TriggerEvent item
        /// whose server type is "XPCO"; if several match, the last one is used. Returns
        /// triggerList, which is empty when nothing matches.
        /// </summary>
        internal static Object TriggerInfo(Item serverItem)
        {
            allTriggerList = new List<Item>();
            triggerList = new List<Trigger>();
            var rootItems = serverItem.GetChildren();

            VideoOS.Platform.Item sites = null;
            foreach (var itemIndex in rootItems)
            {
                if (itemIndex.FQID.Kind == VideoOS.Platform.Kind.TriggerEvent && itemIndex.FQID.ServerId.ServerType == "XPCO")
                {
                    sites = itemIndex;
                }
            }

            if (sites != null)
            {
                List<Item> sitesItem = sites.GetChildren();
                // Keyed by ObjectId so that an item seen twice is listed once; the dictionary is
                // local, so the check applies only within one scan.
                Dictionary<Guid, Item> triggers = new Dictionary<Guid, Item>();
                FindAllUserDefinedTriggers(sitesItem, triggers);
            }
            return triggerList;
        }
       
        /// <summary>
        /// Scans only the given items, not their children, and appends each non-folder TriggerEvent
        /// to both static lists.
        /// </summary>
        static List<Trigger> FindAllUserDefinedTriggers(List<Item> items, Dictionary<Guid, Item> triggers)
        {
            foreach (Item item in items)
            {
                // Filter all user defined triggers
                if (item.FQID.Kind == Kind.TriggerEvent && item.FQID.FolderType == FolderType.No)
                {
                    if (!triggers.ContainsKey(item.FQID.ObjectId))
                    {
                        triggers[item.FQID.ObjectId] = item;
                        Trigger trigger = new Trigger {
                            name = item.Name,
                            id = item.FQID.ObjectId
                        };
                        triggerList.Add(trigger);
                        allTriggerList.Add(item);
                    }
                }
            }
            return triggerList;
        }

        internal static VideoOS.Platform.Item GetSelectedTrigger(Guid triggerId, string triggerName, VideoOS.Platform.Item serverItem)
        {
            // With a loaded list, a non-empty id takes priority over the name; names must match
            // exactly, and the first match is returned.
            if (triggerList != null && triggerList.Count > 0) {
                if (Guid.Empty != triggerId)
                {
                    return allTriggerList.Find(tl => tl.FQID.ObjectId == triggerId);
                }
                if (!string.IsNullOrEmpty(triggerName))
                {
                    return allTriggerList.Find(tl => tl.Name == triggerName);
                }
                return null;
            }
            // On an empty list the triggers are loaded and the method calls itself once; if
            // loading finds none it returns null instead, so the recursion ends.
            TriggerInfo(serverItem);
            if (triggerList.Count == 0)
            {
                return null;
            }
            return GetSelectedTrigger(triggerId, triggerName, serverItem);
            
        }

        internal bool TriggerAction(VideoOS.Platform.Item serverItem)
        {
            // Fires the given item with TriggerCommand and returns true whatever the outcome.
            Message startPresetCommand = new Message(MessageId.Control.TriggerCommand);
            EnvironmentManager.Instance.SendMessage(startPresetCommand, serverItem.FQID);
            return true;
        }
    }
}
