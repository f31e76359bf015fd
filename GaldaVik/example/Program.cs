// The library's example: every device's battery level, then for one device its level and what
// LaunchOnDeviceInsert returns. Usage: Example <thumbprint> <bundle id> [serial]
if (args.Length < 2)
{
    Console.WriteLine("usage: Example <thumbprint> <bundle id> [serial]");
    return 1;
}
var (thumbprint, bundleId) = (args[0], args[1]);

var levels = GaldaVik.Main.GetAllBatteryLevel(thumbprint);
foreach (var (serial, level) in levels)
    Console.WriteLine($"{serial}: {level}%");

var device = args.Length > 2 ? args[2] : levels.Keys.FirstOrDefault();
if (device == null)
{
    Console.WriteLine("no device");
    return 1;
}
Console.WriteLine($"{device} battery: {GaldaVik.Main.GetBatteryCapacity(device, thumbprint)}");
Console.WriteLine($"LaunchOnDeviceInsert: {GaldaVik.Main.LaunchOnDeviceInsert(device, thumbprint, bundleId, 60, 0)}");
return 0;
