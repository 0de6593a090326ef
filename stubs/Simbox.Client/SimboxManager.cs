// Stand-in for the SimBox client, which these machines lack: it keeps the log callback and the
// SimStore device id and version, and computes each device's 16-bit machine id from its name.
using System;
using System.Security.Cryptography;
using System.Text;

namespace Simbox.Client {

public static class SimboxManager {

	public delegate void LogWriteCallback(string message);

	private static LogWriteCallback mLogWriteCallback;
	private static string mDeviceId;
	private static double mDeviceVersion;

	public static void RegisterLogWriteCallback(LogWriteCallback logCallback) {
		mLogWriteCallback = logCallback;
	}

	public static void InitDeviceId(string deviceId, double version) {
		mDeviceId = deviceId;
		mDeviceVersion = version;
		log("SimStore device " + deviceId + " version " + version + " registered");
	}

	/// The machine id of the SimStore device registered by InitDeviceId.
	public static ushort GetMachineId() {
		return GetMachineId(mDeviceId);
	}

	/// The machine id of the registered device's alternative SimBox, computed from its id and version.
	public static ushort GetAlternativeMachineId() {
		return GetMachineId(mDeviceId + "@" + mDeviceVersion);
	}

	/// The machine id of the device named by a product code.
	public static ushort GetMachineId(string deviceName) {
		ushort machineId = BitConverter.ToUInt16(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(deviceName)), 0);
		log("device " + deviceName + " has machine id " + machineId);
		return machineId;
	}

	private static void log(string message) {
		if (mLogWriteCallback != null) {
			mLogWriteCallback(message);
		}
	}
}

}
