/*
 * Connects to and disconnects from a Vivotek device through PlatformSDK, and reports each outcome
 * as a JSON string. The caller owns the shared state and passes it in: a lock object, an
 * SDK-initialized flag and a login handle, the last two by ref. Because of this, repeated calls
 * reuse an SDK that is already initialized and a login that already exists. Connect checks its
 * inputs, initializes the SDK once and logs in only while the handle is zero. Disconnect logs out
 * and clears the handle.
 */
using Newtonsoft.Json;
using System;

namespace proxyServer.VivotekIntegration.Driver
{
	public class ConnectDevice
	{
		/// <summary>
		/// Logs into the Vivotek device using the Platform SDK.
		/// </summary>
		public string Connect(
			string deviceIP,
			string deviceUser,
			string devicePassword,
			string deviceHttpPort,
			string deviceId,
			ref bool status,
			ref bool deviceConnectionState,
			object sdkLock,
			ref bool sdkInitialized,
			ref IntPtr loginId)
		{
			/* ---------- validate inputs ---------- */
			if (string.IsNullOrWhiteSpace(deviceIP))
			{
				status = false;
				return BuildErrorResponse("Vivotek: Missing device address", -1, deviceId);
			}
			if (string.IsNullOrWhiteSpace(deviceUser) || string.IsNullOrWhiteSpace(devicePassword))
			{
				status = false;
				return BuildErrorResponse("Vivotek: Missing device credentials", -1, deviceId);
			}
			// The port must parse to a positive integer, so "80" passes while "0" or "abc" fail.
			// Unlike the two checks above, this one also clears deviceConnectionState.
			if (string.IsNullOrWhiteSpace(deviceHttpPort) || !int.TryParse(deviceHttpPort, out int httpPort) || httpPort <= 0)
			{
				status = false;
				deviceConnectionState = false;
				return BuildErrorResponse("Vivotek: Invalid or missing HTTP/control port", -1, deviceId);
			}

			// Initialization and login run under the caller's lock, so callers sharing the same
			// flag and handle cannot both initialize or both log in.
			lock (sdkLock)
			{
				/* ---------- initialise SDK ---------- */
				if (!sdkInitialized)
				{
					int initResult = PlatformSDK.Initial();
					if (initResult != 0)
					{
						status = false;
						deviceConnectionState = false;
						return BuildErrorResponse($"Vivotek: PlatformSDK.Initial failed (code {initResult})", initResult, deviceId);
					}
					sdkInitialized = true;
				}

				/* ---------- login ---------- */
				if (loginId == IntPtr.Zero)
				{
					var loginInfo = new PlatformSDK.TLoginInfo
					{
						IP = deviceIP,
						userName = deviceUser,
						password = devicePassword,
						port = httpPort,
						blockLogin = true,
						timeoutSeconds = 60,
						useSSL = false,
						heartBeatLostRetryTimes = 0,
						heartbeatPeriodSeconds = 0,
						VAST2WebSocketPort = 0,
						pfMessCB = IntPtr.Zero,
						context = IntPtr.Zero
					};

					IntPtr newLoginId = IntPtr.Zero;
					uint loginResult = PlatformSDK.Login(ref newLoginId, ref loginInfo);

					// A zero handle counts as failure even when the result code is 0. The caller's
					// loginId is left unchanged on failure.
					if (loginResult != 0 || newLoginId == IntPtr.Zero)
					{
						status = false;
						deviceConnectionState = false;
						return BuildErrorResponse(
							$"Vivotek: PlatformSDK.Login failed (code {loginResult})",
							(int)loginResult,
							deviceId);
					}

					loginId = newLoginId;
				}
			}

			status = true;
			deviceConnectionState = true;

			dynamic response = new System.Dynamic.ExpandoObject();
			response.errorFlag = false;
			response.errorCode = 0;
			response.response = "Vivotek device connected";
			response.DeviceID = deviceId;

			return (string)JsonConvert.SerializeObject(response);
		}

		/// <summary>
		/// Logs out from the Vivotek device.
		/// </summary>
		public string Disconnect(string deviceId, ref bool status, ref bool deviceConnectionState, object sdkLock, ref IntPtr loginId)
		{
			lock (sdkLock)
			{
				if (loginId != IntPtr.Zero)
				{
					// Logout works on a local copy, and the caller's handle is reset separately
					// below.
					IntPtr loginIdPtr = loginId;
					uint result = PlatformSDK.Logout(ref loginIdPtr);
					if (result == 0)
						Logger.Log("Vivotek Disconnect: Logged out successfully", LogType.Default);
					else
						Logger.Log($"Vivotek Disconnect: Logout returned code {result}", LogType.Error);
					// The handle is cleared even when Logout returned an error code, so the next
					// Connect performs a fresh login.
					loginId = IntPtr.Zero;
				}
			}

			status = true;
			deviceConnectionState = false;
			// An error code of 0 makes errorFlag false, so this is a success reply.
			return BuildErrorResponse("Vivotek: Disconnected successfully", 0, deviceId);
		}

		private string BuildErrorResponse(string response, int errorCode, string deviceId)
		{
			dynamic errorResponse = new System.Dynamic.ExpandoObject();
			// A code of 0 gives false, while -1 or an SDK code gives true. DeviceID is left out
			// when it is null or empty.
			errorResponse.errorFlag = errorCode != 0;
			errorResponse.errorCode = errorCode;
			errorResponse.response = response;

			if (!string.IsNullOrEmpty(deviceId))
				errorResponse.DeviceID = deviceId;

			return (string)JsonConvert.SerializeObject(errorResponse);
		}
	}
}
