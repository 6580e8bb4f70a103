/*
 * Drives one camera item through the VideoOS platform messaging API. Pan, tilt, zoom, rectangle
 * and center requests become control messages addressed to the camera's FQID, and preset requests
 * trigger one of the camera's child items. PtzCmd first checks the camera's "PTZ" property, then
 * hands the action string to StartMoveNew, which does the actual sending. PresetCmd refreshes the
 * presets list from the camera's children and only then picks one by its one-based position, so
 * that list field is the state shared between the two steps.
 */
using System;
using System.Collections.Generic;
using VideoOS.Platform;
using VideoOS.Platform.Messaging;

namespace proxyServer.Milestone
{
    /// <summary>
    /// PTZ control and preset management for a camera item.
    /// </summary>
    public class PtzPreset
    {
        /// <summary>
        /// The camera item that every command is addressed to; set once, by the constructor.
        /// </summary>
        private Item _camera;
        /// <summary>
        /// Rebuilt by ListPresets on each preset request and read by PresetChange; null when the
        /// camera has no children.
        /// </summary>
        private List<Item> presets = new List<Item>();

        public PtzPreset(Item selectItem)
        {
            _camera = selectItem;
        }

        /// <summary>
        /// PTZ command with optional momentSpeed (maps to Milestone PTZMoveCommand for single-step pan/tilt)
        /// </summary>
        public string PtzCmd(string action, double momentSpeed, string rectanglePTZ)
        {
            return DoPTZ(action, momentSpeed, rectanglePTZ);
        }

        /// <summary>
        /// called by the client, will perform the correct action then
        /// </summary>
        public string PresetCmd(string argument)
        {
            return DoPreset(argument);
        }

        private string DoPTZ(string action, double momentSpeed, string rectanglePTZ)
        {
            string ptz = "No";
            // TryGetValue sets ptz to null when the property is missing, so a camera without a
            // "PTZ" entry is reported as unsupported, the same as one marked with anything other
            // than "Yes".
            _camera.Properties.TryGetValue("PTZ", out ptz);
            if (ptz == "Yes")
            {
                double pan = 0, tilt = 0, zoomSpeed = 0;
                double panSpeed = momentSpeed, tiltSpeed = momentSpeed, zoomSpeedVal = momentSpeed;

                // Action codes come from the client, and "Z%2B" is the URL-encoded form of "Z+",
                // handled the same way. Actions not listed here, such as UPLEFT, RECTANGLE or
                // CENTER, pass through unchanged to StartMoveNew.
                switch (action)
                {
                    case "Z+":
                    case "Z%2B":
                        zoomSpeed = 0.1;
                        break;
                    case "Z-":
                        zoomSpeed = -0.1;
                        break;
                    case "R":
                        pan = 0.1;
                        break;
                    case "L":
                        pan = -0.1;
                        break;
                    case "U":
                        tilt = -0.1;
                        break;
                    case "D":
                        tilt = 0.1;
                        break;
                    case "STOP":
                        zoomSpeed = 0;
                        pan = 0;
                        tilt = 0;
                        break;
                    // A zoom-stop is rewritten to STOP, so nothing is sent below.
                    case "Z+_STOP":
                    case "Z%2B_STOP":
                        action = "STOP";
                        break;
                }

                // STOP sends no message at all, yet the method still returns "Ptz success".
                if (action != "STOP")
                {
                    var startCommand = new PTZMoveStartCommandData2
                    {
                        Pan = pan,
                        Tilt = tilt,
                        Zoom = zoomSpeed,
                        PanSpeed = panSpeed,
                        TiltSpeed = tiltSpeed,
                        ZoomSpeed = zoomSpeedVal
                    };
                    // The move is carried out by StartMoveNew from the action string alone; for an
                    // action it does not recognise, nothing is sent but this method still reports
                    // success.
                    StartMoveNew(action, rectanglePTZ);
                }

                return ("Ptz success");
            }
            else
            {
                return ("Ptz not support");
            }
        }

        private string DoPreset(string action)
        {
            // ListPresets must run first, because it refreshes the presets field that PresetChange
            // indexes into.
            if (ListPresets() == null)
            {
                return "No presets found";
            }
            else
            {
                return PresetChange(action);
            }
        }

        //for pantilt
        private void StartMove(PTZMoveStartCommandData2 data)
        {
            EnvironmentManager.Instance.SendMessage(new Message(MessageId.Control.PTZMoveStartCommand, data), _camera.FQID);
            // The stop is sent straight after the start, within the same call.
            EnvironmentManager.Instance.SendMessage(new Message(MessageId.Control.PTZMoveStopCommand), _camera.FQID);
        }

