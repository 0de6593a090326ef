/*
 * xUnit tests of the Licenses singleton that set up the library's registry key under LocalMachine
 * themselves, so they need write access there. All tests share one process-wide instance and one
 * log list. start wipes the key, writes name/value pairs, clears the private instance field by
 * reflection and then runs init and get; forget alone lets a test check the state with no
 * instance. The tests cover startup, return-code messages, package and product names, key
 * handling, the pending-package merge, machine-id selection, installed versions and repeated
 * Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using NetLicenses;
using Xunit;

/// Tests of NetLicenses, each through Licenses.init and Licenses.get with registry values it writes itself.
public class LicensesTests {

	/// <summary>
	/// Registry path the tests write and then expect the library to read as its own key.
	/// </summary>
	private const string KEY = @"SOFTWARE\Zalrevel Medical\SimSW";
	/// <summary>
	/// Filled by the library through the log.Add callback; a test that checks it clears it first.
	/// </summary>
	private static List<string> log = new List<string>();

	/// Clears the library's registry key, writes the given values and starts a new instance.
	private static Licenses start(params string[] namesAndValues) {
		// The false argument means no exception when the key does not exist yet.
		Registry.LocalMachine.DeleteSubKeyTree(KEY, false);
		RegistryKey key = Registry.LocalMachine.CreateSubKey(KEY);
		// Arguments come in pairs, name then value, so start("A", "1", "B", "2") writes A=1 and
		// B=2.
		for (int i = 0; i < namesAndValues.Length; i += 2) {
			key.SetValue(namesAndValues[i], namesAndValues[i + 1]);
		}
		// init throws while an instance exists, so the old one must be cleared first.
		forget();
		Licenses.init("SIMSTORE-0042", 2.5, log.Add);
		return Licenses.get();
	}

	/// Forgets the instance, as a new process of the calling program would start without one.
	private static void forget() {
		// Depends on the private static field being named "instance"; under another name GetField
		// returns null and this line throws.
		typeof(Licenses).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
	}

	[Fact]
	public void StartCreatesOneInstance() {
		// Without an instance get throws; the log must show the device id; a second init throws
		// and keeps the same instance.
		forget();
		Assert.Throws<Exception>(() => Licenses.get());
		log.Clear();
		Licenses licenses = start();
		Assert.Same(licenses, Licenses.get());
		Assert.Contains(log, line => line.Contains("SIMSTORE-0042"));
		Assert.Throws<Exception>(() => Licenses.init("SIMSTORE-0043", 2.5, log.Add));
		Assert.Same(licenses, Licenses.get());
	}

	[Fact]
	public void MessagesAreFriendlyForEachCode() {
		// Each enum value must map to its own message other than the fallback, while 99, outside
		// the enum, gets the fallback.
		HashSet<string> messages = new HashSet<string>();
		foreach (ReturnCode code in Enum.GetValues(typeof(ReturnCode))) {
			Assert.True(messages.Add(Licenses.returnCodeToString(code)), code.ToString());
		}
		Assert.DoesNotContain("unknown error", messages);
		Assert.Equal("broken key", Licenses.returnCodeToString(ReturnCode.SignatureBad));
		Assert.Equal("unknown error", Licenses.returnCodeToString((ReturnCode) 99));
	}

	[Fact]
	public void NamesOfPackagesAndProducts() {
		// Value PACKAGE_NAME_260 names the package "Trauma"; once the package is listed as
		// payload-bound, the payload is appended in parentheses.
		Licenses licenses = start("PACKAGE_NAME_260", "Trauma");
		Assert.Equal("Trauma", licenses.getPackageNameFromFileName("saps10Trauma1.scn"));
		Assert.Equal("SimMan3Scenario_256", licenses.getPackageNameFromFileName("nlnVol2PatientCase3.scn"));
		Assert.Equal("Unknown package", licenses.getPackageNameFromFileName("other.scn"));
		Assert.Equal("Trauma", licenses.packageToString(PayloadMacro.SimMan3G, Package.TraumaPatientCases));
		licenses.PackagesThatRequireCorrectPayload.Add(Package.TraumaPatientCases);
		Assert.Equal("Trauma (SimMan3G)", licenses.packageToString(PayloadMacro.SimMan3G, Package.TraumaPatientCases));
		Assert.Equal("SimMan 3G", licenses.productToString("saps"));
		Assert.Equal("other", licenses.productToString("other"));
		Assert.True(licenses.isPackageHidden(Package.SimMan3Scenario_267));
		Assert.False(licenses.isPackageHidden(Package.SimMan3Scenario_269));
	}

	[Fact]
	public void KeysAreRefusedBehindTheLicenceCheck() {
		// The stored key is replayed at start. The activation code has no dashes, repeats for the
		// same key, and changes with the key or with the alternative device's machine id.
		Licenses licenses = start("LICENSES", "STORED-KEY");
		Assert.Equal(ReturnCode.SignatureBad, licenses.addKey("ABCD-EFGH-IJKL", "User"));
		Assert.False(licenses.activate("REPLY-1234", "User"));
		string code = licenses.generateActivationCode("ABCD-EFGH-IJKL");
		Assert.DoesNotContain("-", code);
		Assert.Equal(code, licenses.generateActivationCode("ABCD-EFGH-IJKL"));
		Assert.NotEqual(code, licenses.generateActivationCode("ABCD-EFGH-IJKM"));
		licenses.UseAlternativeSimboxDevice = "saps";
		Assert.NotEqual(code, licenses.generateActivationCode("ABCD-EFGH-IJKL"));
		licenses.deleteAllKeys();
		Assert.Empty(licenses.allPackages());
	}

	[Fact]
	public void NothingIsUnlockedBehindTheLicenceCheck() {
		// With no key accepted nothing is listed, acquirable or activated, and the formatted
		// string is empty.
		Licenses licenses = start("UpgradeCode", "P");
		Assert.Empty(licenses.allPackages());
		Assert.Empty(licenses.acquirablePackages());
		Assert.Equal("", licenses.getFormattedLicenseString());
		Assert.False(licenses.isActivated(Package.SimMan3Standard));
		Assert.False(licenses.isActivated(PayloadMacro.SimMan3G, Package.SimMan3Standard));
		Assert.False(licenses.isPackagePartOfPayload(PayloadMacro.SimMan3G, Package.SimMan3Standard));
	}

	[Fact]
	public void PendingPackagesAreMergedStoredAndCleared() {
		// Pending keys are semicolon-separated, with comma-separated fields. After a merge both
		// pending values are gone, LICENSES is written empty and a second merge returns false.
		// Once the key is deleted, the check returns false but the merge throws.
		Licenses licenses = start("NEW_PACKAGES", "KEY-1,CODE-1,REPLY-1,Installer;KEY-2;", "REMOVE_PACKAGES", "263;none;");
		Assert.True(licenses.needNewPackagesMerge());
		Assert.True(licenses.newPackagesMerge());
		RegistryKey key = Registry.LocalMachine.OpenSubKey(KEY);
		Assert.Null(key.GetValue("NEW_PACKAGES"));
		Assert.Null(key.GetValue("REMOVE_PACKAGES"));
		Assert.Equal("", key.GetValue("LICENSES"));
		Assert.False(licenses.needNewPackagesMerge());
		Assert.False(licenses.newPackagesMerge());
		Registry.LocalMachine.DeleteSubKeyTree(KEY);
		Assert.False(licenses.needNewPackagesMerge());
		Assert.Throws<Exception>(() => licenses.newPackagesMerge());
	}

	[Fact]
	public void MachineIdsFollowTheSettings() {
		// The device-based id differs from the legacy one. An empty device code keeps it, "saps"
		// and "rawsr" give different ids, an unknown code gives 0, and the legacy flag overrides
		// all of them.
		Licenses licenses = start();
		int machineId = licenses.getMachineId();
		Assert.NotEqual(licenses.getLegacyMachineId(), machineId);
		licenses.UseAlternativeSimboxDevice = "";
		Assert.Equal(machineId, licenses.getMachineId());
		licenses.UseAlternativeSimboxDevice = "saps";
		int sapsId = licenses.getMachineIdFromAlternativeDevice();
		Assert.Equal(sapsId, licenses.getMachineId());
		licenses.UseAlternativeSimboxDevice = "rawsr";
		Assert.NotEqual(sapsId, licenses.getMachineId());
		licenses.UseAlternativeSimboxDevice = "unknown";
		Assert.Equal(0, licenses.getMachineIdFromAlternativeDevice());
		licenses.UseLegacyHardwareIdWhenActivating = true;
		Assert.Equal(licenses.getLegacyMachineId(), licenses.getMachineId());
	}

	[Fact]
	public void InstalledProductsAndTheirVersions() {
		// "2.1.0" parses while "two" does not, and an unparseable version counts as not installed.
		// An "@" key means a directory, with the version read from the named file's
		// ProductVersion.
		Licenses licenses = start("Version", "2.1.0", "BadVersion", "two");
		LicensedInstallationInformation saps = new LicensedInstallationInformation("SimMan 3G", PayloadMacro.SimMan3G, new Version(3, 0), KEY, "Version", null, KEY, "LICENSES", false);
		licenses.LicensedInstallationInformationList.Add(saps);
		Assert.Same(saps, licenses.getLicensedInstallationInformation("SimMan 3G"));
		Assert.Null(licenses.getLicensedInstallationInformation("LLEAP"));
		Assert.Equal(new Version(2, 1, 0), licenses.GetLicensedAppVersion(saps));
		Assert.False(licenses.isProductUsingLegacyHardwareId("saps", PayloadMacro.SimMan3G));
		saps.IsInstalled = true;
		Assert.True(licenses.isProductUsingLegacyHardwareId("saps", PayloadMacro.SimMan3G));
		saps.VersionRegistryValue = "BadVersion";
		Assert.False(licenses.IsLicensedAppInstalled(saps));
		Assert.False(licenses.isProductUsingLegacyHardwareId("saps", PayloadMacro.SimMan3G));
		string file = typeof(object).Assembly.Location;
		saps.VersionRegistryKey = "@" + Path.GetDirectoryName(file);
		saps.VersionRegistryValue = Path.GetFileName(file);
		Assert.Equal(new Version(FileVersionInfo.GetVersionInfo(file).ProductVersion), licenses.GetLicensedAppVersion(saps));
	}

	[Fact]
	public void DisposeReleasesOnce() {
		// A second Dispose must not throw.
		Licenses licenses = start();
		licenses.Dispose();
		licenses.Dispose();
	}
}
