/*
 * Stand-in for the processing service, which can't be had here: starts ProcessingServiceStandIn
 * on localhost. Arguments: the port (8733 when left out) and the length of a task's progress step
 * in milliseconds (500 when left out). It runs until the process is stopped.
 */
using System;
using System.Threading;

namespace BraroTec.ProcessingService.StandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8733;
            TimeSpan stepLength = TimeSpan.FromMilliseconds(args.Length > 1 ? int.Parse(args[1]) : 500);
            ProcessingServiceStandIn.Open(new ProcessingServiceStandIn(stepLength), port);
            Console.WriteLine($"Processing service stand-in listening on net.tcp://localhost:{port}/ProcessingService");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