        // New one PTZ control
        private void StartMoveNew(string action, string rectanglePTZ)
        {
            // Maps the action string to one platform message for the camera. Rectangle and center
            // payloads are parsed from the JSON in rectanglePTZ; when the action differs or the
            // JSON is empty, the payload stays default-constructed, and for RECTANGLE or CENTER it
            // is sent in that state.
            PTZRectangleCommandData PTZRectangleCommandData = new PTZRectangleCommandData();
            if (action == "RECTANGLE" && !string.IsNullOrEmpty(rectanglePTZ))
            {
                System.Web.Script.Serialization.JavaScriptSerializer _mySeralize = new System.Web.Script.Serialization.JavaScriptSerializer();
                // Each of Left, Top, Right, Bottom, RefHeight and RefWidth must be present,
                // because a missing key throws KeyNotFoundException. An empty value becomes 0; any
                // other value is turned to text and read back by Double.Parse under the current
                // culture.
                System.Collections.Generic.IDictionary<string, dynamic> rectangelList = (System.Collections.Generic.IDictionary<string, dynamic>)_mySeralize.DeserializeObject(rectanglePTZ.ToString());
                PTZRectangleCommandData.Left = !string.IsNullOrEmpty(rectangelList["Left"].ToString()) ? Double.Parse(rectangelList["Left"].ToString()) : 0;
                PTZRectangleCommandData.Top = !string.IsNullOrEmpty(rectangelList["Top"].ToString()) ? Double.Parse(rectangelList["Top"].ToString()) : 0;
                PTZRectangleCommandData.Right = !string.IsNullOrEmpty(rectangelList["Right"].ToString()) ? Double.Parse(rectangelList["Right"].ToString()) : 0;
                PTZRectangleCommandData.Bottom = !string.IsNullOrEmpty(rectangelList["Bottom"].ToString()) ? Double.Parse(rectangelList["Bottom"].ToString()) : 0;
                PTZRectangleCommandData.RefHeight = !string.IsNullOrEmpty(rectangelList["RefHeight"].ToString()) ? Double.Parse(rectangelList["RefHeight"].ToString()) : 0;
                PTZRectangleCommandData.RefWidth = !string.IsNullOrEmpty(rectangelList["RefWidth"].ToString()) ? Double.Parse(rectangelList["RefWidth"].ToString()) : 0;
            }

            PTZCenterCommandData PTZCenterCommandData = new PTZCenterCommandData();
            if (action == "CENTER" && !string.IsNullOrEmpty(rectanglePTZ))
            {
                System.Web.Script.Serialization.JavaScriptSerializer _mySeralize = new System.Web.Script.Serialization.JavaScriptSerializer();
                // The same rules as for the rectangle apply: CenterX, CenterY, RefHeight, RefWidth
                // and Zoom are all required keys, and an empty value becomes 0.
                System.Collections.Generic.IDictionary<string, dynamic> CenterList = (System.Collections.Generic.IDictionary<string, dynamic>)_mySeralize.DeserializeObject(rectanglePTZ.ToString());
                PTZCenterCommandData.CenterX = !string.IsNullOrEmpty(CenterList["CenterX"].ToString()) ? Double.Parse(CenterList["CenterX"].ToString()) : 0;
                PTZCenterCommandData.CenterY = !string.IsNullOrEmpty(CenterList["CenterY"].ToString()) ? Double.Parse(CenterList["CenterY"].ToString()) : 0;
                PTZCenterCommandData.RefHeight = !string.IsNullOrEmpty(CenterList["RefHeight"].ToString()) ? Double.Parse(CenterList["RefHeight"].ToString()) : 0;
                PTZCenterCommandData.RefWidth = !string.IsNullOrEmpty(CenterList["RefWidth"].ToString()) ? Double.Parse(CenterList["RefWidth"].ToString()) : 0;
                PTZCenterCommandData.Zoom = !string.IsNullOrEmpty(CenterList["Zoom"].ToString()) ? Double.Parse(CenterList["Zoom"].ToString()) : 0;
            }

            // Directional and zoom actions send a named PTZMoveCommand with SendMessage, while
            // RECTANGLE and CENTER go out with PostMessage. Actions outside these cases, including
            // STOP, send nothing.
            switch (action)
            {
                case "Z+":
                case "Z%2B":
                    {
                        Message message1 = new Message(MessageId.Control.PTZMoveCommand, "ZoomIn");
                        EnvironmentManager.Instance.SendMessage(message1, _camera.FQID);
                    }
                    break;
                case "Z-":
                    {
                        Message message2 = new Message(MessageId.Control.PTZMoveCommand, "ZoomOut");
                        EnvironmentManager.Instance.SendMessage(message2, _camera.FQID);
                    }
                    break;
                case "R":
                    {
                        Message message3 = new Message(MessageId.Control.PTZMoveCommand, "Right");
                        EnvironmentManager.Instance.SendMessage(message3, _camera.FQID);
                    }
                    break;
                case "L":
                    {
                        Message message4 = new Message(MessageId.Control.PTZMoveCommand, "Left");
                        EnvironmentManager.Instance.SendMessage(message4, _camera.FQID);
                    }
                    break;
                case "U":
                    {
                        Message message5 = new Message(MessageId.Control.PTZMoveCommand, "Up");
                        EnvironmentManager.Instance.SendMessage(message5, _camera.FQID);
                    }
                    break;
                case "D":
                    {
                        Message message6 = new Message(MessageId.Control.PTZMoveCommand, "Down");
                        EnvironmentManager.Instance.SendMessage(message6, _camera.FQID);
                    }
                    break;

                case "UPLEFT":
                    {
                        Message message61 = new Message(MessageId.Control.PTZMoveCommand, "UpLeft");
                        EnvironmentManager.Instance.SendMessage(message61, _camera.FQID);
                    }
                    break;
                case "UPRIGHT":
                    {
                        Message message62 = new Message(MessageId.Control.PTZMoveCommand, "UpRight");
                        EnvironmentManager.Instance.SendMessage(message62, _camera.FQID);
                    }
                    break;
                case "DOWNLEFT":
                    {
                        Message message63 = new Message(MessageId.Control.PTZMoveCommand, "DownLeft");
                        EnvironmentManager.Instance.SendMessage(message63, _camera.FQID);
                    }
                    break;
                case "DOWNRIGHT":
                    {
                        Message message64 = new Message(MessageId.Control.PTZMoveCommand, "DownRight");
                        EnvironmentManager.Instance.SendMessage(message64, _camera.FQID);
                    }
                    break;

                case "RECTANGLE":
                    {
                        EnvironmentManager.Instance.PostMessage(new Message(MessageId.Control.PTZRectangleCommand, PTZRectangleCommandData), _camera.FQID);
                    }
                    break;
                case "CENTER":
                    {
                        EnvironmentManager.Instance.PostMessage(new Message(MessageId.Control.PTZCenterCommand, PTZCenterCommandData), _camera.FQID);
                    }
                    break;
            }
        }

