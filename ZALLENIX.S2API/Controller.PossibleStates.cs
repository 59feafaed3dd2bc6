/*
 * Refreshes four lookup tables of possible portal, node, input and output states from a JSON
 * document downloaded through the client. Each section maps a state key to an object whose name
 * field becomes the stored value. Tables are cleared and refilled in a fixed order, and any
 * failure is logged with the raw response rather than thrown.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace ZALLENIX.S2API
{
    public partial class Controller
    {
        public void getS2PossibleStates()
        {
            // Starts empty so the error log prints an empty body when the download itself fails.
            string responseString = "";
            try
            {
                // -----------------------------------------------------------------------
                // Get the possible portal, node, input and output states in the JSON file
                // -----------------------------------------------------------------------
                responseString = _client.DownloadString(Address + _stateValuesPath);
                // Parsed as dynamic so the four sections can be read by property name; a missing
                // section throws here and lands in the catch.
                dynamic statesResponse = Newtonsoft.Json.Linq.JObject.Parse(responseString);
                var portalResponseObject = JsonConvert.DeserializeObject<Dictionary<string, object>>(statesResponse.portal.ToString());
                var nodeResponseObject = JsonConvert.DeserializeObject<Dictionary<string, object>>(statesResponse.node.ToString());
                var inputResponseObject = JsonConvert.DeserializeObject<Dictionary<string, object>>(statesResponse.input.ToString());
                var outputResponseObject = JsonConvert.DeserializeObject<Dictionary<string, object>>(statesResponse.output.ToString());

                // Each table is cleared just before it is refilled, so an exception partway leaves
                // earlier tables refreshed, the current one partial and later ones unchanged.
                _portalStates.Clear();
                foreach (var item in portalResponseObject)
                {
                    var value = item.Value;
                    // An entry such as "3": {"name": "X"} stores key "3" with value "X"; an entry
                    // without a name field throws.
                    _portalStates.Add(item.Key, value.name.Value);
                }
                _nodeStates.Clear();
                foreach (var item in nodeResponseObject)
                {
                    var value = item.Value;
                    _nodeStates.Add(item.Key, value.name.Value);
                }
                _inputStates.Clear();
                foreach (var item in inputResponseObject)
                {
                    var value = item.Value;
                    _inputStates.Add(item.Key, value.name.Value);
                }
                _outputStates.Clear();
                foreach (var item in outputResponseObject)
                {
                    var value = item.Value;
                    _outputStates.Add(item.Key, value.name.Value);
                }
            }
            catch (Exception ex)
            {
                log("S2API: Error during getS2PossibleStates() - " + ex.Message);
                log("S2API: **********" + Environment.NewLine + responseString + Environment.NewLine + "S2API: **********");
            }
        }
    }
}
