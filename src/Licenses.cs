/*
 * Wraps a native license key list in one shared Licenses object: init registers logging, sets the
 * device id and creates the instance, and get hands it out afterwards. Keys are added and
 * activated against a machine id chosen by getMachineId, and pending additions and removals left
 * in registry values are applied by newPackagesMerge. The query methods read the key records as
 * LicenseInfo values and keep only those valid for this machine, activated, not deleted and not
 * past their days. Installed-application records decide, from a version read out of the registry
 * or a file, whether a product still uses the legacy hardware id. Dispose frees the native list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Simbox.Client;
using System.Diagnostics;

namespace NetLicenses {

/// <summary>
/// Numeric package ids; the numbers are what getFormattedLicenseString writes and what the removal
/// list in newPackagesMerge parses.
/// </summary>
public enum Package : int {
	Equipment_Zalrevel = 4,
	Equipment_Philips = 5,
	Equipment_Medtronic = 6,
	Equipment_Zoll = 7,
	Equipment_RCUK = 8,
	Equipment_ERC = 9,
	Equipment_ERC_Spanish = 10,
	Equipment_AHA = 11,
	Equipment_AHA_No_Books = 12,
	Equipment_AHA_Equipment = 15,

	ResusciAnne_Wireless_Skillreporter = 320,

	ResusciAnne_ARC = 501,
	ResusciAnne_NZRC = 502,

	Devel = 18,

	SimMan3Standard = 951,
	Support = 950,

	SimMan3Scenario_250 = 250,
	SimMan3Scenario_251 = 251,
	SimMan3Scenario_252 = 252,
	SimMan3Scenario_253 = 253,
	SimMan3Scenario_254 = 254,
	SimMan3Scenario_255 = 255,
	SimMan3Scenario_256 = 256,
	SimMan3Scenario_257 = 257,
	SimMan3Scenario_258 = 258,
	SimMan3Scenario_259 = 259,
	SimMan3Scenario_260 = 260,
	SimMan3Scenario_261 = 261,
	SimMan3Scenario_262 = 262,
	SimMan3Scenario_263 = 263,
	SimMan3Scenario_264 = 264,
	SimMan3Scenario_265 = 265,
	SimMan3Scenario_266 = 266,
	SimMan3Scenario_267 = 267,
	SimMan3Scenario_268 = 268,
	SimMan3Scenario_269 = 269,
	SimMan3Scenario_270 = 270,
	SimMan3Scenario_271 = 271,
	SimMan3Scenario_272 = 272,
	SimMan3Scenario_273 = 273,
	SimMan3Scenario_274 = 274,
	SimMan3Scenario_275 = 275,
	SimMan3Scenario_276 = 276,
	SimMan3Scenario_277 = 277,
	SimMan3Scenario_278 = 278,
	SimMan3Scenario_279 = 279,
	SimMan3Scenario_280 = 280,
	SimMan3Scenario_281 = 281,
	SimMan3Scenario_282 = 282,
	SimMan3Scenario_283 = 283,
	SimMan3Scenario_284 = 284,
	SimMan3Scenario_285 = 285,
	SimMan3Scenario_286 = 286,
	SimMan3Scenario_287 = 287,
	SimMan3Scenario_288 = 288,
	SimMan3Scenario_289 = 289,
	SimMan3Scenario_290 = 290,
	SimMan3Scenario_291 = 291,
	SimMan3Scenario_292 = 292,
	SimMan3Scenario_293 = 293,
	SimMan3Scenario_294 = 294,
	SimMan3Scenario_295 = 295,
	SimMan3Scenario_296 = 296,
	SimMan3Scenario_297 = 297,
	SimMan3Scenario_298 = 298,
	SimMan3Scenario_299 = 299,

	/// <summary>
	/// The names from here on are aliases for ids above. 770 is shared by three names and 320 by
	/// three, so converting such a value to text yields only one of its names.
	/// </summary>
	NLNVol2Scenarios = SimMan3Scenario_250,
	ACLSVol1Scenarios = SimMan3Scenario_251,
	NLNVol1Scenarios = SimMan3Scenario_252,
	EmergencyPreparednessScenarios = SimMan3Scenario_253,
	AllInOnescenarioAndPatientCaseProducts = SimMan3Scenario_254,
	NLNVol1PatientCases = SimMan3Scenario_255,
	NLNVol2PatientCases = SimMan3Scenario_256,
	EmergencyPatientCases = SimMan3Scenario_257,
	TraumaPatientCases = SimMan3Scenario_260,
	SimMan3Essential = SimMan3Scenario_263,
	SimMan3EssentialBleeding = SimMan3Scenario_265,
	ACLSVol1PatientCases = SimMan3Scenario_290,
	ResusciAnneWirelessSkillReporter_320 = ResusciAnne_Wireless_Skillreporter,
	ResusciAnneWirelessSkillReporter = ResusciAnne_Wireless_Skillreporter,
	ZalrevelPatientMonitor = 300,
	ALSAdvanced = 770,
	SimJunior = 770,
	SimMom = 770,

	LLEAP = 960,
	LLEAPReserved = 961,
	LLEAP_SDK = 962,

	Unknown = -1
}

/** PayloadMacro
* The IDs of payloads.
*/
public enum PayloadMacro : int {
	/// <summary>
	/// Compared against LicenseInfo.payloadMacro by isActivated and isPackagePartOfPayload, and
	/// printed by packageToString(payload, package). All values here are distinct, so ToString
	/// gives the listed name.
	/// </summary>
	Development = 0,
	Demo = 1,

