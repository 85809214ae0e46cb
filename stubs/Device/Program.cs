// The stand-in phone's console: dotnet run --project stubs/Device -- prinevo|jaltenia
//   [--fingerprint] [--face] [--data DIR]; then one command a line (see README).
using System;
using System.IO;
using System.Linq;
using Device;

var app = args.FirstOrDefault(a => !a.StartsWith("--")) ?? "prinevo";
var dataIndex = Array.IndexOf(args, "--data");
var data = dataIndex >= 0 && dataIndex + 1 < args.Length ? args[dataIndex + 1] : Path.Combine(Path.GetTempPath(), "alnovo-device", app);
using var phone = new Phone();
Console.WriteLine(phone.Boot(app, data, args.Contains("--fingerprint"), args.Contains("--face")));
Console.WriteLine(phone.WaitForApp());
string line;
while ((line = Console.ReadLine()) != null)
{
    if (line.Trim() == "quit") break;
    if (line.Trim().Length == 0) continue;
    Console.WriteLine("> " + line);
    Console.WriteLine(phone.Run(line));
}
