/*
 * Runs an HTTP API through which card terminals register, poll for a pending payment job and
 * report its outcome, while the host queues jobs and receives those reports through a callback.
 * Every request must carry the matching API key header before it is routed by exact path. Terminal
 * state lives in one dictionary keyed by MAC address, which the server reads and changes under a
 * lock on that dictionary. A job moves as QueueJob stores it, each poll hands it out, and a
 * matching state update clears it and passes the update to the callback.
 */
using System.Collections.Concurrent;
using ACL;
using ACL.API;
using ACL.Logging;
using ACL.Net;
using ACL.UI.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GarreMex.CardTerminal.API;

namespace GarreMex.CardTerminal
{
    /// <summary>
    /// Signature of the host callback that PaymentStateUpdated calls with each parsed status
    /// update, whether or not the update matched a queued job.
    /// </summary>
    public delegate void JobStatusUpdateCallback(JobStatusUpdate update);

    /// <summary>
    /// Outcome of QueueJob; the checks run in the order these failures are listed, so only the
    /// first failing one is reported.
    /// </summary>
    public enum QueueJobResult
    {
        Success = 0,
        UnknownTerminal = 1,
        TerminalOffline = 2,
        TerminalBusy = 3,
        CapabilityNotSupported = 4,
    }

    public class CardTerminalServer
    {
        private readonly JobStatusUpdateCallback Callback;
        /// <summary>
        /// Registered terminals keyed by MAC address, also used as the lock object for terminal
        /// state. Entries are added on first registration and are not removed by this class.
        /// </summary>
        private readonly Dictionary<string, TerminalInstance> RegisteredTerminals = new();
        /// <summary>
        /// Plain-text body for successful register and update calls; BuildResponse compares against
        /// it to pick text/plain over application/json.
        /// </summary>
        private const string ResponseOK = "ok";

        /// <summary>
        /// With Auto, $type is also honoured when reading, which is why GetContentObject vets every
        /// $type before deserializing.
        /// </summary>
        private static JsonSerializerSettings JsonSerializerSettings = new JsonSerializerSettings
        {
            // include JSON type info in serialization output
            TypeNameHandling = TypeNameHandling.Auto
        };

        // how long the card terminal server will still treat a registered terminal as online if it didn't talk to it
        // we will only treat terminals that didn't talk with us in 5 minutes as dead when queueing jobs
        internal static TimeSpan TerminalTimeoutDuration => TimeSpan.FromMinutes(5);

        public static string HandlerEndpoint => "/card_terminal_api/";

        public TerminalInstance? GetTerminalByMacAddress(string macAddress)
        {
            lock (RegisteredTerminals)
            {
                return RegisteredTerminals.GetValueOrDefault(macAddress);
            }
        }

        /// <summary>
        /// Copies the values into a new list inside the lock, so callers can enumerate while other
        /// requests register terminals.
        /// </summary>
        public IEnumerable<TerminalInstance> GetTerminals()
        {
            lock (RegisteredTerminals)
            {
                return RegisteredTerminals.Values.ToList();
            }
        }

        public CardTerminalServer(JobStatusUpdateCallback callback)
        {
            Callback = callback;
        }

        /// <summary>
        /// Always assigns a response, including 401, 400 and 404 ones, and reports the request as
        /// handled.
        /// </summary>
        public bool HandleRequest(HttpHandlerArgs args)
        {
            args.Response = HandleRequest(args.Request);

            return true;
        }

        private HttpResponse HandleRequest(HttpRequest request)
        {
            var logMessage = $"receiving request from {request.RealIP ?? request.RemoteIP} on path {request.RootPath}";
            if (request.RootPath == "/card_terminal_api/poll_job/")
            {
                Log.Debug(logMessage);
            }
            else
            {
                Log.Info(logMessage);
            }

            var _ = request.Parameters;

            var authHeaderKey = Headers.XApiKey + ":";
            var apiKey = request.GetHeaderVal(authHeaderKey);
            // A missing header also fails this comparison, so the 401 is returned before any route
            // handler runs.
            if (apiKey != ApiSecret.Secret)
            {
                if (string.IsNullOrWhiteSpace(apiKey))
                    Log.Info($"no API key provided ({Headers.XApiKey} header empty), rejecting request");
                else
                    Log.Info($"API key does not match, rejecting request");
                return new HttpResponse { Status = "HTTP/1.1 401 Unauthorized\r\n" };
            }

            // Each handler returns a body string or null, and BuildResponse turns null into 400.
            // Register and update read a JSON message envelope from the body; poll reads the MAC
            // from the terminal_mac parameter.
            return request.RootPath switch
            {
                "/card_terminal_api/register_terminal/" => BuildResponse(TerminalRegistered(GetContentObject<Terminal>(request.ContentText!))),
                "/card_terminal_api/poll_job/" => BuildResponse(PaymentJobPolled(request["terminal_mac"])),
                "/card_terminal_api/update_job_state/" => BuildResponse(PaymentStateUpdated(GetContentObject<JobStatusUpdate>(request.ContentText!))),
                _ => new HttpResponse { Status = "HTTP/1.0 404 Not found\r\n" },
            };
        }