	ALS = 120,
	SimMom = 122,
	SimJunior = 124,
	ResusciAnne = 320,
	PatientMonitor = 300,
	SimMan3G = 17,
	LLEAP = 125,
	LLEAPReserved = 126,
	LLEAPIntroductionOffer = 127,
	LLEAP_SDK = 128,
}

	/// Return codes
	/** 
	* Error codes for interaction with the key database.
	*/
	public enum ReturnCode : int {
		/// <summary>
		/// returnCodeToString turns these into messages; any number not listed here falls to its
		/// "unknown error" branch.
		/// </summary>
		Ok = 0,
		KeyInUse = 1,
		Expiration = 4,
		Host = 5,
		Program = 7,
		Server = 8,
		UnknownMacro = 14,
		SignatureBad = 15,
		Unreachable = 21,
		Rejected = 22
	}

/// <summary>
/// One key record. Query methods treat it as usable only when validMachine and activated are true,
/// deleted is false and daysRemaining is zero or more. Being a struct, each list element read is a
/// copy.
/// </summary>
public struct LicenseInfo {
	public Package packageId;
	public string key;
	public string programCode;
	public bool activated;
	public int year;
	public int month;
	public int day;
	public int daysRemaining;
	public bool validMachine;
	public bool validLegacyMachine;
	public bool deleted;
	public ushort machineId;
	public PayloadMacro payloadMacro;
}
	
/// <summary>
/// Describes one installable application. If VersionRegistryKey starts with "@", the rest is a
/// folder under Program Files and VersionRegistryValue is a file name inside it; otherwise both
/// name a local-machine registry key and value. The constructor sets IsInstalled to false; the
/// parameterless one leaves every field at its default.
/// </summary>
public class LicensedInstallationInformation {	
	public PayloadMacro SpecificPayload;
	public string Product;
	public Version FirstVersionWithSimStoreBasedHardwareId;
	public string VersionRegistryKey;
	public string VersionRegistryValue;
	public string UseAlternativeSimboxDevice;
	public string LicensesRegistryKey;
	public string LicensesRegistryValue;
	public bool UseLegacyLicenseFormat;
	public bool IsInstalled;
	
