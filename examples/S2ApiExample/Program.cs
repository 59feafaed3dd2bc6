// A short example of the S2 API library: connects to the controller given on the command line
// (address, user, password), prints its configuration and what monitoring reports, and runs one
// library call for each line typed on standard input.
using System;
using System.Drawing;
using System.Linq;
using ZALLENIX.S2API;

namespace S2ApiExample
{
    public static class Program
    {
        private static Controller _controller;

        public static void Main(string[] args)
        {
            // The program needs at least three arguments. With fewer, args[2] throws before
            // anything is printed, because no try surrounds this part. Console.WriteLine is passed
            // as the fourth argument, so whatever the Controller calls it with is printed to the
            // console.
            _controller = new Controller(args[0], args[1], args[2], Console.WriteLine);
            // The result of connect is not taken from a return value. It is read afterwards from
            // the Connected property.
            _controller.connect(false);
            Console.WriteLine("Connected: " + _controller.Connected);
            if (!_controller.Connected)
                return;

            // getS2Config is called before the loops below, which then read the Nodes, Portals,
            // Inputs and Outputs dictionaries. Each list is printed in the order its dictionary
            // enumerates its values.
            _controller.getS2Config();
            foreach (Node node in _controller.Nodes.Values)
                Console.WriteLine("Node {0} \"{1}\"", node._id, node._name);
            foreach (Portal portal in _controller.Portals.Values)
                Console.WriteLine("Portal {0} \"{1}\" partition {2}", portal._id, portal._name, portal.partitionId);
            foreach (Input input in _controller.Inputs.Values)
                Console.WriteLine("Input {0} \"{1}\" node {2}", input._id, input._name, input.NodeId);
            foreach (Output output in _controller.Outputs.Values)
                Console.WriteLine("Output {0} \"{1}\" node {2}", output._id, output._name, output.NodeId);

            // Both handlers are attached before startStateMonitoring is called, so they are in
            // place when the first updates arrive.
            _controller.StateEventReceived += (s, e) =>
            {
                // The chained type tests pick which State to print. Anything that is not a Node,
                // Portal or Input is cast to Output.
                foreach (S2Object o in e.updatedObjects)
                    Console.WriteLine("State: {0} \"{1}\" {2}", o._id, o._name, o is Node n ? n.State : o is Portal p ? p.State : o is Input i ? i.State : ((Output)o).State);
            };
            _controller.EventReceived += (s, e) =>
            {
                foreach (S2Event a in e.activityLog)
                    Console.WriteLine("Event: type {0}, portal {1}, node {2}, person {3}", a.EventTypeId, a.PortalId, a.NodeId, a.PersonId);
            };
            _controller.startStateMonitoring();

            string line;
            // The loop ends at the end of standard input, where ReadLine gives null, or at a line
            // that is exactly "quit" after trimming. The match is case-sensitive.
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                // Empty entries are dropped, so "door  3  unlock" gives the three words door, 3
                // and unlock. Only spaces separate words; tabs do not.
                string[] words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                    continue;
                // Every failure of a command is printed and the loop goes on. That includes a
                // missing word (IndexOutOfRangeException from words[1]) and a non-numeric id
                // (FormatException from int.Parse).
                try
                {
                    Run(words);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Error: " + e.GetType().Name + ": " + e.Message);
                }
            }

            // Monitoring is stopped before disconnecting. Both calls are reached only when the
            // input loop ends normally.
            _controller.stopStateMonitoring();
            _controller.disconnect();
        }

        private static void Run(string[] words)
        {
            // The command word is matched case-sensitively. Anything unknown, for example "help"
            // or "About", falls to the usage text.
            switch (words[0])
            {
                case "about":
                    _controller.getS2About();
                    Console.WriteLine("Licence {0}, {1} portals licensed, software {2}", _controller.S2LicenseID, _controller.S2MaxPortalsLicensed, _controller.S2SwVersion);
                    break;
                case "reference":
                    _controller.GetAccessLevels();
                    _controller.GetCardFormats();
                    _controller.GetCardStatuses();
                    _controller.GetPersonConfig();
                    _controller.GetLocations();
                    _controller.GetPartitions();
                    break;
                case "threat":
                    // The location is printed as typed but looked up as a parsed int. For example,
                    // "threat 007" prints 007 but queries location 7.
                    _controller.GetThreatLevels();
                    Console.WriteLine("Threat level of location {0}: {1}, change needs the password: {2}", words[1],
                                      _controller.GetCurrentThreatLevel(int.Parse(words[1])), _controller.IsThreatLevelPasswordRequired());
                    break;
                case "setthreat":
                    _controller.ChangeThreatLevel(int.Parse(words[1]), int.Parse(words[2]));
                    break;
                case "door":
                    // The portal id is passed as the typed string. Its partition is looked up
                    // first and handed to setDoorState together with the command word, which is
                    // passed unchanged.
                    int partitionId = _controller.getPortalPartitionId(words[1]);
                    Console.WriteLine("Door command sent: " + _controller.setDoorState(words[1], words[2], partitionId));
                    break;
                case "people":
                    // Everything after the command word is joined back with single spaces. For
                    // example, "people  Ann   Lee" searches for "Ann Lee", and "people" alone
                    // searches for an empty string.
                    foreach (S2Person found in _controller.searchPeople(string.Join(" ", words.Skip(1))))
                        Console.WriteLine("Person {0}: {1} {2} ({3})", found.id, found.firstName, found.lastName, found.employeeId);
                    break;
                case "person":
                    S2Person person = _controller.getPerson(words[1]);
                    // A null picture is printed as "none"; otherwise its width and height are
                    // shown, for example 120x160.
                    Image picture = _controller.getPicture(person.pictureUrl);
                    Console.WriteLine("Person {0}: {1} {2} ({3}), picture {4}", person.id, person.firstName, person.lastName, person.employeeId,
                                      picture == null ? "none" : picture.Width + "x" + picture.Height);
                    foreach (S2PersonCredential card in person.accessCards)
                        Console.WriteLine("  Card {0}: {1}, format {2}, status {3}", card.id, card.encodedNumber, card.cardFormatId, card.cardStatusId);
                    break;
                case "add":
                    // All four words are required. The partition id is passed as a string, without
                    // parsing.
                    _controller.AddPerson(new S2NewPerson { firstName = words[1], lastName = words[2], employeeId = words[3], partitionId = words[4] });
                    break;
                case "rename":
                    // The whole person is fetched, only the first name is changed, and the whole
                    // object is sent back. The person is then fetched again, so the printed name
                    // is what the controller now holds, not the local copy.
                    S2Person renamed = _controller.getPerson(words[1]);
                    renamed.firstName = words[2];
                    _controller.modifyPerson(renamed);
                    Console.WriteLine("First name now: " + _controller.getPerson(words[1]).firstName);
                    break;
                default:
                    Console.WriteLine("Commands: about, reference, threat <locationId>, setthreat <locationId> <levelId>, door <portalId> <command>, "
                                      + "people <text>, person <id>, add <first> <last> <employeeId> <partitionId>, rename <id> <first>, quit");
                    break;
            }
        }
    }
}
