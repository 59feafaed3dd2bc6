/*
 * Downloads the about JSON, stores its license identifier, licensed portal count and software
 * version on the controller, then logs them.
 */
using System;
using System.Net.Security;
using System.Net.Sockets;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Resources;

namespace ZALLENIX.S2API
{
    public partial class Controller
    {
        public void getS2About()
        {
            string response = "";

            try
            {
                // Throwing here routes the not-connected case into the catch's logging.
                if (!Connected)
                {
                    throw new Exception("Not connected!");
                }

                response = _client.DownloadString(Address + _aboutPath);
                JToken jtxml = JObject.Parse(response);

                // The properties are set in order, so a failure partway leaves earlier ones
                // updated and later ones unchanged.
                S2LicenseID = jtxml["license"]["identifier"].ToString();
                S2MaxPortalsLicensed = (int)jtxml["license"]["maxPortals"];
                S2SwVersion = jtxml["swVersion"].ToString();

            }
            catch (Exception ex)
            {
                log($"S2API: Error during getS2About() - {ex.Message}");
                // response is still empty if the download itself failed.
                log($"S2API: **********{Environment.NewLine}{response}{Environment.NewLine}S2API: **********");
            }
            // These run even after an error, logging whatever values the properties hold.
            log.Invoke($"S2API: S2 License ID = {S2LicenseID}");
            log.Invoke($"S2API: S2 Portals Licensed = {S2MaxPortalsLicensed.ToString()}");
            log.Invoke($"S2API: S2 Version = {S2SwVersion}");
        }
    }
}