	public LicensedInstallationInformation(string aProduct, PayloadMacro aSpecificPayload, Version aFirstVersion, string aRegKey, string aRegValue, string alternativeSimboxDevice, string aLicensesRegistryKey, string aLicensesRegistryValue, bool aUseLegacyLicenseFormat) {
		UseLegacyLicenseFormat = aUseLegacyLicenseFormat;
		LicensesRegistryKey = aLicensesRegistryKey;
		LicensesRegistryValue = aLicensesRegistryValue;
		UseAlternativeSimboxDevice = alternativeSimboxDevice;
		Product = aProduct;
		FirstVersionWithSimStoreBasedHardwareId = aFirstVersion;
		VersionRegistryKey = aRegKey;
		VersionRegistryValue = aRegValue;
		IsInstalled = false;
		SpecificPayload = aSpecificPayload;
	}
	
	public LicensedInstallationInformation() {
	}
}
	

/** Licenses
 * A wrapper around a native license library.
 * This class stores a list of license keys, decides whether they are valid, and
 * if valid provides information about the packages they unlock.
 */
public partial class Licenses : IDisposable {
	
	/// <summary>
	/// Scanned by isProductUsingLegacyHardwareId and getLicensedInstallationInformation, so it must
	/// be assigned before either is called.
	/// </summary>
	public List<LicensedInstallationInformation> LicensedInstallationInformationList;
	/// <summary>
	/// Packages whose display name gets the payload appended in packageToString(payload, package);
	/// must be assigned before that call.
	/// </summary>
	public List<Package> PackagesThatRequireCorrectPayload;
	/// <summary>
	/// When true, getMachineId returns the legacy id ahead of any alternative device.
	/// </summary>
	public bool UseLegacyHardwareIdWhenActivating;
	/// <summary>
	/// Looked up in productToUInt16 by getMachineIdFromAlternativeDevice.
	/// </summary>
	public string UseAlternativeSimboxDevice;

	/// <summary>
	/// Owned by this object and released only through releaseNativeLicenses.
	/// </summary>
	private unsafe NativeLicenseList* mNativeLicenses;
	/// <summary>
	/// The three ids are each tried in newPackagesMerge to work out which machine a pending
	/// activation code was made for.
	/// </summary>
	private ushort mMachineId;
	private ushort mLegacyMachineId;
	private ushort mAlternativeMachineId;
	private Dictionary<string, UInt16> productToUInt16;
	private int mReserved;
	
	/// Initializes the dll
	/// <param name="aSimStoreDeviceId">The id to use when contacting the simstore.</param>
	/// <param name="aSimStoreDeviceVersion">The firmware version in the SimBox device with the specified id.</param>
	/// <param name="logCallback">Callback receiving the log output of the SimBox client.</param>
	public static void init(string aSimStoreDeviceId, double aSimStoreDeviceVersion, SimboxManager.LogWriteCallback  logCallback)
	{
		// A second call throws. The instance is created only after both SimboxManager calls
		// return, so if either throws, instance stays null and get keeps refusing.
		if(instance != null)
			throw new Exception("You may only call Licenses::init once");
		SimboxManager.RegisterLogWriteCallback(logCallback);
		SimboxManager.InitDeviceId(aSimStoreDeviceId, aSimStoreDeviceVersion);
		instance = new Licenses();
	}
	
	private static Licenses instance = null;
	/// <summary>
	/// Throws until init has completed once.
	/// </summary>
	public static Licenses get()
	{
		if(instance == null)
			throw new Exception("You need to call Licenses::init first");
		return instance;
	}
	
	
	/// Converts license error codes to a friendly message
	/// <param name="code">Error code</param>
	public static string returnCodeToString(ReturnCode code)
	{
		// Any value without its own case, including numbers outside the enum, gives "unknown
		// error".
		switch (code)
		{
			case ReturnCode.Ok:
				return "success";
			case ReturnCode.Expiration:
				return "key has expired";
			case ReturnCode.KeyInUse:
				return "key is already in use";
			case ReturnCode.SignatureBad:
				return "broken key";
			case ReturnCode.Host:
				return "key is for another machine";
			case ReturnCode.Program:
				return "key is for another program";
			case ReturnCode.Server:
				return "key is for a license server";
			case ReturnCode.UnknownMacro:
				return "upgrade program to a newer version";
			case ReturnCode.Unreachable:
				return "activation server did not respond";
			case ReturnCode.Rejected:
				return "activation server rejected the key";
			default:
				return "unknown error";
		}
	}
	

