// A caller's part: print this machine's license request, then check the license file given as the argument.
using System;
using com.torroria;

Console.WriteLine("License request: " + LicenseManager.GetLicenseRequest());
if (args.Length == 0) return;
try {
    var license = LicenseManager.LoadLicense(args[0]);
    if (license == null) {
        Console.WriteLine("No valid license in " + args[0]);
        return;
    }
    foreach (var field in license)
        Console.WriteLine(field.Key + ": " + field.Value);
} catch (Exception e) {
    Console.WriteLine("License refused: " + e.Message);
}
