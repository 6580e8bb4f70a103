/*
 * Builds a JSON-ready summary of an NVR's devices: every entity of every device goes into a list
 * keyed by a category name. The result is an ExpandoObject with a "device" summary plus one
 * property per category. Cameras are read through IEntityCamera, and other entity types are read
 * by reflection over several candidate property names. Reads that may throw go through SafeGet or
 * a catch, so one bad entity or property does not stop discovery.
 */
using AvigilonDotNet;
using Newtonsoft.Json;
using System;
using System.Dynamic;
using System.Collections.Generic;
using proxyServer.Common.DriverInterfaces;

namespace proxyServer.AvigilonIntegration.Driver
{
    public class DeviceInfo : IDeviceInfo
    {
        /// <summary>
        /// Input that is not an INvr, or an NVR that reports no devices, yields an anonymous object
        /// with an empty list and a nested success=false instead of the ExpandoObject shape.
        /// </summary>
        public object Discover(object nvrObj)
        {
            var nvr = nvrObj as INvr;
            if (nvr == null || nvr.HasDevices == false)
            {
                return new { devices = new List<object>(), success = new { success = false } };
            }

            // groups: key = GroupKey, value = List<object>
            var groups = new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);

            var devices = nvr.Devices;
            if (devices != null)
            {
                // Only cameras advance index, so cameras are numbered 0, 1, 2 in order across all
                // devices, while other entities use their name as index.
                int index = 0;
                foreach (var device in devices)
                {
                    var entities = device.Entities;
                    if (entities == null) continue;

                    foreach (var e in entities)
                    {
                        if (e == null) continue;

                        // decide group
                        var groupKey = GetGroupKey(e.Type);

                        if (!groups.TryGetValue(groupKey, out var list))
                        {
                            list = new List<object>();
                            groups[groupKey] = list;
                        }

                        if (e.Type == EntityType.Camera)
                        {
                            var e2 = e as IEntityCamera;
                            if (e2 != null)
                            {
                                list.Add(new
                                {
                                    index,
                                    name = e2.DisplayName,
                                    deviceId = e2.DeviceId,
                                    sourceName = SafeGet(() => device.Name),
                                    type = "Camera",
                                    isActive = e2.Enabled
                                });
                                index++;
                            }
                        }
                        else
                        {

                            // Each helper returns the first listed property that exists and is
                            // non-null, so a name falls back from DisplayName to Name to Id to
                            // Identifier; isActive becomes false when no property can be read.
                            var name = TryGetStringPropertyValue(e, "DisplayName", "Name", "Id", "Identifier");
                            var deviceId = TryGetStringPropertyValue(e, "DeviceId", "Id", "Identifier");
                            var isActive = TryGetBoolPropertyValue(e, "Enabled", "IsEnabled") ?? false;

                            list.Add(new
                            {
                                index = name,
                                name,
                                deviceId = deviceId,
                                sourceName = SafeGet(() => device.Name),
                                type = e.Type.ToString(),
                                isActive
                            });
                        }
                    }
                }
            }
            // count reads the device count again through SafeGet and gives 0 when it is null or
            // throws; the version read is not wrapped.
            var deviceInfo = new
            {
                success = true,
                name = SafeGet(() => nvr.Name),
                count = SafeGet(() => nvr.Devices?.Count) ?? 0,
                version = nvr.NvrSoftwareVersion.ToString()
            };

            // Group keys become property names next to "device", for example device, cameras and
            // inputs; the case-insensitive dictionary merges keys that differ only in case.
            dynamic result = new ExpandoObject();
            result.device = deviceInfo;

            foreach (var kv in groups)
            {
                ((IDictionary<string, object>)result)[kv.Key] = kv.Value;
            }
            return result;
        }

        // ---------- Helper methods ----------

        private static string? TryGetStringPropertyValue(object obj, params string[] propNames)
        {
            // Property names match case-insensitively, and a getter that throws or returns null
            // moves on to the next name. Example: DisplayName null and Name "Door 1" gives "Door
            // 1"; null means no name gave a value.
            if (obj == null) return null;
            var t = obj.GetType();
            foreach (var p in propNames)
            {
                var pi = t.GetProperty(p, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
                if (pi != null)
                {
                    try
                    {
                        var value = pi.GetValue(obj, null);
                        if (value != null) return value.ToString();
                    }
                    catch
                    {
                        // ignore reflection issues
                    }
                }
            }
            return null;
        }

        private static bool? TryGetBoolPropertyValue(object obj, params string[] propNames)
        {
            if (obj == null) return null;
            var t = obj.GetType();
            foreach (var p in propNames)
            {
                var pi = t.GetProperty(p, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
                if (pi != null)
                {
                    try
                    {
                        var value = pi.GetValue(obj, null);
                        // A value that is not a bool counts only if its text parses as a bool,
                        // such as "True" or "false"; otherwise the next name is tried.
                        if (value is bool b) return b;
                        if (value != null && bool.TryParse(value.ToString(), out var parsed)) return parsed;
                    }
                    catch
                    {
                        // ignore
                    }
                }
            }
            return null;
        }

        private static T SafeGet<T>(Func<T> getter)
        {
            try
            {
                // Any exception gives default(T), which is null for strings and nullable counts.
                return getter();
            }
            catch
            {
                return default(T);
            }
        }

        // Map EntityType to a group key string.
        // If you need to handle more enum values, extend these mappings.
        private static string GetGroupKey(EntityType type)
        {
            // fallback: use enum name in lowercase + "s"
            var name = type.ToString().ToLowerInvariant();

            // explicit mappings for common categories
            switch (name)
            {
                // The switch compares the lowercased enum name, so Camera becomes "cameras"; a
                // name not listed gets an "s" added, so "door" would give "doors".
                case "camera":
                    return "cameras";
                case "input":
                case "digitalinput":
                case "ioinput":
                    return "inputs";
                case "output":
                case "relay":
                case "digitaloutput":
                case "iooutput":
                    return "outputs";
                case "ptz":
                    return "ptz";
                case "microphone":
                case "audioin":
                    return "microphones";
                case "speaker":
                case "audioout":
                    return "speakers";
                default:
                    return name + "s"; // e.g. "unknowns" or "miscs"
            }
        }
    }
}