	/// <summary>
	/// Built once when the type is initialized. The registry paths are relative to the
	/// local-machine hive, and the value names are read by the merge and demo-package logic.
	/// </summary>
	private static string LICENSE_PATH = Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + @"\SimSW\payloads.txt";
	private static string LICENSE_PATH_NEW = Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + @"\Laerdal Medical\SimSW\payloads.txt";
	private static string LICENSE_REGISTRY_KEY = @"SOFTWARE\Zalrevel Medical\SimSW";
	private static string USER_LICENSE_PATH = @"Software\Classes\VirtualStore\MACHINE\" + @"SOFTWARE\Zalrevel Medical\SimMan 3G";
	private static string LICENSE_REGISTRY_VALUE = "LICENSES";
	private static string LICENSE_LEGACY_REGISTRY_VALUE = "LICENSES_";
	private static string LICENSE_UPGRADE_CODE_REGISTRY_VALUE = "UpgradeCode";
	private static string LICENSE_NEW_PACKAGES_REGISTRY_VALUE = "NEW_PACKAGES";
	private static string LICENSE_REMOVE_PACKAGES_REGISTRY_VALUE = "REMOVE_PACKAGES";
	private static string LICENSE_PACKAGE_NAME_REGISTRY_PREFIX = "PACKAGE_NAME_";
	private static string SYSRND_VALUE_NAME = "SYSRND";
	private static string INITIAL_VALUE_NAME = "INITIAL";

	/** getPackageNameFromFileName
	* Lookup table for recognizing direct-to-customer scenario files.
	*/
	public string getPackageNameFromFileName(string fileName) {
		// Prefixes are checked in order with a case-sensitive StartsWith. For example
		// "nlnVol1Case3" gives package 255, while "NLNVol1Case3" matches nothing and yields
		// "Unknown package". A null name throws.
		if (fileName.StartsWith("trauma1") || fileName.StartsWith("saps10Trauma1")) {
			return packageToString(Package.SimMan3Scenario_260);
		} else if (fileName.StartsWith("emergency1") || fileName.StartsWith("saps10Emergency1")) {
			return packageToString(Package.SimMan3Scenario_257);
        } else if (fileName.StartsWith("nlnVol2PatientCase")) {
            return packageToString(Package.SimMan3Scenario_256);
        } else if (fileName.StartsWith("nlnVol1")) {
            return packageToString(Package.SimMan3Scenario_255);
        } else if (fileName.StartsWith("aclsVol1x")) {
            return packageToString(Package.SimMan3Scenario_290);
		} else {
			return "Unknown package";
		}
	}

	/// <summary>
	/// The payload is appended only for packages in PackagesThatRequireCorrectPayload; for such a
	/// package and payload ALS the result is the package name followed by " (ALS)".
	/// </summary>
	public string packageToString(PayloadMacro payload, Package package) {
		string payloadExtension = "";
		if (PackagesThatRequireCorrectPayload.Contains(package)) {
			payloadExtension = " (" + payload.ToString() + ")";
		}
		return packageToString(package) + payloadExtension;
	}

	/** productToString
	 * Converts a product (code) to a user friendly name.
	 * @param product the code of the product
	 * @returns a user friendly name for the product
	 */
	public string productToString(string product) {
        // Exact, case-sensitive matching; any other code is returned unchanged.
        if (product == "rawsr") {
			return "Resusci Anne";
		} else if (product == "saps") {
			return "SimMan 3G";
		} else if (product == "LLEAP") {
			return "LLEAP";
        } else if (product == "AlsIA") {
            return "ALS Instructor Application";
        } else {
            return product;
        }
	}

	/// <summary>
	/// Destroy runs before Free, and the pointer is cleared afterwards, so a second call does
	/// nothing.
	/// </summary>
	private unsafe void releaseNativeLicenses() {
		if (mNativeLicenses != null) {
			NativeLicenseLibrary.Destroy(mNativeLicenses);
			NativeLicenseLibrary.Free(mNativeLicenses, 68u);
			mNativeLicenses = null;
		}
	}


