/*
 * Builds the licence state behind Licenses from the native list and the registry. The constructor
 * creates the list, gathers the machine ids and replays every non-empty key stored in one
 * semicolon-separated registry value through addKey. The public methods pass the list pointer on
 * to the native library or read package names from the registry. store writes the list's undeleted
 * keys back in the same semicolon-joined form, so what it writes is what the next constructor
 * reads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Win32;
using Simbox.Client;

namespace NetLicenses {

/** Licenses
 * The half of Licenses that goes through the native license list and the registry.
 */
public partial class Licenses {

	/// <summary>
	/// Codes whose per-device machine ids the constructor precomputes into productToUInt16.
	/// </summary>
	private static string[] PRODUCT_CODES = { "rawsr", "saps", "LLEAP", "AlsIA" };

	/// <summary>
	/// Private, so instances come only from inside the class; a missing registry key or value
	/// leaves the list empty.
	/// </summary>
	private unsafe Licenses() {
		mNativeLicenses = NativeLicenseLibrary.Create();
		mMachineId = SimboxManager.GetMachineId();
		mLegacyMachineId = NativeLicenseLibrary.GetLegacyMachineId();
		mAlternativeMachineId = SimboxManager.GetAlternativeMachineId();
		productToUInt16 = new Dictionary<string, UInt16>();
		foreach (string product in PRODUCT_CODES) {
			productToUInt16[product] = SimboxManager.GetMachineId(product);
		}
		LicensedInstallationInformationList = new List<LicensedInstallationInformation>();
		PackagesThatRequireCorrectPayload = new List<Package>();
		// OpenSubKey returns null when the key is absent, hence the null check before GetValue.
		RegistryKey licenseRegKey = Registry.LocalMachine.OpenSubKey(LICENSE_REGISTRY_KEY);
		string keys = licenseRegKey == null ? null : (string) licenseRegKey.GetValue(LICENSE_REGISTRY_VALUE);
		if (keys != null) {
			// A trailing semicolon yields an empty piece, e.g. "A;B;" splits to "A", "B", "", and
			// the length check skips it.
			foreach (string key in keys.Split(';')) {
				if (key.Length > 0) {
					addKey(key, "Registry");
				}
			}
		}
	}

	public unsafe ReturnCode addKey(string key, string origin, ushort machineId) {
		return NativeLicenseLibrary.AddKey(mNativeLicenses, key, origin, machineId);
	}

	public string generateActivationCode(string key, ushort machineId) {
		return NativeLicenseLibrary.GenerateActivationCode(key, machineId);
	}

	public unsafe bool activate(string activationReply, string whence, ushort machineId) {
		return NativeLicenseLibrary.Activate(mNativeLicenses, activationReply, whence, machineId);
	}

	public unsafe void deleteKeysWithPackageId(UInt32 packageId, bool markDeleted) {
		NativeLicenseLibrary.DeleteKeysWithPackageId(mNativeLicenses, packageId, markDeleted);
	}

	/** store
	 * Writes the keys of the list to the registry.
	 * @returns false when the registry can't be written */
	private unsafe bool store() {
		// Any failure, such as no write access under LocalMachine, is logged to debug output and
		// turned into false.
		try {
			RegistryKey licenseRegKey = Registry.LocalMachine.CreateSubKey(LICENSE_REGISTRY_KEY);
			// Keys K1 and K2 are stored as "K1;K2"; a list with no undeleted keys stores "".
			licenseRegKey.SetValue(LICENSE_REGISTRY_VALUE, string.Join(";", NativeLicenseLibrary.Keys(mNativeLicenses)));
			licenseRegKey.Close();
			return true;
		} catch (Exception e) {
			Debug.WriteLine(e.ToString());
			return false;
		}
	}

	/** allPackages
	 * The entries of the list, only those of the given payloads unless payloads is null. */
	public unsafe List<LicenseInfo> allPackages(PayloadMacro[] payloads) {
		List<LicenseInfo> licenses = new List<LicenseInfo>();
		foreach (LicenseInfo info in NativeLicenseLibrary.Entries(mNativeLicenses)) {
			// A null payloads array means no filter; otherwise an entry is kept only if its
			// payloadMacro is in the array.
			if (payloads == null || Array.IndexOf(payloads, info.payloadMacro) >= 0) {
				licenses.Add(info);
			}
		}
		return licenses;
	}

	/** packageToString
	 * The package's name from the registry, else the name of the enum. */
	public string packageToString(Package package) {
		RegistryKey licenseRegKey = Registry.LocalMachine.OpenSubKey(LICENSE_REGISTRY_KEY);
		// The value name is the prefix plus the enum's number, so package 260 is looked up under
		// the prefix followed by "260".
		string name = licenseRegKey == null ? null : (string) licenseRegKey.GetValue(LICENSE_PACKAGE_NAME_REGISTRY_PREFIX + (int) package);
		return name ?? package.ToString();
	}

	/// <summary>
	/// The first installation entry with a matching payload wins; with none, the name comes from
	/// productToString.
	/// </summary>
	private string getProductFromInfo(string productCode, PayloadMacro payloadMacro) {
		foreach (LicensedInstallationInformation licensedInstallationInformation in LicensedInstallationInformationList) {
			if (licensedInstallationInformation.SpecificPayload == payloadMacro) {
				return licensedInstallationInformation.Product;
			}
		}
		return productToString(productCode);
	}
}

}
