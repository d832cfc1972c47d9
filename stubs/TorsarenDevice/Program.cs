// Starts the device stand-in: dotnet run --project stubs/TorsarenDevice -- <model> <port>
using var device = new TorsarenDevice.DeviceStandIn(args.Length > 0 ? args[0] : "N6", args.Length > 1 ? int.Parse(args[1]) : 8080);
Console.WriteLine($"{device.Model} stand-in on http://127.0.0.1:{device.Port}/ (Ctrl+C stops)");
await Task.Delay(Timeout.Infinite);