	/// <summary>
	/// Uses the id getMachineId picks, narrowed to ushort; the values it returns come from ushort
	/// fields or the ushort map.
	/// </summary>
	public ReturnCode addKey(string key, string origin) {
		return addKey(key, origin, (ushort)getMachineId());
	}

	public unsafe void deleteAllKeys() {
		NativeLicenseLibrary.DeleteAllKeys(mNativeLicenses);
	}

	/// <summary>
	/// Read-only check: true if either pending value holds text, false if the key or both values
	/// are missing or empty.
	/// </summary>
	public bool needNewPackagesMerge() {
		RegistryKey licenseRegKey = Registry.LocalMachine.OpenSubKey(LICENSE_REGISTRY_KEY);
		if (licenseRegKey == null) {
			return false;
		}
		string newPackages = (string) licenseRegKey.GetValue(LICENSE_NEW_PACKAGES_REGISTRY_VALUE);
		if (newPackages != null && newPackages.Length > 0) {
			return true;
		}
		string removedPackages = (string) licenseRegKey.GetValue(LICENSE_REMOVE_PACKAGES_REGISTRY_VALUE);
		if (removedPackages != null && removedPackages.Length > 0) {
			return true;
		}
		return false;
	}

	/// <summary>
	/// Applies pending additions, then removals, and clears both registry values only after store
	/// succeeds.
	/// </summary>
	public bool newPackagesMerge() {
		RegistryKey licenseRegKey = Registry.LocalMachine.OpenSubKey(LICENSE_REGISTRY_KEY);
		if (licenseRegKey == null) {
			// Unlike needNewPackagesMerge, a missing key throws here, so callers can check that
			// method first.
			throw new Exception("Licenses::newPackagesMerge() expected registry key was not found");
		}
		bool mergeRequired = false;
		string newPackages = (string) licenseRegKey.GetValue(LICENSE_NEW_PACKAGES_REGISTRY_VALUE);
		if (newPackages != null && newPackages.Length > 0) {
			mergeRequired = true;
			// Entries are separated by ';' and each must have exactly four comma-separated fields:
			// key, activation code, activation reply, origin. A trailing ';' yields an empty entry
			// with one field, which is skipped.
			string[] newPackageList = newPackages.Split(';');
			for (int i = 0; i < newPackageList.Length; i++) {
				string[] newPackageInfo = newPackageList[i].Split(',');
				if (newPackageInfo.Length != 4) {
					continue;
				}
				string packageIdString = newPackageInfo[0];
				if (packageIdString.Length == 0) {
					continue;
				}
				string packageCode = newPackageInfo[1];
				string actualPackageCode = "";
				// Dashes are dropped before comparing, so "AB-CD" is compared as "ABCD".
				for (int j = 0; j < packageCode.Length; j++) {
					if (packageCode[j] != '-') {
						actualPackageCode += packageCode[j];
					}
				}
				string activationReply = newPackageInfo[2];
				bool isAlternativeMachinePackage = false;
				bool isLegacyMachinePackage = false;

				// The main id is tried first, then the legacy id, then the alternative id. If none
				// produces the same code, the main id is still used below.
				if (string.Compare(actualPackageCode, generateActivationCode(packageIdString, mMachineId)) != 0) {
					if (string.Compare(actualPackageCode, generateActivationCode(packageIdString, mLegacyMachineId)) == 0) {
						isLegacyMachinePackage = true;
					} else if (string.Compare(actualPackageCode, generateActivationCode(packageIdString, mAlternativeMachineId)) == 0) {
						isAlternativeMachinePackage = true;
					}
				}
                
                string whence = newPackageInfo[3];
                ushort packageMachineId = mMachineId;

				if (isAlternativeMachinePackage) {
					packageMachineId = mAlternativeMachineId;
				} else if (isLegacyMachinePackage) {
					packageMachineId = mLegacyMachineId;
				}
				 
                // The key and its activation use the same machine id, and the key is recorded with
                // the origin "User".
                addKey(packageIdString, "User", packageMachineId);
                activate(activationReply, whence, packageMachineId);
			}
		}
		string removedPackages = (string) licenseRegKey.GetValue(LICENSE_REMOVE_PACKAGES_REGISTRY_VALUE);
		if (removedPackages != null && removedPackages.Length > 0) {
			mergeRequired = true;
			// Removal entries are ';'-separated decimal ids. Text that int.Parse rejects,
			// including values beyond int range, is skipped, and 0 is ignored.
			string[] removedPackageList = removedPackages.Split(';');
			for (int i = 0; i < removedPackageList.Length; i++) {
				string packageIdString = removedPackageList[i];
				UInt32 packageId = 0;
				try {
					packageId = (uint)int.Parse(packageIdString);
				} catch (Exception) {
					continue;
				}
				if (packageId != 0) {
					deleteKeysWithPackageId(packageId, true);
				}
			}
		}
		// Nothing pending means nothing is stored and the registry is left as it was.
		if (!mergeRequired) {
			return false;
		}
		// The values are deleted only after a successful store, so a failed store keeps them for a
		// later merge and throws. DeleteValue with false does not throw when a value is absent.
		if (store()) {
			RegistryKey writeRegKey = Registry.LocalMachine.OpenSubKey(LICENSE_REGISTRY_KEY, true);
			if (writeRegKey == null) {
				throw new Exception("Licenses::newPackagesMerge() expected registry key could not be opened for writing");
			}
			writeRegKey.DeleteValue(LICENSE_NEW_PACKAGES_REGISTRY_VALUE, false);
			writeRegKey.DeleteValue(LICENSE_REMOVE_PACKAGES_REGISTRY_VALUE, false);
			return true;
		} else {
			throw new Exception("Licenses::newPackagesMerge() cannot store license in registry");
		}
	}
	
