/*
 * Switches a lamp unit between three configurations by turning individual power ports on or off
 * through HTTP requests. SetRCUMode finds the port for each role in the supplied list and passes
 * it to SetPortState. SetPortState builds a URL with GUDEGenerateRequest, sends it, and reads the
 * returned status page with GetPortStateFromResponse to confirm the port reached the requested
 * state. currentMode changes only after all three port changes succeed, so a failure part way
 * leaves it at the previous mode even though earlier ports were already switched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;

namespace RalviLor.Devices
{
    public class RCUController
    {
        /// <summary>
        /// Each mode is a fixed on/off combination of the ThAr, Flat and FlipMirror ports, as
        /// applied in SetRCUMode.
        /// </summary>
        public enum RCUMode
        {
            ThArLamp,
            FlatLamp,
            Off
        }

        /// <summary>
        /// The integer value is sent as the s parameter of the request; Unknown comes only from
        /// parsing a digit other than 0 or 1.
        /// </summary>
        private enum GUDEPortState
        {
            On = 1,
            Off = 0,
            Unknown = -1
        }

        /// <summary>
        /// Should hold a port for each RCUPortType; if one is missing, Find returns null and
        /// SetPortState fails when it reads PortNumber.
        /// </summary>
        private List<RCUPort> portList;
        private string GUDEIPAddress = null;

        /// <summary>
        /// Starts as Off without asking the device, so it records the last successful SetRCUMode
        /// call rather than the measured hardware state.
        /// </summary>
        private RCUMode currentMode = RCUMode.Off;

        public RCUController(string IPAddress, List<RCUPort> portList)
        {          
           
            GUDEIPAddress = IPAddress;
            this.portList = portList;
        }

        public void ChangeIpAddress(string newIpAddress)
        {
            GUDEIPAddress = newIpAddress;
        }

        /// <summary>
        /// Ports are switched one at a time in the order ThAr, Flat, FlipMirror, and any exception
        /// stops the sequence at that point.
        /// </summary>
        public void SetRCUMode(RCUMode mode)
        {
            try
            {
                if (mode == RCUMode.Off)
                {
                    SetPortState(portList.Find(a => a.PortType == RCUPortType.ThAr), GUDEPortState.Off);
                    SetPortState(portList.Find(a => a.PortType == RCUPortType.Flat), GUDEPortState.Off);
                    SetPortState(portList.Find(a => a.PortType == RCUPortType.FlipMirror), GUDEPortState.Off);

                    currentMode = RCUMode.Off;
                }
                else if (mode == RCUMode.ThArLamp)
                {
                    SetPortState(portList.Find(a => a.PortType == RCUPortType.ThAr), GUDEPortState.On);
                    SetPortState(portList.Find(a => a.PortType == RCUPortType.Flat), GUDEPortState.Off);
                    SetPortState(portList.Find(a => a.PortType == RCUPortType.FlipMirror), GUDEPortState.On);

                    currentMode = RCUMode.ThArLamp;
                }
                else if (mode == RCUMode.FlatLamp)
                {
                    SetPortState(portList.Find(a => a.PortType == RCUPortType.ThAr), GUDEPortState.Off);
                    SetPortState(portList.Find(a => a.PortType == RCUPortType.Flat), GUDEPortState.On);
                    SetPortState(portList.Find(a => a.PortType == RCUPortType.FlipMirror), GUDEPortState.On);

                    currentMode = RCUMode.FlatLamp;
                }
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Returns the cached mode and sends no request.
        /// </summary>
        public RCUMode CurrentMode()
        {
            return currentMode;
        }

        private string GUDEGenerateRequest(int portNumber, GUDEPortState portState)
        {
            return "http://" + GUDEIPAddress + "/ov.html?cmd=1&p=" + portNumber + "&s=" + (int)portState;
        }

        private void SetPortState(RCUPort port, GUDEPortState state)
        {
            string request = GUDEGenerateRequest(port.PortNumber, state);

            try
            {
                WebRequest webRequest = WebRequest.Create(request);
                webRequest.Credentials = CredentialCache.DefaultCredentials;
                // With Proxy set to null the request goes straight to the device, and the 1000 ms
                // Timeout bounds how long each port change can block.
                webRequest.Proxy = null;
                webRequest.Timeout = 1000;

                HttpWebResponse response = (HttpWebResponse)webRequest.GetResponse();

                if (response.StatusCode != HttpStatusCode.OK)
                    throw new Exception("[RCU001] Response StatusCode != OK");

                Stream dataStream = response.GetResponseStream();

                StreamReader reader = new StreamReader(dataStream);
                // The body is the device's status page, which lists the state of every port and is
                // used below to verify the change.
                string responseFromServer = reader.ReadToEnd();
                reader.Close();
                dataStream.Close();
                response.Close();

                // Check if success
                if (GetPortStateFromResponse(responseFromServer, port.PortNumber) != state)
                    throw new Exception("[RCU002] Port state incorrect after change");
            }
            catch (WebException e1)
            {
                throw e1;
            }
            catch (Exception e2)
            {
                throw e2;
            }
        }

        /// <summary>
        /// Reads each line that contains the powerstate marker and takes the single character just
        /// before the first "\"&gt; as that port's state, keeping the states in page order. Port
        /// numbers are 1-based, so port 1 reads states[0]. A character that is not a digit throws,
        /// and a port number above the marker count makes the list index throw.
        /// </summary>
        private GUDEPortState GetPortStateFromResponse(string htmlResponse, int portNumber)
        {
            List<GUDEPortState> states = new List<GUDEPortState>();

            using (StringReader reader = new StringReader(htmlResponse))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.Contains("http-equiv=\"powerstate\""))
                    {
                        int htmlIndex = line.IndexOf("\">");
                        int stateNumber;

                        // Only one digit is read, so a line ending in content="1"> gives 1 and On.
                        if (Int32.TryParse(line[htmlIndex - 1].ToString(), out stateNumber))
                        {
                            if (stateNumber == 1)
                                states.Add(GUDEPortState.On);
                            else if (stateNumber == 0)
                                states.Add(GUDEPortState.Off);
                            else
                                states.Add(GUDEPortState.Unknown);
                        }
                        else
                            throw new Exception("Error parsing html response from RCU.");
                    }
                }
            }

            return states[portNumber-1];
        }
    }
}