        /// <summary>
        /// Null means a handler rejected its input, giving 400; otherwise 200, with text/plain for
        /// "ok" and application/json for anything else, such as a serialized poll response.
        /// </summary>
        private static HttpResponse BuildResponse(string? content)
        {
            if (content is null)
            {
                return new HttpResponse { Status = "HTTP/1.1 400 Bad Request\r\n" };
            }

            return new HttpResponse(content)
            {
                Status = "HTTP/1.1 200 OK\r\n",
                ContentType = content == ResponseOK ?
                    "text/plain" :
                    "application/json",
            };
        }

        /// <summary>
        /// Returns the envelope's Data, or null when the JSON is malformed, carries a rejected
        /// $type, fails deserialization, or has a version DoesVersionMatch refuses. The type check
        /// runs on the parsed token tree, so a rejected $type returns before JsonConvert creates
        /// any object.
        /// </summary>
        private static TData? GetContentObject<TData>(string text) where TData : class
        {
            API.Message<TData>? message;
            try
            {
                if (!HasOnlyApiTypeNames(JToken.Parse(text)))
                {
                    Log.Error($"rejecting JSON with unsupported type information: {text}");
                    return default;
                }
                message = JsonConvert.DeserializeObject<API.Message<TData>>(text, JsonSerializerSettings);
            }
            catch
            {
                // Exceptions from both JToken.Parse and deserialization end here, so bad JSON
                // yields null and the caller answers 400.
                Log.Error($"failed parsing JSON: {text}");
                return default;
            }
            if (message is null || !message.DoesVersionMatch())
            {
                return default;
            }

            return message.Data;
        }