	/** acquirablePackages
	 * Using the list of acquired keys this function first
	 * determines the set of valid keys, and second returns the
	 * packages these licenses can be used to unlock.
	 * @returns a list of the available (activated, unexpired, valid, not deleted) packages */
	public Package[] acquirablePackages() {
		// A package appears once per qualifying key, so duplicates are possible; the demo
		// additions are appended after filtering.
		List<LicenseInfo> licenses = allPackages();
		List<Package> validPackages = new List<Package>();
		// for each of all packages
		for (int i = 0; i < licenses.Count; ++i) {
			LicenseInfo package = licenses[i];
			if (package.validMachine && package.activated && !package.deleted && package.daysRemaining >= 0) {
				validPackages.Add(package.packageId);
			}
		}
		addSimMan3GDemoPackagesIfNecessary(validPackages);
		return validPackages.ToArray();
	}

	/** allPackages
	 * Specialization of allPackages(payloads) where no payloads are given */
	public List<LicenseInfo> allPackages() {
		// Passes null to the payload-filtered overload.
		return allPackages(null);
	}

	/** getMachineId
	 * The identifier of the hardware this software is running on. */
	public int getMachineId() {
		// Priority is legacy id, then the alternative device, then the main id.
		if (UseLegacyHardwareIdWhenActivating) {
			return mLegacyMachineId;
		}
		// Null or an empty string selects the built-in id; any other value names a device.
		if (!string.IsNullOrEmpty(UseAlternativeSimboxDevice)) {
			return getMachineIdFromAlternativeDevice ();
		} else {
			return mMachineId;
		}
	}

	public int getLegacyMachineId() {
		return mLegacyMachineId;
	}

	public int getMachineIdFromAlternativeDevice () {
		// A device name missing from the map gives 0.
		if (productToUInt16.ContainsKey(UseAlternativeSimboxDevice))
		{
			return productToUInt16[UseAlternativeSimboxDevice];
		}
		
		return 0;
	}

	/** generateActivationCode
	 * Generates a code to ask for the activation of the given key on this machine (see getMachineId).
	 * @param key The key to request activation of.
	 */
	 public string generateActivationCode(string key) {
		   // Same as the overload with an explicit id, using the id getMachineId picks.
		   return generateActivationCode(key, (ushort)getMachineId());
	 }

