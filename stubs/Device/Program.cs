// The host example's start: installs the app on the stand-in device, launches it and reads one
// command a line from standard input until the input ends or `quit`.
using System;
using System.IO;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string data = Path.Combine(AppContext.BaseDirectory, "device-data"), activity = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--data") data = args[i + 1];
                else if (args[i] == "--activity") activity = args[i + 1];
            }
            var device = new DeviceHost(data);
            device.Event += text => Console.WriteLine("* " + text);
            device.Launch(activity);
            Console.Write(device.Screen());
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                string output = device.Do(line);
                if (output.Length > 0) Console.WriteLine(output.TrimEnd());
            }
            return 0;
        }
    }
}
