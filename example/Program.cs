// The start: does the host's part for one job of a driver, on the programmer stand-in.
// dotnet run --project example -- driver=AlgoSc17 flow=Region job=Erase_Program_Verify
//     [bce=...] [socket=DIR] [region0=FILE region1=FILE] [Property=value ...]
using System.Globalization;
using AlgoBase;
using AlgoPhy;
using AlgoSoySc17;
using DataIO.Viper.DriverInterface.Driver;
using Host;
using ViperExceptions;

// Each argument splits at its first '=', so a value may itself contain '='. A bare word maps to an
// empty string, and a repeated key makes ToDictionary throw.
var settings = args.Select(a => a.Split('=', 2)).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : "");
// Take removes the key it reads. Whatever is still in settings after the named keys and the
// regionN keys are taken becomes a property assignment below.
string Take(string key) => settings.Remove(key, out var value) ? value : null;

var driverName = Take("driver");
var flow = Take("flow");
var job = Take("job");
if (driverName == null || flow == null || job == null)
{
	Console.WriteLine("usage: driver=AlgoSc17|AlgoSc17Custom1 flow=FLOW job=JOB [bce=ERASE] [socket=DIR] [regionN=FILE ...] [Property=value ...]");
	return 2;
}

// Looks up the class by name in the driver assembly; GetType with true throws if it is missing.
// The cast fails for a type not derived from AlgoSc17.
var driver = (AlgoSc17)Activator.CreateInstance(typeof(AlgoSc17).Assembly.GetType("AlgoSoySc17." + driverName, true));
var api = new VhdlMB3_V03Api();
var socket = Take("socket");
if (socket != null)
{
	// The flash files loaded here are written back in the finally block, even after a failed run.
	api.Chip.Load(socket);
}
driver.FpgaApi = api;
driver.DutId = 1;
driver.JobProcessEnum = Enum.Parse<JobProgVerifyProcess>(job);
var bce = Take("bce");
// AlgoSc17Custom1 reads its erase selection as JobBceProcessErase; every other driver reads it as
// JobBceProcess.
if (bce != null && driver is AlgoSc17Custom1 custom)
{
	custom.JobBceProcessEnum = Enum.Parse<JobBceProcessErase>(bce);
}
else if (bce != null)
{
	driver.JobBceProcessEnum = Enum.Parse<JobBceProcess>(bce);
}

// ToList copies the keys first, because Take removes entries from settings while ToDictionary
// runs. For example, "region1" maps to index 1.
var regionFiles = settings.Keys.Where(k => k.StartsWith("region")).ToList().ToDictionary(k => int.Parse(k.Substring(6)), Take);
foreach (var (name, value) in settings)
{
	var property = driver.GetType().GetProperty(name) ?? throw new ArgumentException($"{driverName} has no property {name}.");
	// Non-bool values parse as ulong, as hex after a "0x" prefix, so "0x10" gives 16. ChangeType
	// then narrows that to the property type and throws when the value does not fit.
	object parsed = property.PropertyType == typeof(bool) ? bool.Parse(value)
		: value.StartsWith("0x") ? ulong.Parse(value.Substring(2), NumberStyles.HexNumber) : ulong.Parse(value);
	property.SetValue(driver, Convert.ChangeType(parsed, property.PropertyType));
}

try
{
	driver.Init();
	new HostRunner(driver, regionFiles).Run(Enum.Parse<ExecutionFlowType>(flow));
	Console.WriteLine(driver.CollectDeviceInfo());
	return 0;
}
catch (ViperException e)
{
	Console.WriteLine($"Error {e.ErrorCode}: {e.Message}");
	return 1;
}
finally
{
	if (socket != null)
	{
		api.Chip.Save(socket);
	}
}