        private void StopMove(PTZMoveStartCommandData2 data)
        {
            // Sends a move stop built with the camera FQID and the given move data.
            EnvironmentManager.Instance.SendMessage(new Message(MessageId.Control.PTZMoveStopCommand, _camera.FQID, data), _camera.FQID);
        }

        /// <summary>
        /// get all presets for using by client. each selected preset will be called separately
        /// </summary>
        public List<Item> ListPresets()
        {
            // Every child item of the camera is treated as a preset, in the order GetChildren
            // returns them.
            var items = _camera.GetChildren();
            if (items == null || items.Count == 0)
            {
                // With no children, the field becomes null and null is returned, which DoPreset
                // reports as "No presets found".
                presets = null;
                return presets;
            }

            presets = new List<Item>();
            foreach (var child in items)
            {
                presets.Add(child);
            }
            return presets;
        }

        private string PresetChange(string action)
        {
            int index;
            // A non-numeric argument falls back to preset 1.
            if (!int.TryParse(action, out index))
            {
                index = 1;
            }
            Item selectedPreset = null;
            // Positions are one-based: "3" picks presets[2], while "0", a negative number or a
            // number above the count matches nothing and yields "Selected preset not available".
            if (presets != null && presets.Count > 0 && index > 0 && presets.Count >= index)
            {
                selectedPreset = presets[index - 1];
            }

            string retMessage = "Selected preset not available";
            if (selectedPreset != null)
            {
                TriggerPreset(selectedPreset);
                retMessage = "Preset triggered";
            }

            return retMessage;
        }

        private static void TriggerPreset(Item item)
        {
            // A preset is activated by sending TriggerCommand to the preset item's own FQID, not
            // to the camera's.
            Message startPresetCommand = new Message(MessageId.Control.TriggerCommand);
            EnvironmentManager.Instance.SendMessage(startPresetCommand, item.FQID);
        }
    }
}
