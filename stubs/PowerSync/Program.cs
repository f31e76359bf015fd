// Stand-in for the dock's PowerSync command-line tool. It lists the phones of the dock file
// beside it (docks.json: phones by dock location) and records each slot's light in that file.
//   PowerSync --list=1
//   PowerSync --led=on --location=L --port=P --color=C
//   PowerSync --led=off --location=L --port=P
using System.Text.Json;

var options = args.Select(a => a.Split('=', 2)).ToDictionary(a => a[0].TrimStart('-'), a => a.Length > 1 ? a[1] : "");
var file = Path.Combine(AppContext.BaseDirectory, "docks.json");
var docks = JsonSerializer.Deserialize<Dictionary<string, List<Phone>>>(File.ReadAllText(file));
var indented = new JsonSerializerOptions { WriteIndented = true };

if (options.ContainsKey("list"))
{
    var list = docks.ToDictionary(d => d.Key, d => d.Value.Select(p => new { p.SerialNumber, p.portNumber, p.locationId, p.os }));
    Console.WriteLine(JsonSerializer.Serialize(list, indented));
    return 0;
}

if (options.TryGetValue("led", out var led) && led is "on" or "off")
{
    var location = options.GetValueOrDefault("location", "");
    var port = options.GetValueOrDefault("port", "");
    var phone = docks.GetValueOrDefault(location)?.Find(p => p.portNumber.ToString() == port);
    if (phone == null)
    {
        Console.Error.WriteLine($"no phone at port {port} of dock {location}");
        return 2;
    }
    phone.light = led == "on" ? options.GetValueOrDefault("color", "white") : "off";
    File.WriteAllText(file, JsonSerializer.Serialize(docks, indented));
    Console.WriteLine($"dock {location} port {port} ({phone.SerialNumber}): light {phone.light}");
    return 0;
}

Console.Error.WriteLine("usage: PowerSync --list=1 | --led=on --location=L --port=P --color=C | --led=off --location=L --port=P");
return 1;

class Phone
{
    public string SerialNumber { get; set; }
    public int portNumber { get; set; }
    public string locationId { get; set; }
    public string os { get; set; }
    public string light { get; set; } = "off";
}
