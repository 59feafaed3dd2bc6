/*
 * Talks to the S2 server over HTTP. It loads the event type names, searches, reads and updates
 * people, downloads pictures, and collects personal portal ids for each partition. Most calls
 * share `_client` or copy its headers, and PUT/POST calls add the `_sessionInfo.csrft` token.
 * `getMyPortals` switches the active partition before each portal request. The start and stop
 * methods set `_stop`, which `monitoringLoopStopped` reads when the worker ends to decide whether
 * to reconnect.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;

namespace ZALLENIX.S2API
{
    public partial class Controller
    {
        /// <summary>
        /// Stores each entry of the monitor log's `type.message` array under its index as a string,
        /// so the third message is keyed "2". Any failure clears `Connected` and logs the raw
        /// response.
        /// </summary>
        public void getS2EventTypes()
        {
            string response = "";
            try
            {
                //Get Event Types
                response = _client.DownloadString(Address + "/monitor/log");
                dynamic monitorLog = JObject.Parse(response);
                JArray messages = monitorLog.type.message;
                for (int i = 0; i < messages.Count; i++)
                    _s2EventTypes.Add(i.ToString(), messages[i].ToString());
            }
            catch (Exception ex)
            {
                Connected = false;
                log("S2API: Error in getS2EventTypes() - " + ex.Message);
                log("S2API: **********" + Environment.NewLine + response + Environment.NewLine + "S2API: **********");
            }
            return;
        }

        /// <summary>
        /// Runs three queries: last name and first name as ILIKE substring matches, and employee id
        /// as an exact EQ match. Results are merged by person id, so someone matched by several
        /// filters is returned once.
        /// </summary>
        public List<S2Person> searchPeople(string searchText)
        {
            Dictionary<int, S2Person> persons = new Dictionary<int, S2Person>();
            Dictionary<string, string> searchFilters = new Dictionary<string, string>() { { "lastName", "ILIKE" }, { "firstName", "ILIKE" }, { "employeeId", "EQ" } };
            // Single quotes are doubled before going into the `_searchPeople` format, so "O'Neil"
            // becomes "%O''Neil%" for the ILIKE filters. A null search text is treated as empty,
            // which gives "%%".
            string safeText = (searchText ?? "").Replace("'", "''");
            // An empty list stands in for the response until one arrives, so a failed first
            // filter adds nobody instead of ending the search.
            string json = "[]";
            try
            {
                foreach (var s in searchFilters)
                {
                    string query = "";
                    if (s.Value.Equals("ILIKE"))
                        query = string.Format(_searchPeople, s.Key, s.Value, "%" + safeText + "%");
                    else
                        query = string.Format(_searchPeople, s.Key, s.Value, safeText);
                    // The content type is removed again once the request is done, so the shared
                    // `_client` does not send it on later GET calls.
                    _client.Headers.Add(HttpRequestHeader.ContentType, "application/json");

                    // Only a WebException is caught here. In that case `json` keeps the previous
                    // filter's response and the loop goes on.
                    try
                    {
                        json = _client.UploadString(Address + _searchPeoplePath, "POST", query);
                    }
                    catch (WebException ex)
                    {
                        log("S2API: searchPeople error: " + ex.Message);
                    }
                    _client.Headers.Remove(HttpRequestHeader.ContentType);

                    // Parse errors and missing fields reach the outer catch. That ends the
                    // remaining filters, but the people already gathered are still returned.
                    dynamic dynObj = JsonConvert.DeserializeObject(json);
                    foreach (var item in dynObj)
                    {
                        S2Person person = new S2Person
                        {
                            id = item.id,
                            employeeId = item.employeeId.ToString(),
                            firstName = item.firstName.ToString(),
                            middleName = item.middleName.ToString(),
                            lastName = item.lastName.ToString(),
                            pictureUrl = item.pictureUrl.ToString()
                        };
                        // The first record seen for an id is kept. Later duplicates from other
                        // filters or reused responses are ignored.
                        if (!persons.ContainsKey(person.id))
                            persons.Add(person.id, person);
                    }
                }
            }
            catch (Exception ex)
            {
                log("S2API: Error during searchPeople() - " + ex.Message);
                log("S2API: **********" + Environment.NewLine + json + Environment.NewLine + "S2API: **********");
            }

            return persons.Values.ToList();
        }

        /// <summary>
        /// An empty id returns null without a request. Otherwise the person at `_personPath`/id is
        /// deserialized, and any failure logs the raw response and returns null.
        /// </summary>
        public S2Person getPerson(string id)
        {
            if (id.Equals(""))
            {
                return null;
            }
            // A separate WebClient is used, with `_client`'s headers assigned to it.
            WebClient client = new WebClient();
            client.Headers = _client.Headers;
            string json = "";
            string getPersonPath = Address + _personPath + "/" + id;
            try
            {
                json = client.DownloadString(getPersonPath);
                S2Person person = JsonConvert.DeserializeObject<S2Person>(json);
                client.Dispose();
                return person;
            }
            catch (Exception ex)
            {
                log("S2API: Error during getPerson() - " + ex.Message);
                log("S2API: **********" + Environment.NewLine + json + Environment.NewLine + "S2API: **********");
                client.Dispose();
                return null;
            }
        }

        /// <summary>
        /// Sends the whole serialized person as a PUT to `_personPath`/id, with the CSRF token in
        /// the query string. A WebException is logged and not rethrown, so callers get no failure
        /// signal.
        /// </summary>
        public void modifyPerson(S2Person person)
        {
            if (person.id.Equals(""))
            {
                return;
            }

            WebClient client = new WebClient();
            client.Headers = _client.Headers;
            string path = String.Format("{0}{1}/{2}?_csrf={3}", Address, _personPath, person.id, _sessionInfo.csrft);
            // The headers are shared, but the request takes this content type off them again when
            // it is sent.
            client.Headers.Add(HttpRequestHeader.ContentType, "application/json");
            try
            {
                string json = JsonConvert.SerializeObject(person) ?? "";
                client.UploadString(path, "PUT", json);
            }
            catch (WebException ex)
            {
                log("S2API: modifyPerson error: " + ex.Message);
            }
            client.Dispose();
        }

        /// <summary>
        /// `picFile` is a server path appended to `Address`. The method returns null when the path
        /// is null or empty, or when download or decoding fails.
        /// </summary>
        public Image getPicture(string picFile)
        {
            Image result = null;
            if (!string.IsNullOrEmpty(picFile))
            {
                WebClient client = new WebClient();
                client.Headers = _client.Headers;
                try
                {
                    // The whole response is buffered before decoding; the image needs its stream
                    // open for as long as it lives, so the stream is left to the image.
                    MemoryStream mstr = new MemoryStream(client.DownloadData(Address + picFile));
                    result = Image.FromStream(mstr, true);
                }
                catch (Exception ex)
                {
                    log("S2API: Error during getPictureB64(" + picFile + ") - " + ex.Message);
                }
                client.Dispose();
            }
            return result;
        }

        /// <summary>
        /// Posts a form body holding the CSRF token and the URL-escaped JSON of the partition to
        /// `_partitionSwitchPath`. A WebException is only logged.
        /// </summary>
        private void setActivePartition(Partition partition)
        {
            WebClient client = new WebClient();
            client.Headers = _client.Headers;
            client.Headers.Add(HttpRequestHeader.ContentType, "application/x-www-form-urlencoded");
            try
            {
                string json = "csrft=" + _sessionInfo.csrft + "&json=" + Uri.EscapeDataString(JsonConvert.SerializeObject(partition));
                client.UploadString(Address + _partitionSwitchPath, "POST", json);
            }
            catch (WebException ex)
            {
                log("S2API: setActivePartition error: " + ex.Message);
            }
            client.Dispose();
        }

        /// <summary>
        /// For each known partition, switches to it and then reads the personal portals, adding
        /// each id with a "p" prefix, so portal 12 is stored as "p12".
        /// </summary>
        private void getMyPortals()
        {
            string response = "";
            try
            {
                //Get My Personal Portals
                foreach (Partition p in _partitions.Values)
                {
                    // Must come before the download below so the portal list is fetched with this
                    // partition active. A failed switch is only logged, so the fetch still runs.
                    setActivePartition(p);
                    response = _client.DownloadString(Address + _personalPortalPath);
                    foreach (dynamic portal in JArray.Parse(response))
                    {
                        _validPortalIds.Add("p" + portal.id.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other error stops the loop over the remaining partitions and marks the
                // controller disconnected.
                Connected = false;
                log("S2API: Error in getMyPortals() - " + ex.Message);
                log("S2API: **********" + Environment.NewLine + response + Environment.NewLine + "S2API: **********");
            }
            return;
        }

        /// <summary>
        /// Runs only while `Connected`. `_stop` is cleared first so that a later end of the worker
        /// counts as unexpected in `monitoringLoopStopped`.
        /// </summary>
        public void startStateMonitoring()
        {
            if (Connected)
            {
                _stop = false;
                worker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Only sets the flag. When the worker then completes, `monitoringLoopStopped` sees it and
        /// does not reconnect.
        /// </summary>
        public void stopStateMonitoring()
        {
            _stop = true;
        }

        /// <summary>
        /// Completion handler for the worker. When the loop ends without `stopStateMonitoring`
        /// having been called, it calls `reconnect`.
        /// </summary>
        public void monitoringLoopStopped(object sender, RunWorkerCompletedEventArgs e)
        {
            if (!_stop)
            {
                reconnect();
            }
        }
    }
}