        /// <summary>
        /// Rejects the input if any $type property anywhere in the tree is not a string, cannot be
        /// resolved, or fails IsApiType. A scalar root has no properties and passes.
        /// </summary>
        private static bool HasOnlyApiTypeNames(JToken token)
        {
            if (token is not JContainer container)
            {
                return true;
            }

            foreach (var property in container.DescendantsAndSelf().OfType<JProperty>())
            {
                if (property.Name != "$type")
                {
                    continue;
                }
                if (property.Value.Type != JTokenType.String)
                {
                    return false;
                }
                // Passing false makes an unresolvable name return null instead of throwing, which
                // then fails the check.
                var type = Type.GetType((string)property.Value!, false);
                if (type is null || !IsApiType(type))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Unwraps arrays to their element type, requires the type's assembly to be the one
        /// declaring Terminal, and checks every generic argument the same way unless it is
        /// primitive or string. For example, List&lt;Terminal&gt; fails because List is declared in
        /// the base library.
        /// </summary>
        private static bool IsApiType(Type type)
        {
            if (type.IsArray)
            {
                return IsApiType(type.GetElementType()!);
            }
            if (type.Assembly != typeof(Terminal).Assembly)
            {
                return false;
            }
            return type.GetGenericArguments().All(a => a.IsPrimitive || a == typeof(string) || IsApiType(a));
        }

        /// <summary>
        /// A repeat registration only refreshes LastHeartbeat; the capabilities stored the first
        /// time and any queued job stay as they were.
        /// </summary>
        private string? TerminalRegistered(Terminal? terminal)
        {
            if (terminal is null)
            {
                return null;
            }

            Log.Info($"(re-)registering terminal {terminal.MacAddress}");
            lock (RegisteredTerminals)
            {
                // if this is a known terminal just update the heartbeat timestamp
                if (RegisteredTerminals.TryGetValue(terminal.MacAddress, out var registeredTerminal))
                {
                    registeredTerminal.LastHeartbeat = DateTimeOffset.UtcNow;
                }
                // else add it to the list
                else
                {
                    RegisteredTerminals.Add(terminal.MacAddress, new TerminalInstance(terminal));
                }
            }

            return ResponseOK;
        }

        /// <summary>
        /// Unknown or missing MAC gets a failure response with JobPollingError.Unknown, never null,
        /// so polls always answer 200. The job is not cleared when sent, so every poll repeats it
        /// until a matching state update arrives.
        /// </summary>
        private string? PaymentJobPolled(string? macAddress)
        {
            lock (RegisteredTerminals)
            {
                JobResponse jobResponse;

                if (macAddress is not null && RegisteredTerminals.TryGetValue(macAddress, out var terminal))
                {
                    // One timestamp feeds both fields so heartbeat and transmission time agree.
                    var now = DateTimeOffset.UtcNow;
                    terminal.LastHeartbeat = now;
                    var job = terminal.QueuedJob;
                    jobResponse = new JobResponseSuccess(job);

                    if (job is not null)
                    {
                        Log.Info($"responding with job {job.Guid} for terminal {macAddress}");
                        terminal.JobTransmittedAt = now;
                    }
                }
                else
                {
                    Log.Info($"unknown terminal {macAddress ?? "[null]"}");
                    jobResponse = new JobResponseFailure(JobPollingError.Unknown);
                }

                // The declared Data type is the base JobResponse, so Auto type handling writes a
                // $type naming the concrete subclass.
                return JsonConvert.SerializeObject(new API.Message<JobResponse>(jobResponse), JsonSerializerSettings);
            }
        }

        /// <summary>
        /// Clears the queued job only when both the terminal and the job Guid match; unknown
        /// terminals and mismatched Guids are just logged, yet the callback still runs and "ok" is
        /// returned.
        /// </summary>
        private string? PaymentStateUpdated(JobStatusUpdate? update)
        {
            if (update is null)
            {
                return null;
            }

            Log.Info($"updating job {update.JobGuid} -> {GetStatusInfo(update)}");

            lock (RegisteredTerminals)
            {
                if (!RegisteredTerminals.TryGetValue(update.CardTerminalMacAddress, out var terminalInfo))
                {
                    Log.Info($"did not find a registered terminal for {update.CardTerminalMacAddress}");
                }
                else
                {
                    // Example: with job A queued, a late update for an earlier job B leaves A
                    // queued, and polls keep returning A.
                    if (terminalInfo.QueuedJob?.Guid != update.JobGuid)
                    {
                        Log.Info($"currently queued job {terminalInfo.QueuedJob?.Guid} in registered terminal {update.CardTerminalMacAddress} does not match incoming job update {update.JobGuid}");
                    }
                    else
                    {
                        // This is a status update for the currently queued job,
                        // reset our job state.
                        terminalInfo.QueuedJob = null;
                        terminalInfo.JobTransmittedAt = default;
                    }
                }
            }

            // Runs after the lock is released, so a slow callback does not hold up polls and
            // registrations on other threads.
            Callback(update);

            return ResponseOK;
        }

        /// <summary>
        /// Formats an update for log lines; only the accepted and rejected subclasses are matched.
        /// </summary>
        internal static string GetStatusInfo(JobStatusUpdate update)
        {
            return update switch
            {
                JobAcceptedStatusUpdate accepted => $"accepted: payment {accepted.JobResult.State}",
                JobRejectedStatusUpdate rejected => $"rejected: {rejected.Reason}",
            };
        }

        /// <summary>
        /// Allows one pending job per terminal. A terminal last heard from six minutes ago is
        /// reported offline although it stays registered. On success JobTransmittedAt is reset so
        /// the next poll stamps a fresh send time.
        /// </summary>
        public QueueJobResult QueueJob(IJob job)
        {
            lock (RegisteredTerminals)
            {
                if (!RegisteredTerminals.TryGetValue(job.CardTerminalMacAddress, out var terminalInfo))
                {
                    return QueueJobResult.UnknownTerminal;
                }

                if (terminalInfo.IsTimedOut)
                {
                    return QueueJobResult.TerminalOffline;
                }

                if (terminalInfo.IsInUse)
                {
                    return QueueJobResult.TerminalBusy;
                }

                if (!terminalInfo.Capabilities.Contains(job.GetNeededCapability()))
                {
                    return QueueJobResult.CapabilityNotSupported;
                }

                terminalInfo.QueuedJob = job;
                terminalInfo.JobTransmittedAt = default;
                return QueueJobResult.Success;
            }
        }
    }
}
