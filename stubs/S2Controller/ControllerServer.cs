// Stand-in for the access-control controller's web API (see Program.cs). Every answer is computed
// from the data file and from what the clients did: logins, partition switches, door commands,
// people and threat level changes, and the field events that POST /simulate/state and
// /simulate/activity make happen.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace S2Controller
{
    public class ControllerServer
    {
        private class Session
        {
            public JObject User;
            public string Csrft;
            public int Partition;
            // The sequence number of the last change this session's activity query has seen.
            public long Seen;
        }

        private class Refusal : Exception
        {
            public Refusal(int status, string message) : base(message)
            {
                Status = status;
            }

            public int Status { get; }
        }

        private readonly object _lock = new object();
        private readonly string _dataDirectory;
        private readonly JObject _data;
        private readonly Dictionary<string, JObject> _stateMachines = new Dictionary<string, JObject>();
        private readonly Dictionary<string, long> _changedAt = new Dictionary<string, long>();
        private readonly List<KeyValuePair<long, JObject>> _activity = new List<KeyValuePair<long, JObject>>();
        private readonly Dictionary<string, Session> _sessions = new Dictionary<string, Session>();
        private long _sequence;
        private HttpListener _listener;

        public ControllerServer(string dataFile)
        {
            _dataDirectory = Path.GetDirectoryName(Path.GetFullPath(dataFile));
            _data = JObject.Parse(File.ReadAllText(dataFile));
            foreach (JObject node in _data["nodes"])
            {
                foreach (JObject item in new[] { node }.Concat(node["portals"]).Concat(IoOf(node)))
                    _stateMachines.Add((string)item["statemachineid"], item);
            }
        }

        public string Url { get; private set; }

        public void Start(int port)
        {
            Url = "http://127.0.0.1:" + port;
            _listener = new HttpListener();
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    // The listener was closed.
                    return;
                }
                ThreadPool.QueueUserWorkItem(state => Handle(context));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            byte[] bytes;
            try
            {
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                lock (_lock)
                {
                    object result = Route(context.Request, body);
                    bytes = result as byte[];
                    response.ContentType = bytes != null ? "image/png" : result is JToken ? "application/json" : "text/plain";
                    if (bytes == null)
                        bytes = Encoding.UTF8.GetBytes(result is JToken ? ((JToken)result).ToString(Formatting.None) : result.ToString());
                }
            }
            catch (Exception e)
            {
                response.StatusCode = e is Refusal ? ((Refusal)e).Status : 500;
                bytes = Encoding.UTF8.GetBytes(e.Message);
            }
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
            response.Close();
        }

        private object Route(HttpListenerRequest request, string body)
        {
            string path = request.Url.AbsolutePath;
            Dictionary<string, string> form = Form(body);
            if (path == "/login/")
                return Login(form);
            if (path == "/simulate/state")
                return SetState(Field(form, "statemachineid"), Field(form, "state"));
            if (path == "/simulate/activity")
                return AddActivity(JObject.Parse(body));

            Cookie cookie = request.Cookies["session_id"];
            Session session;
            if (cookie == null || !_sessions.TryGetValue(cookie.Value, out session))
                throw new Refusal(401, "No live session");

            switch (path)
            {
                case "/logout/":
                    _sessions.Remove(cookie.Value);
                    return new JObject();
                case "/partition/":
                    return _data["partitions"];
                case "/partition/switch/":
                    CheckCsrft(session, form);
                    session.Partition = (int)JObject.Parse(Field(form, "json"))["id"];
                    return new JObject { ["id"] = session.Partition };
                case "/portal/":
                    return new JArray(Portals().Where(p => (int)p.Key["partition"] == session.Partition && IsGiven(session, p.Value))
                                               .Select(p => new JObject { ["id"] = p.Value["id"], ["name"] = p.Value["name"] }));
                case "/location/":
                    return new JArray(_data["locations"].Where(l => (int)l["partition"] == session.Partition).Select(Location));
                case "/activity/query/":
                    return Query(session);
                case "/stateValue/":
                    return _data["stateValues"];
                case "/monitor/log":
                    int count = _data["eventTypes"].Children<JProperty>().Max(t => int.Parse(t.Name)) + 1;
                    return new JObject { ["type"] = new JObject { ["message"] = new JArray(Enumerable.Range(0, count).Select(i => (string)_data["eventTypes"][i.ToString()] ?? "")) } };
                case "/portal/unlock/":
                case "/portal/lock/":
                case "/portal/disable/":
                    return DoorCommand(session, path.Split('/')[2], form);
                case "/nbws/ui/about":
                    return new JObject { ["license"] = _data["license"], ["swVersion"] = _data["swVersion"] };
                case "/nbws/personapi/person/query":
                    return QueryPeople(JObject.Parse(body));
                case "/nbws/personapi/person":
                    return AddPerson(session, JObject.Parse(body));
                case "/nbws/personapi/ref/access-levels":
                    return new JObject { ["rows"] = _data["accessLevels"] };
                case "/nbws/personapi/ref/card-formats":
                    return new JObject { ["rows"] = _data["cardFormats"] };
                case "/nbws/personapi/ref/card-statuses":
                    return new JObject { ["rows"] = _data["cardStatuses"] };
                case "/nbws/personapi/ref/person-config":
                    return _data["personConfig"];
                case "/threatLevel/":
                    return _data["threatLevels"];
                case "/threatLevel/currentlevel/":
                    return FindLocation(request.QueryString["id"])["threatLevelId"].ToString();
                case "/threatLevel/passwordrequired":
                    return (bool)_data["threatLevelPasswordRequired"] ? "1" : "0";
                case "/threatLevel/change/insert":
                    return ChangeThreatLevel(session, form);
            }
            if (path.StartsWith("/nbws/personapi/person/"))
                return Person(session, request, path.Substring("/nbws/personapi/person/".Length), body);
            if (path.StartsWith("/upload/pics/"))
            {
                string file = Path.Combine(_dataDirectory, Path.GetFileName(path));
                if (!File.Exists(file))
                    throw new Refusal(404, "No picture " + path);
                return File.ReadAllBytes(file);
            }
            throw new Refusal(404, "Unknown path " + path);
        }

        private JObject Login(Dictionary<string, string> form)
        {
            JObject user = (JObject)_data["users"].FirstOrDefault(u => (string)u["username"] == Field(form, "username") && (string)u["password"] == Field(form, "password"));
            if (user == null)
                throw new Refusal(401, "Wrong username or password");
            string id = Guid.NewGuid().ToString("N");
            Session session = new Session { User = user, Csrft = Guid.NewGuid().ToString("N"), Partition = (int)_data["partitions"][0]["id"], Seen = _sequence };
            _sessions.Add(id, session);
            return new JObject { ["session_id"] = id, ["csrft"] = session.Csrft };
        }

        private static void CheckCsrft(Session session, Dictionary<string, string> form)
        {
            if (Field(form, "csrft") != session.Csrft)
                throw new Refusal(403, "Wrong csrft");
        }

        /// <summary>
        /// The configuration tree, the states changed since this session's previous query and the
        /// activity entries added since then.
        /// </summary>
        private JObject Query(Session session)
        {
            JArray configuration = new JArray();
            foreach (JObject partition in _data["partitions"])
            {
                JArray nodes = new JArray();
                foreach (JObject node in _data["nodes"].Where(n => (int)n["partition"] == (int)partition["id"]))
                {
                    JArray children = new JArray();
                    foreach (JObject portal in node["portals"])
                    {
                        JArray doorIo = new JArray();
                        foreach (string type in new[] { "dsm", "rex", "lock" })
                        {
                            if (portal[type] != null)
                                doorIo.Add(Element(type, IoOf(node).First(io => (int)io["id"] == (int)portal[type]), null));
                        }
                        children.Add(Element("portal", portal, doorIo));
                    }
                    foreach (JObject blade in node["blades"])
                    {
                        children.Add(Element("blade", blade, new JArray(blade["inputs"].Select(i => Element("input", i, null))
                                                                           .Concat(blade["outputs"].Select(o => Element("output", o, null))))));
                    }
                    nodes.Add(Element("node", node, children));
                }
                configuration.Add(Element("partition", partition, nodes));
            }

            JObject statusChanges = new JObject();
            foreach (KeyValuePair<string, long> changed in _changedAt.Where(c => c.Value > session.Seen))
                statusChanges[changed.Key] = new JObject { ["state"] = _stateMachines[changed.Key]["state"] };
            JArray added = new JArray(_activity.Where(a => a.Key > session.Seen).Select(a => a.Value));
            session.Seen = _sequence;

            return new JObject
            {
                ["configuration"] = configuration,
                ["statusChanges"] = statusChanges,
                ["activityLog"] = new JObject { ["activity"] = new JObject { ["added"] = added } }
            };
        }

        private static JObject Element(string type, JToken source, JArray children)
        {
            JObject element = new JObject { ["type"] = type, ["id"] = source["id"], ["name"] = source["name"] };
            if (source["statemachineid"] != null)
                element["statemachineid"] = source["statemachineid"];
            if (children != null)
                element["children"] = children;
            return element;
        }

        private static IEnumerable<JToken> IoOf(JToken node)
        {
            return node["blades"].SelectMany(b => b["inputs"].Concat(b["outputs"]));
        }

        // Each portal with its node.
        private IEnumerable<KeyValuePair<JToken, JToken>> Portals()
        {
            return _data["nodes"].SelectMany(n => n["portals"].Select(p => new KeyValuePair<JToken, JToken>(n, p)));
        }

        // Whether the session's user is given the portal.
        private static bool IsGiven(Session session, JToken portal)
        {
            return session.User["portals"].Any(id => (int)id == (int)portal["id"]);
        }

        private JObject SetState(string stateMachineId, string state)
        {
            JObject item;
            if (stateMachineId == null || !_stateMachines.TryGetValue(stateMachineId, out item))
                throw new Refusal(404, "Unknown state machine " + stateMachineId);
            item["state"] = state;
            _changedAt[stateMachineId] = ++_sequence;
            return item;
        }

        private JObject AddActivity(JObject entry)
        {
            _activity.Add(new KeyValuePair<long, JObject>(++_sequence, entry));
            return entry;
        }

        private JObject DoorCommand(Session session, string command, Dictionary<string, string> form)
        {
            CheckCsrft(session, form);
            KeyValuePair<JToken, JToken> portal = Portals().FirstOrDefault(p => p.Value["id"].ToString() == Field(form, "id"));
            if (portal.Value == null)
                throw new Refusal(404, "Unknown portal " + Field(form, "id"));
            if (!IsGiven(session, portal.Value))
                throw new Refusal(403, "Portal " + portal.Value["id"] + " is not given to " + session.User["username"]);
            if ((int)portal.Key["partition"] != session.Partition && Field(form, "allPartitions") != "true")
                throw new Refusal(403, "Portal " + portal.Value["id"] + " is outside the active partition");

            JToken effect = _data["doorCommands"][command][Field(form, "persist") ?? Field(form, "disable") ?? ""];
            if (effect == null)
                throw new Refusal(400, "Unknown door command");
            SetState((string)portal.Value["statemachineid"], (string)effect["state"]);
            AddActivity(new JObject
            {
                ["typeid"] = effect["typeid"],
                ["portalid"] = portal.Value["id"].ToString(),
                ["partitionid"] = portal.Key["partition"].ToString(),
                ["networknode"] = portal.Key["name"]
            });
            return new JObject { ["id"] = portal.Value["id"], ["state"] = portal.Value["state"] };
        }

        private JArray QueryPeople(JObject query)
        {
            IEnumerable<JToken> people = _data["people"];
            foreach (JToken clause in query["EntityClause"]["clauses"])
            {
                JToken attribute = clause["AttributeClause"];
                string name = (string)attribute["name"];
                JToken value = attribute["value"];
                switch ((string)attribute["operator"])
                {
                    case "ILIKE":
                        Regex pattern = new Regex("^" + Regex.Escape(Unquote(value)).Replace("%", ".*") + "$", RegexOptions.IgnoreCase);
                        people = people.Where(p => pattern.IsMatch((string)p[name] ?? ""));
                        break;
                    case "EQ":
                        people = people.Where(p => (string)p[name] == Unquote(value));
                        break;
                    case "IN":
                        people = people.Where(p => value.Any(v => (string)v == (string)p[name]));
                        break;
                    default:
                        throw new Refusal(400, "Unknown operator " + attribute["operator"]);
                }
            }
            return new JArray(people.Select(p => new JObject
            {
                ["id"] = p["id"],
                ["employeeId"] = p["employeeId"],
                ["firstName"] = p["firstName"],
                ["middleName"] = p["middleName"],
                ["lastName"] = p["lastName"],
                ["pictureUrl"] = p["pictureUrl"]
            }));
        }

        // Single quotes arrive doubled inside a clause's value.
        private static string Unquote(JToken value)
        {
            return ((string)value)?.Replace("''", "'");
        }

        private JToken Person(Session session, HttpListenerRequest request, string id, string body)
        {
            JToken person = _data["people"].FirstOrDefault(p => p["id"].ToString() == id);
            if (person == null)
                throw new Refusal(404, "Unknown person " + id);
            if (request.HttpMethod == "PUT")
            {
                if (request.QueryString["_csrf"] != session.Csrft)
                    throw new Refusal(403, "Wrong _csrf");
                foreach (JProperty property in JObject.Parse(body).Properties().Where(p => p.Name != "id"))
                    person[property.Name] = property.Value;
            }
            return person;
        }

        private JObject AddPerson(Session session, JObject person)
        {
            person["id"] = _data["people"].Max(p => (int)p["id"]) + 1;
            if (person["disabled"] == null)
                person["disabled"] = false;
            if (person["partitionId"] == null)
                person["partitionId"] = session.Partition;
            ((JArray)_data["people"]).Add(person);
            return person;
        }

        private JObject FindLocation(string id)
        {
            JObject location = (JObject)_data["locations"].FirstOrDefault(l => l["id"].ToString() == id);
            if (location == null)
                throw new Refusal(404, "Unknown location " + id);
            return location;
        }

        private JObject Location(JToken location)
        {
            JObject answer = (JObject)location.DeepClone();
            answer.Remove("partition");
            answer["threatLevelName"] = _data["threatLevels"].First(t => (int)t["id"] == (int)location["threatLevelId"])["name"];
            return answer;
        }

        private JObject ChangeThreatLevel(Session session, Dictionary<string, string> form)
        {
            CheckCsrft(session, form);
            JObject change = JObject.Parse(Field(form, "json"));
            if ((bool)_data["threatLevelPasswordRequired"] && (string)change["password"] != (string)session.User["password"])
                throw new Refusal(403, "Wrong password");
            int level = (int)change["threatLevel"];
            if (!_data["threatLevels"].Any(t => (int)t["id"] == level))
                throw new Refusal(400, "Unknown threat level " + level);
            JObject location = FindLocation(change["location"].ToString());
            SetThreatLevel(location, level, (bool?)change["applytosublocations"] == true);
            return Location(location);
        }

        private void SetThreatLevel(JObject location, int level, bool sublocations)
        {
            location["threatLevelId"] = level;
            if (!sublocations)
                return;
            foreach (JObject child in _data["locations"].Where(l => (int)l["parentlocationid"] == (int)location["id"]))
                SetThreatLevel(child, level, true);
        }

        private static Dictionary<string, string> Form(string body)
        {
            Dictionary<string, string> form = new Dictionary<string, string>();
            foreach (string pair in body.Split('&').Where(p => p.Contains("=")))
            {
                string[] parts = pair.Split(new[] { '=' }, 2);
                form[Uri.UnescapeDataString(parts[0])] = Uri.UnescapeDataString(parts[1]);
            }
            return form;
        }

        private static string Field(Dictionary<string, string> form, string key)
        {
            string value;
            return form.TryGetValue(key, out value) ? value : null;
        }
    }
}