	/** activate
	 * Activate a key based on an activation reply, on this machine (see getMachineId).
	 */
	public bool activate(string activationReply, string whence) {
		// Activates against the id getMachineId picks; newPackagesMerge calls the explicit-id
		// overload instead.
		return activate(activationReply, whence, (ushort)getMachineId());
	}
	
	/// <summary>Gets a formatted string with the activated packages. Example: 263;265</summary>
	/// <returns>The formatted the string with activated packages.</returns>
	public string getFormattedLicenseString() {
		// Includes the demo packages from acquirablePackages: with only 263 valid and a promo
		// upgrade code, the result is "263;267;268". No packages gives an empty string.
		string packageList = "";
		Package[] packages = acquirablePackages();
		for(int i = 0; i < packages.Length; ++i) {
			if (i > 0)
				packageList += ";";
			packageList += (int) packages[i];
		}		
		return packageList;	
	}
	
	public bool isPackageHidden(Package package) {
		// These are the three demo packages added by addSimMan3GDemoPackagesIfNecessary.
		return package == Package.SimMan3Scenario_266 || package == Package.SimMan3Scenario_267 || package == Package.SimMan3Scenario_268;
	}

	public bool isProductUsingLegacyHardwareId(string productCode, PayloadMacro payloadMacro) {
		// True only when an entry marked installed has the same product name and a readable
		// version lower than its first version using the SimStore-based id. An unreadable version
		// counts as not legacy.
		string currentProductName = getProductFromInfo(productCode, payloadMacro);
		foreach (LicensedInstallationInformation licensedInstallationInformation in LicensedInstallationInformationList) {
			if (licensedInstallationInformation.IsInstalled && licensedInstallationInformation.Product.Equals(currentProductName)) {
				Version currentVersion = GetLicensedAppVersion(licensedInstallationInformation);
				if (currentVersion != null && currentVersion < licensedInstallationInformation.FirstVersionWithSimStoreBasedHardwareId) {
					return true;
				}
			}
		}
		return false;
	}

	public LicensedInstallationInformation getLicensedInstallationInformation(string product) {
		foreach (LicensedInstallationInformation licensedInstallationInformation in LicensedInstallationInformationList) {
			// Exact string comparison; the first match wins, and null is returned when none
			// matches.
			if (licensedInstallationInformation.Product == product) {
				return licensedInstallationInformation;
			}
		}
		return null;
	}

	/// isActivated
	/// Whether the package is activated
	/// @param package The package to test
	public bool isActivated(Package package) {
		// Uses the same filter as acquirablePackages but without the demo additions, so 266 to 268
		// are reported only if a real key carries them.
		List<LicenseInfo> licenses = allPackages();
		// for each of all packages
		for (int i = 0; i < licenses.Count; ++i) {
			LicenseInfo info = licenses[i];
			if (info.packageId == package && info.validMachine && info.activated && !info.deleted && info.daysRemaining >= 0) {
				return true;
			}
		}
		return false;
	}

	/// isActivated
	/// Whether the package is activated with the given payload.
	/// @param payload the payload
	/// @param package the package
	public bool isActivated(PayloadMacro payload, Package package) {
		// As above, but the key must also carry the given payload.
		List<LicenseInfo> licenses = allPackages();
		// for each of all packages
		for (int i = 0; i < licenses.Count; ++i) {
			LicenseInfo info = licenses[i];
			if (info.packageId == package && info.payloadMacro == payload && info.validMachine && info.activated && !info.deleted && info.daysRemaining >= 0) {
				return true;
			}
		}
		return false;
	}

	public bool isPackagePartOfPayload(PayloadMacro payload, Package package) {
		// Ignores activation, machine, deletion and expiry; any key record with both values
		// counts.
		List<LicenseInfo> licenses = allPackages();
		// for each of all packages
		for (int i = 0; i < licenses.Count; ++i) {
			LicenseInfo info = licenses[i];
			if (info.packageId == package && info.payloadMacro == payload) {
				return true;
			}
		}
		return false;
	}

