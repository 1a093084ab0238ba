// Stand-in for iikoFront's executable: loads the plug-in (args[0], optional module id args[1]) and reads the cashier's actions from stdin.
using System;
using System.Text;

namespace IikoFront;

public static class Program
{
    public static int Main(string[] args)
    {
        Console.OutputEncoding = new UTF8Encoding(false);
        using var host = new Host(Environment.GetEnvironmentVariable("IIKOFRONT_DATA"));
        host.ReadAnswer = Console.ReadLine;
        if (args.Length > 0)
        {
            try { host.LoadPlugin(args[0], args.Length > 1 ? int.Parse(args[1]) : 0); }
            catch (Exception e) { host.Print("[host] plug-in not started: " + e); }
        }
        host.Print("iikoFront stand-in; help lists the commands");
        string line;
        while ((line = Console.ReadLine()) != null && host.Execute(line)) { }
        host.Dispose();
        Environment.Exit(0); // requests still in flight (SailPlay unreachable) must not keep Mono from exiting
        return 0;
    }
}
