// Stand-in for the operator's server: `dotnet run --project stubs/Server -- [port]` serves it until killed.
using System;
using System.Threading;

internal static class Program
{
    private static void Main(string[] args)
    {
        OperatorServer server = new OperatorServer(args.Length > 0 ? int.Parse(args[0]) : 8080);
        server.Start();
        Console.WriteLine("operator server stand-in on " + server.BaseUrl);
        Thread.Sleep(Timeout.Infinite);
    }
}
