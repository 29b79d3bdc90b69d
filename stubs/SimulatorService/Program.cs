// Stand-in for the simulator's update service (a device): SimulatorService.exe <port> [state.json].
using System;
using System.Configuration;
using System.IO;
using System.Threading;

namespace SimulatorService
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 8080;
            var statePath = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "state.json");
            var remotingPort = int.Parse(ConfigurationManager.AppSettings["RemotingTCPChannelPort"]);
            var state = SimulatorState.Load(statePath);
            using (var http = new SimulatorHttpService(state, port))
            using (new SimulatorRemotingService(state, remotingPort))
            {
                http.Start();
                Console.WriteLine($"Simulator update service stand-in on http://127.0.0.1:{port}/ and tcp://127.0.0.1:{remotingPort}/UpdateService with {statePath}");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
