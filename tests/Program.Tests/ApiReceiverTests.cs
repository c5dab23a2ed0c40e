/*
 * Tests ApiReceiver through real HTTP POSTs to its Url, reading IsConditionMet after UpdateValues
 * and Update. GetInstance hands back one receiver for the whole process, so posted values carry
 * over between tests. The tests therefore use separate input names: Alpha, Beta and Theta, and
 * Gamma, which is never posted.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Advance_Dimmer.Server;
using Xunit;

namespace Program.Tests
{
    public class ApiReceiverTests
    {
        /// <summary>
        /// These indexes follow the order of SettingsVariables.conditions.
        /// </summary>
        private const int GreaterThan = 0;
        private const int LessThan = 1;
        private static readonly HttpClient client = new HttpClient();

        private static int Input(string name) => Array.IndexOf(SettingsVariables.inputs, name);

        private static async Task<HttpStatusCode> Post(string body)
        {
            var response = await client.PostAsync(ApiReceiver.Url, new StringContent(body));
            return response.StatusCode;
        }

        private static bool ConditionMet(float threshold, string input, int condition)
        {
            var receiver = ApiReceiver.GetInstance();
            receiver.UpdateValues(threshold, Input(input), condition);
            receiver.Update();
            return receiver.IsConditionMet;
        }

        [Fact]
        public async Task PostedValueIsComparedByTheChosenCondition()
        {
            // No Gamma value has arrived, so even a threshold of −1000 isn't met.
            Assert.False(ConditionMet(-1000, "Gamma", GreaterThan));

            Assert.Equal(HttpStatusCode.OK, await Post("{\"Alpha\": 0.7}"));
            Assert.True(ConditionMet(0.5f, "Alpha", GreaterThan));
            Assert.False(ConditionMet(0.5f, "Alpha", LessThan));
            // The comparison is strict: 0.7 isn't greater than 0.7.
            Assert.False(ConditionMet(0.7f, "Alpha", GreaterThan));

            Assert.Equal(HttpStatusCode.OK, await Post("{\"Alpha\": 0.3}"));
            Assert.True(ConditionMet(0.5f, "Alpha", LessThan));
        }

        [Fact]
        public async Task BodyThatIsNotAnObjectOfNumbersIsRefusedAndChangesNothing()
        {
            // This creates the receiver, so its listener runs before the first POST.
            ApiReceiver.GetInstance();
            Assert.Equal(HttpStatusCode.OK, await Post("{\"Beta\": 2, \"Theta\": 2}"));

            Assert.Equal(HttpStatusCode.BadRequest, await Post("not json"));
            Assert.Equal(HttpStatusCode.BadRequest, await Post("[0, 0]"));
            Assert.Equal(HttpStatusCode.BadRequest, await Post("null"));
            // One non-number rejects the whole body, because deserialising fails before any value
            // is stored, so Beta keeps 2.
            Assert.Equal(HttpStatusCode.BadRequest, await Post("{\"Beta\": 0, \"Theta\": \"low\"}"));

            Assert.True(ConditionMet(1, "Beta", GreaterThan));
            Assert.True(ConditionMet(1, "Theta", GreaterThan));
        }
    }
}
