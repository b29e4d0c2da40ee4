// Stands in for the Android device's home screen: starts Dorbelia.Droid on the phone and passes the typed touches of standard input to its screen.
using System;
using AndroidDevice;

namespace Launcher
{
    static class Program
    {
        static int Main(string[] args)
        {
            using (var phone = new Phone { ExitOnKill = true })
            {
                var terminal = phone.Out;
                bool piped = Console.IsInputRedirected;
                phone.Start(typeof(Dorbelia.Droid.SplashActivity).Assembly);
                terminal.Write(phone.Screen.Print());
                while (phone.IsRunning)
                {
                    if (!piped)
                        terminal.Write("> ");
                    terminal.Flush();
                    var line = Console.In.ReadLine();
                    if (line == null || line.Trim() == "quit")
                        break;
                    if (piped)
                        terminal.WriteLine("> " + line);
                    terminal.Write(phone.Screen.Do(line));
                }
                terminal.Flush();
            }
            return 0;
        }
    }
}
