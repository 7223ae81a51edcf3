// Stand-in for the program's companion Windows service, which this repo does not hold: a console
// named-pipe server (pipe "selmeNex", or the name given as the first argument) that speaks
// ClientNamedPipePeer's line-per-JSON-envelope protocol and answers the three client requests.
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SelmeNexService.Contracts;

namespace SelmeNexService
{
    public static class Program
    {
        private static readonly object Sync = new object();
        private static bool _registeredForRestart;
        private static int _registryFeaturesDisabled;

        public static void Main(string[] args)
        {
            var pipeName = args.Length > 0 ? args[0] : "selmeNex";
            Console.WriteLine($"SelmeNexService stand-in listening on pipe \"{pipeName}\"");
            while (true)
            {
                var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut,
                    NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                pipe.WaitForConnection();
                Console.WriteLine("Client connected");
                Task.Run(() => Serve(pipe));
            }
        }

        private static void Serve(NamedPipeServerStream pipe)
        {
            using (pipe)
            {
                var reader = new StreamReader(pipe);
                var writer = new StreamWriter(pipe) { AutoFlush = true };
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var request = JObject.Parse(line);
                    var reply = new JObject { ["Id"] = Guid.NewGuid().ToString(), ["ReplyTo"] = request["Id"] };
                    var type = (string)request["Type"];
                    Console.WriteLine("Request: " + type);
                    lock (Sync)
                    {
                        if (type == typeof(DisableRegistryFeaturesClientRequest).FullName)
                        {
                            _registryFeaturesDisabled++;
                            Console.WriteLine($"Registry features disabled (request #{_registryFeaturesDisabled})");
                            reply["Payload"] = true;
                        }
                        else if (type == typeof(RegisterForRestart).FullName)
                        {
                            _registeredForRestart = true;
                            Console.WriteLine("Registered for restart");
                        }
                        else if (type == typeof(HasRegisteredForRestart).FullName)
                        {
                            reply["Payload"] = _registeredForRestart;
                            Console.WriteLine("Registered for restart: " + _registeredForRestart);
                        }
                        else
                        {
                            reply["Error"] = "Unknown request " + type;
                        }
                    }
                    writer.WriteLine(reply.ToString(Formatting.None));
                }
            }
            Console.WriteLine("Client disconnected");
        }
    }
}
