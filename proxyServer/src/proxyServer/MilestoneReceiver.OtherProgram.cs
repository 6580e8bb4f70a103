/*
 * Keeps live-source state shared by all instances and the handlers that turn incoming live content
 * into an action entry and pass it on. The plain handler looks up the stream identifier in
 * ActionDetails.actionList and uses up the matching entry only if it is recorded and has a Related
 * id. It then detaches a handler and forwards the source to OnLiveContent. The engine and XL
 * handlers build the entry asynchronously instead, and log any exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VideoOS.Platform;
using VideoOS.Platform.Live;
using System.Windows.Controls;
using VideoOS.Platform.ConfigurationItems;
using Newtonsoft.Json;
using System.Configuration;
using VideoOS.Platform.Messaging;
using System.Windows.Forms;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using VideoOS.Platform.Data;
using proxyServer.models;
using Microsoft.ApplicationInsights.Extensibility;
using System.Net.Http;
using Serilog;
using Serilog.Sinks.File;
using VideoOS.Platform.Export;
using VideoOS.Platform.Util;
using System.Runtime.InteropServices;
using AvigilonNetSdk;
using System.Runtime.InteropServices.ComTypes;

namespace proxyServer
{
    public partial class MilestoneReceiver:Device
    {
        List<Item> camItems;
        /// <summary>
        /// These static fields are shared across every instance, so each receiver sees the same
        /// sources and flags.
        /// </summary>
        public static LiveSource rawLiveSource = null;
        public static LiveSource rawLiveSource_eng = null;
        public static LiveSource rawLiveSource_eg = null;
        public static LiveSource rawLiveSource_audio = null;
        public static LiveSource rawLiveSource_eg_XL = null;
        public static bool stopEvent = false;
        public static LiveSource eng_isPlayback = null;
        public static int counter;
        public void getCameraId()
        {
            
        }

        public MilestoneReceiver()
        {
            
            // Every new instance resets the shared static counter to zero.
            counter = 0;
            camItems = new List<Item>();
        }
        public static BackgroundPlayerControl videPlayerControl = null;

        public ActionListDetails getStreamIdentifier(string cameraId, List<ActionListDetails> actionList)
        {
   
            
            // Returns the first entry whose Id equals cameraId, or null when none matches.
            return actionList.Where(x => x.Id == cameraId).FirstOrDefault();
        }
        
        public void RawLiveSource_LiveContentEvent(object sender, EventArgs e, String streamIdentifier,string uniqueId)
        {
            List<ActionListDetails> actionDetails = ActionDetails.actionList;
            // Takes the first entry with this StreamID, or null when none exists.
            var actionSetttingData = actionDetails.Where(n => n.StreamID == streamIdentifier).FirstOrDefault();

            // Any other case returns before any handler is detached, so this handler keeps firing
            // for later content.
            if (actionSetttingData != null && actionSetttingData.Recorded && actionSetttingData.Related != Guid.Empty)
            {
                // Removing the entry uses it up, so a later event with the same StreamID finds the
                // next match or none.
                actionDetails.Remove(actionSetttingData);
                ActionDetails.actionList = actionDetails;
            }
            else
                return;
            // In engine mode the engine handler is detached. Otherwise the logout and self-detach
            // happen only when the source has a camera list.
            if (Configuration.Instance.runInEngineMode)
                ((LiveSource)sender).LiveContentEvent -= RawLiveSource_LiveContentEvent_eng;
            else
            {
                if(((LiveSource)sender).Cameras != null)        
                {
                    PowerUser.security.LogoutServer();
                    ((LiveSource)sender).LiveContentEvent -= RawLiveSource_LiveContentEvent;
                }
            }
            OnLiveContent((LiveSource)sender, actionSetttingData);
        }
        
        public async void RawLiveSource_LiveContentEvent_eng(Object sender, EventArgs e)
        {
            // Reaching the 300-entry threshold is only logged and does not stop processing.
            if (MemoryHandler.packetCache.Count > 300)
                PluginDefinition.Log("Memory Full"+ MemoryHandler.packetCache.Count);
            // The method is async void, so exceptions are caught here rather than returned to the
            // event source.
            try
            {
                ActionListDetails actionSetttingData =  await CreateRunTimeENG((LiveSource)sender);

                OnLiveContent((LiveSource)sender, actionSetttingData);
            }
            catch (Exception err)
            {
                PluginDefinition.Log("Error RawLiveSource_LiveContentEvent_eng =" + err.Message.ToString());
            }
        }
        public async void RawLiveContentEvent_XL_eg(LiveContentEventArgs e, string cameraId)
        {
            try
            {   
                ActionListDetails actionSetttingData = await CreateRunTimeXL_eg(e,cameraId);
                OnLiveContentEvent(actionSetttingData,e);
            }
            catch (Exception err)
            {
                PluginDefinition.Log("RawLiveContentEvent_XL_eg :" + err.Message.ToString());
            }
        }
        /// <summary>
        /// Follows the same path as the video variant, CreateRunTimeXL_eg then OnLiveContentEvent,
        /// and differs only in its log prefix.
        /// </summary>
        public async void RawLiveContentEvent_XL_eg_audio(LiveContentEventArgs e, string cameraId)
        {
            try
            {
                ActionListDetails actionSetttingData = await CreateRunTimeXL_eg(e,cameraId);
                OnLiveContentEvent(actionSetttingData,e);
            }
            catch (Exception err)
            {
                PluginDefinition.Log("RawLiveContentEvent_XL_eg_audio :" + err.Message.ToString());
            }
        }
    }
}
