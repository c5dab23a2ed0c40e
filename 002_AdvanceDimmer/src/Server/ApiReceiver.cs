using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;

namespace Advance_Dimmer.Server
{
    /// <summary>
    /// Receives the signal: each POST to Url carries a JSON object of input name to number, and
    /// the newest value of each name is kept. Update compares the chosen input with the threshold.
    /// </summary>
    public class ApiReceiver
    {
        public const string Url = "http://localhost:5005/";

        private static readonly object instanceLock = new object();
        private static ApiReceiver? instance;

        private readonly ConcurrentDictionary<string, float> values = new ConcurrentDictionary<string, float>();
        private readonly HttpListener listener = new HttpListener();
        private float threshold;
        private int inputIndex;
        private int conditionIndex;

        public bool IsConditionMet { get; private set; }

        private ApiReceiver()
        {
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(Listen);
        }

        public static ApiReceiver GetInstance()
        {
            lock (instanceLock)
            {
                return instance ??= new ApiReceiver();
            }
        }

        public void UpdateValues(float threshold, int inputIndex, int conditionIndex)
        {
            this.threshold = threshold;
            this.inputIndex = inputIndex;
            this.conditionIndex = conditionIndex;
        }

        /// <summary>
        /// Called on the UI thread every frame or at the chosen rate, so it only reads the newest
        /// value. The condition is not met while no value of the chosen input has come.
        /// </summary>
        public void Update()
        {
            IsConditionMet = values.TryGetValue(SettingsVariables.inputs[inputIndex], out float value)
                && (SettingsVariables.conditions[conditionIndex] == "Greater Than" ? value > threshold : value < threshold);
        }

        private async Task Listen()
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var request = context.Request;
                context.Response.StatusCode = request.HttpMethod != "POST" ? 405 : Receive(request) ? 200 : 400;
                context.Response.Close();
            }
        }

        private bool Receive(HttpListenerRequest request)
        {
            try
            {
                using var reader = new StreamReader(request.InputStream, request.ContentEncoding);
                var posted = JsonSerializer.Deserialize<Dictionary<string, float>>(reader.ReadToEnd());
                if (posted == null)
                {
                    return false;
                }

                foreach (var pair in posted)
                {
                    values[pair.Key] = pair.Value;
                }
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
        }
    }
}