	public bool IsLicensedAppInstalled(LicensedInstallationInformation info) {
		// Installed here means a version could be read; IsInstalled is not consulted or updated.
		return GetLicensedAppVersion(info) != null;
	}

	public Version GetLicensedAppVersion(LicensedInstallationInformation info) {
		string appPath = null;
		RegistryKey classesKey = null;
		try {
			if (info != null) {
				// The 32-bit Program Files folder is tried first and the other one only if the
				// folder is missing there. The version comes from the file's ProductVersion.
				if (info.VersionRegistryKey.StartsWith("@")) {
					appPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), info.VersionRegistryKey.Substring(1));
					if (!Directory.Exists(appPath)) {
						appPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), info.VersionRegistryKey.Substring(1));
					}
					if (Directory.Exists(appPath)) {
						string versionFilePath = Path.Combine(appPath, info.VersionRegistryValue);
						if (File.Exists(versionFilePath)) {
							FileVersionInfo versionInfo = FileVersionInfo.GetVersionInfo(versionFilePath);
							return new Version(versionInfo.ProductVersion);
						}
					}
				} else {
					classesKey = Registry.LocalMachine.OpenSubKey(info.VersionRegistryKey, false);
					if (classesKey != null) {
						// A missing value makes ToString throw, and that exception is caught
						// below.
						return new Version(classesKey.GetValue(info.VersionRegistryValue).ToString());
					}
				}
			}
		} catch (Exception e) {
			// Any failure, for example a ProductVersion of "1.2.3 beta" that Version cannot parse,
			// is written to debug output and yields null.
			Debug.WriteLine(e.ToString());
		}
		return null;
	}

	/// <summary>
	/// The promo flag is set only when UpgradeCode is exactly "P". With package 951 and promo, 266,
	/// 267 and 268 are added. With 951 and no promo, only 268 is added, and only if 263 or 265 is
	/// present. Without 951, 263 or 265 leads to 268, plus 267 if promo; with none of the three,
	/// nothing is added.
	/// </summary>
	private void addSimMan3GDemoPackagesIfNecessary(List<Package> validPackages) {
		bool hasSimMan3GStandard = validPackages.Contains(Package.SimMan3Standard);
		bool hasScenarioEssential = validPackages.Contains(Package.SimMan3Scenario_263);
		bool hasScenarioEssentialBleeding = validPackages.Contains(Package.SimMan3Scenario_265);
		bool hasPromoVersion = false;
		RegistryKey softwareRegKey = Registry.LocalMachine.OpenSubKey(LICENSE_REGISTRY_KEY);
		if (softwareRegKey != null) {
			string upgradeCode = (string) softwareRegKey.GetValue(LICENSE_UPGRADE_CODE_REGISTRY_VALUE);
			if (upgradeCode != null && upgradeCode.Length == 1) {
				hasPromoVersion = hasPromoVersion || upgradeCode[0] == 'P';
			}
		}
		if (hasSimMan3GStandard) {
			if (hasPromoVersion) {
				validPackages.Add(Package.SimMan3Scenario_266);
			}
		} else if (!hasScenarioEssential && !hasScenarioEssentialBleeding) {
			// If none of these packages are valid then we don't need
			// to add any of the demo packages.
			return;
		}
		if (hasPromoVersion) {
            validPackages.Add(Package.SimMan3Scenario_267);
		}
		if (hasScenarioEssential || hasScenarioEssentialBleeding || (hasSimMan3GStandard && hasPromoVersion)) {
			validPackages.Add(Package.SimMan3Scenario_268);
		}
	}

	/// <summary>
	/// Releases the native list only when called with true; the shown code has no other path that
	/// calls this.
	/// </summary>
	protected virtual void Dispose(bool disposing) {
		if (disposing) {
			releaseNativeLicenses();
		}
	}

	/** Dispose
	 * From IDisposable - Dispose.
	 */
	public void Dispose() {
		// Frees the native list and tells the runtime no finalization is needed.
		Dispose(true);
		GC.SuppressFinalize(this);
	}

}

}
