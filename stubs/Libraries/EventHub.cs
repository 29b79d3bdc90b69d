// Stand-in for the outside telemetry library (an analytics service): the events it is given are recorded in the log, nothing is sent.
using System.Reflection;
using System.Threading.Tasks;
using Laerdal.Events.Models.Enums;
using Log = Lleap.Common.Logger.Simulator.Log;

namespace Laerdal.Events.Models.Enums
{
    public enum AppEndCause
    {
        IntentionalClosed
    }
}

namespace Lleap.EventHub.Handler.Services.LleapEventHubHandler
{
    public class LleapEventHubHandlerService
    {
        private static LleapEventHubHandlerService _instance;
        private readonly string _application;

        private LleapEventHubHandlerService(Assembly application)
        {
            _application = application?.GetName().Name;
        }

        /// <summary>
        /// The one service of the program; the first call names the program's assembly.
        /// </summary>
        public static LleapEventHubHandlerService Instance(Assembly assembly = null)
        {
            lock (typeof(LleapEventHubHandlerService))
            {
                return _instance ?? (_instance = new LleapEventHubHandlerService(assembly ?? Assembly.GetEntryAssembly()));
            }
        }

        public Task SendApplicationSessionStartEventAsync()
        {
            return Record("application session start");
        }

        public Task SendApplicationSessionEndEventAsync(AppEndCause cause)
        {
            return Record("application session end, " + cause);
        }

        public Task SendClickEventAsync(string element)
        {
            return Record("click on " + element);
        }

        private Task Record(string what)
        {
            Log.Info($"Telemetry ({_application}): {what}");
            return Task.CompletedTask;
        }
    }
}
