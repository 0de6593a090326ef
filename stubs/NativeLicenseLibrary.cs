// Stand-in for the native licence library, which can't be had here. It can't verify the maker's
// key signatures or activation replies, so it refuses every key and every activation reply; the
// list, its deletions, activation codes and the legacy machine id are handled for real.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace NetLicenses {

/// The native list: 68 bytes of unmanaged memory holding a handle to its entries.
[StructLayout(LayoutKind.Sequential, Size = 68)]
public struct NativeLicenseList {
	public IntPtr entries;
}

public static unsafe class NativeLicenseLibrary {

	public static NativeLicenseList* Create() {
		NativeLicenseList* list = (NativeLicenseList*)Marshal.AllocHGlobal(sizeof(NativeLicenseList));
		list->entries = GCHandle.ToIntPtr(GCHandle.Alloc(new List<LicenseInfo>()));
		return list;
	}

	public static void Destroy(NativeLicenseList* list) {
		GCHandle.FromIntPtr(list->entries).Free();
		list->entries = IntPtr.Zero;
	}

	public static void Free(void* memory, uint size) {
		Marshal.FreeHGlobal((IntPtr)memory);
	}

	public static List<LicenseInfo> Entries(NativeLicenseList* list) {
		return (List<LicenseInfo>)GCHandle.FromIntPtr(list->entries).Target;
	}

	/// The signatures can't be verified here, so every key is refused.
	public static ReturnCode AddKey(NativeLicenseList* list, string key, string origin, ushort machineId) {
		return ReturnCode.SignatureBad;
	}

	/// The replies can't be verified here, so no key is activated.
	public static bool Activate(NativeLicenseList* list, string activationReply, string whence, ushort machineId) {
		return false;
	}

	public static void DeleteAllKeys(NativeLicenseList* list) {
		Entries(list).Clear();
	}

	/// Removes the entries of the package, or with markDeleted keeps them flagged as deleted.
	public static void DeleteKeysWithPackageId(NativeLicenseList* list, uint packageId, bool markDeleted) {
		List<LicenseInfo> entries = Entries(list);
		for (int i = entries.Count - 1; i >= 0; i--) {
			LicenseInfo info = entries[i];
			if ((uint)info.packageId == packageId) {
				if (markDeleted) {
					info.deleted = true;
					entries[i] = info;
				} else {
					entries.RemoveAt(i);
				}
			}
		}
	}

	/// The keys of the entries that are not deleted, for storing.
	public static List<string> Keys(NativeLicenseList* list) {
		List<string> keys = new List<string>();
		foreach (LicenseInfo info in Entries(list)) {
			if (!info.deleted) {
				keys.Add(info.key);
			}
		}
		return keys;
	}

	/// The code to send for activating the key on the machine: the key's hash and the machine id, without dashes.
	public static string GenerateActivationCode(string key, ushort machineId) {
		return BitConverter.ToUInt32(hash(key), 0).ToString("X8") + machineId.ToString("X4");
	}

	/// This computer's legacy machine id, computed from its name.
	public static ushort GetLegacyMachineId() {
		return BitConverter.ToUInt16(hash(Environment.MachineName), 0);
	}

	private static byte[] hash(string text) {
		return MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(text));
	}
}

}
