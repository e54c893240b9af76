// Stand-in for the phone: starts the app under its own storage, carries out the user's commands and shows the screen.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.App;
using Android.Content;
using Plugin.BluetoothLE;

namespace Phone
{
    public static class PhoneHost
    {
        private static readonly TimeSpan Quiet = TimeSpan.FromMilliseconds(400);
        private static readonly TimeSpan Settle = TimeSpan.FromSeconds(3);

        public static Exception Crash => ActivityThread.Crash;

        public static string Screen => Crash != null ? CrashText : ActivityThread.DescribeScreen();

        public static string CrashText => "CRASH " + Crash;

        // gives the phone its storage (HOME with a Documents folder), creates the app and launches its main activity;
        // when the app runs already, closes all its screens and launches the main activity again
        public static void Start(string home)
        {
            if (ActivityThread.AppAssembly != null)
            {
                ActivityThread.Relaunch();
                ActivityThread.WaitForIdle(Quiet, Settle);
                return;
            }
            Directory.CreateDirectory(Path.Combine(home, "Documents"));
            Environment.SetEnvironmentVariable("HOME", home);
            BleSimulation.SettingsRequested += () => Application.Context.StartActivity(new Intent("android.settings.BLUETOOTH_SETTINGS"));
            ActivityThread.Start(Assembly.Load("Bririfen.Droid"));
            ActivityThread.WaitForIdle(Quiet, Settle);
        }

        // carries out one command line; returns what stood in its way (if anything) and the screen after it
        public static string Run(string line)
        {
            string[] words = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return Screen;
            }
            string rest = line.Trim().Substring(words[0].Length).Trim();
            string problem;
            try
            {
                problem = Execute(words, rest);
            }
            catch (FormatException ex)
            {
                problem = ex.Message;
            }
            ActivityThread.WaitForIdle(Quiet, Settle);
            return (problem == null ? string.Empty : "! " + problem + Environment.NewLine) + Screen;
        }

        private static string Execute(string[] words, string rest)
        {
            string first = words.Length > 1 ? words[1] : null;
            string afterFirst = first == null ? string.Empty : rest.Substring(first.Length).Trim();
            switch (words[0])
            {
                case "screen":
                    return null;
                case "tap":
                    return ActivityThread.Tap(rest);
                case "type":
                    return ActivityThread.Type(first, afterFirst);
                case "select":
                    return ActivityThread.Select(first, int.Parse(afterFirst, CultureInfo.InvariantCulture));
                case "check":
                    return ActivityThread.Check(first, afterFirst == "on");
                case "menu":
                    return ActivityThread.Menu(rest);
                case "dialog":
                    return ActivityThread.Dialog(rest);
                case "dialog-type":
                    return ActivityThread.DialogType(rest);
                case "back":
                    return ActivityThread.Back();
                case "up":
                    return ActivityThread.Up();
                case "allow":
                    return ActivityThread.Allow();
                case "deny":
                    return ActivityThread.Deny();
                case "pick":
                    return ActivityThread.Pick(rest);
                case "start":
                    return ActivityThread.StartActivity(first, words.Skip(2).Select(w => w.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : string.Empty));
                case "ble":
                    return Ble(words.Skip(1).ToArray());
                case "wait":
                    Thread.Sleep(TimeSpan.FromSeconds(double.Parse(first, CultureInfo.InvariantCulture)));
                    return null;
                case "wait-for":
                    return WaitFor(rest);
                default:
                    return "unknown command " + words[0];
            }
        }

        private static string WaitFor(string rest)
        {
            string[] parts = rest.Split(' ');
            double seconds = 10;
            string text = rest;
            if (parts.Length > 1 && double.TryParse(parts[parts.Length - 1], NumberStyles.Float, CultureInfo.InvariantCulture, out double given))
            {
                seconds = given;
                text = string.Join(" ", parts.Take(parts.Length - 1));
            }
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end && Crash == null)
            {
                if (ActivityThread.DescribeScreen(false).IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return null;
                }
                Thread.Sleep(100);
            }
            return Crash == null ? "'" + text + "' did not show within " + seconds + " s" : null;
        }

        // the radio world around the phone: PD3 devices switched on or off, the phone's Bluetooth on or off
        private static string Ble(string[] args)
        {
            switch (args.FirstOrDefault())
            {
                case "add" when args.Length > 1:
                    try
                    {
                        BleSimulation.Add(args[1], args.Skip(2).ToArray());
                        return null;
                    }
                    catch (ArgumentException ex)
                    {
                        return ex.Message;
                    }
                case "remove" when args.Length > 1:
                    return BleSimulation.Remove(args[1]) ? null : "no device " + args[1];
                case "power" when args.Length > 1:
                    BleSimulation.SetPower(args[1] == "on");
                    return null;
                default:
                    return "ble add <name> [key=value…] | ble remove <name> | ble power on|off";
            }
        }
    }
}
