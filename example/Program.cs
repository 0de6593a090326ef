/*
 * Command-line driver that needs a device id as its first argument and exits with 1 without it. It
 * starts the licence instance with that id and prints the machine ids. Each further argument is
 * tried as a key and its result and activation code are printed. Pending packages are merged when
 * needed, then the licensed packages are printed and the instance is disposed.
 */
using System;
using NetLicenses;

/// The calling program's part: NetLicensesExample.exe <SimStore device id> [licence key ...]
public static class Program {

	public static int Main(string[] args) {
		if (args.Length < 1) {
			Console.WriteLine("usage: NetLicensesExample.exe <SimStore device id> [licence key ...]");
			return 1;
		}
		// init must come before get; each library log message is printed with a prefix.
		Licenses.init(args[0], 1.0, message => Console.WriteLine("SimBox: " + message));
		Licenses licenses = Licenses.get();
		Console.WriteLine("machine id " + licenses.getMachineId() + ", legacy machine id " + licenses.getLegacyMachineId());
		for (int i = 1; i < args.Length; i++) {
			ReturnCode answer = licenses.addKey(args[i], "User");
			Console.WriteLine(args[i] + ": " + Licenses.returnCodeToString(answer) + ", activation code " + licenses.generateActivationCode(args[i]));
		}
		if (licenses.needNewPackagesMerge()) {
			licenses.newPackagesMerge();
		}
		Console.WriteLine("licensed packages: \"" + licenses.getFormattedLicenseString() + "\"");
		licenses.Dispose();
		return 0;
	}
}
