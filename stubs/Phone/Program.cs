// Stand-in for the phone's user interface: reads the user's actions from standard input, one per line, and prints the screen.
using System;
using System.IO;

namespace Phone
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            AppDomain.CurrentDomain.UnhandledException += (sender, e) =>
            {
                Console.WriteLine("CRASH " + e.ExceptionObject);
                Environment.Exit(1);
            };
            PhoneHost.Start(Path.Combine(AppContext.BaseDirectory, "phone-data"));
            Console.WriteLine(PhoneHost.Screen);
            string line;
            while (PhoneHost.Crash == null && (line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                Console.WriteLine("> " + line.Trim());
                Console.WriteLine(PhoneHost.Run(line));
            }
            return PhoneHost.Crash == null ? 0 : 1;
        }
    }
}
